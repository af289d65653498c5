// Stand-in for the Unity engine: Resources, TextAsset, scenes, and the reader of the JSON
// descriptions that stand in for prefabs (src/Resources/<path>.json) and scenes (src/Scenes/<name>.json).
// A description: {"name","active","tag","layer","rect","pos","rot","scale","components":[{"type",
// fields…}],"children":[…]}; a field value "@a/b" (or "@a/b:Type") names an object or component
// inside the same description ("@" the root), "res:path" a resource; a member named "type" is written
// "_type" (the key "type" names the component); "onClick":[{"target":"@x:Type",
// "method":"Name","arg":…}] wires a persistent UnityEvent call. Missing art loads as a blank placeholder;
// an untyped load finds a clip by its blank placeholder file (.wav/.ogg/.mp3). An animator controller's
// description is {"states":[{"name","when":{"BoolParameter":true},"behaviours":[{"type",fields…}]}]}.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public partial class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset() : this("") { }
        public TextAsset(string text) { data = System.Text.Encoding.UTF8.GetBytes(text); }
        internal TextAsset(byte[] bytes) { data = bytes; }
        public string text => System.Text.Encoding.UTF8.GetString(data);
        public byte[] bytes => data;
    }

    public static partial class Resources
    {
        public static string Root = "Resources";
        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();
        static readonly string[] textExtensions = { ".txt", ".json", ".bytes", ".csv", ".xml" }, audioExtensions = { ".wav", ".ogg", ".mp3" };

        public static Object Load(string path) => Load(path, typeof(Object));
        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path, Type type)
        {
            string key = type.FullName + ":" + path;
            if (cache.TryGetValue(key, out var hit) && hit) return hit;
            var loaded = LoadUncached(path, type);
            if (loaded != null) cache[key] = loaded;
            return loaded;
        }

        static Object LoadUncached(string path, Type type)
        {
            string file = Path.Combine(Root, path);
            bool wantsObject = type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type);
            if (File.Exists(file + ".json") && (wantsObject || type == typeof(Object)))
            {
                var go = Describe.Build(JsonDocument.Parse(File.ReadAllText(file + ".json")).RootElement, true);
                go.name = Path.GetFileName(path);
                return type == typeof(GameObject) || type == typeof(Object) ? go : (Object)go.GetComponent(type);
            }
            if (type == typeof(RuntimeAnimatorController) && File.Exists(file + ".json"))
                return Describe.Controller(JsonDocument.Parse(File.ReadAllText(file + ".json")).RootElement, Path.GetFileName(path));
            if (type == typeof(TextAsset) || type == typeof(Object))
            {
                foreach (var ext in textExtensions)
                    if (File.Exists(file + ext)) return new TextAsset(File.ReadAllBytes(file + ext)) { name = Path.GetFileName(path) };
                if (type == typeof(TextAsset)) return null;
            }
            // A blank placeholder audio file (.wav/.ogg/.mp3) stands for a clip, so an untyped load finds it.
            if ((type == typeof(Object) || type == typeof(AudioClip)) && audioExtensions.Any(ext => File.Exists(file + ext)))
                return new AudioClip { name = Path.GetFileName(path) };
            if (type.IsAbstract || type == typeof(Object)) return null;
            // A path with no file still gives a blank object of any concrete type here, a
            // GameObject alone or carrying the component, or a new instance, unlike Unity, which
            // returns null for a missing resource.
            Object blank;
            if (type == typeof(GameObject)) { using (Engine.Suspend()) blank = new GameObject(Path.GetFileName(path)); }
            else if (typeof(Component).IsAssignableFrom(type)) { using (Engine.Suspend()) blank = new GameObject(Path.GetFileName(path)).AddComponent(type); }
            else blank = (Object)Activator.CreateInstance(type, true);
            blank.name = Path.GetFileName(path);
            return blank;
        }

        public static ResourceRequest LoadAsync(string path) => LoadAsync(path, typeof(Object));
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));
        public static ResourceRequest LoadAsync(string path, Type type)
        {
            var r = new ResourceRequest();
            int frame = Time.frameCount;
            r.doneWhen = () => Time.frameCount > frame;
            // The load runs in this call, and the request only waits for the frame count to move
            // on before it reports done, unlike Unity, which loads in the background.
            r.loaded = Load(path, type);
            return r;
        }

        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();
        public static Object[] LoadAll(string path, Type type)
        {
            var dir = Path.Combine(Root, path);
            // A path that names a file rather than a folder gives an empty array here, unlike
            // Unity, which returns the assets in that file.
            if (!Directory.Exists(dir)) return new Object[0];
            // Because a missing asset of a concrete type loads as a blank, each file name in the
            // folder yields an object of the asked type, even a text file asked for as a
            // Texture2D, unlike Unity, which returns only the assets of that type.
            return Directory.GetFiles(dir).OrderBy(f => f, StringComparer.Ordinal).Select(f => Path.Combine(path, Path.GetFileNameWithoutExtension(f))).Distinct()
                .Select(p => Load(p, type)).Where(o => o != null).ToArray();
        }
    }

    internal static class Describe
    {
        const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

        // Component types named in descriptions, by full or short name.
        internal static Type FindType(string name)
        {
            if (types.TryGetValue(name, out var t)) return t;
            t = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch { return new Type[0]; } })
                .Where(x => (x.FullName == name || x.Name == name) && (typeof(Component).IsAssignableFrom(x) || typeof(StateMachineBehaviour).IsAssignableFrom(x))).OrderBy(x => x.FullName == name ? 0 : 1).FirstOrDefault();
            if (t == null) throw new Exception("Description names an unknown type: " + name);
            return types[name] = t;
        }

        // Builds the hierarchy with lifecycle held back; an asset stays inert, a scene object is activated by the caller.
        internal static GameObject Build(JsonElement e, bool asset)
        {
            var fixups = new List<Action<GameObject>>();
            GameObject root;
            using (Engine.Suspend()) root = Node(e, null, fixups);
            foreach (var f in fixups) f(root);
            if (!asset) root.isAsset = false;
            return root;
        }

        // An animator controller: {"states":[{"name","when":{"BoolParameter":true},"behaviours":[{"type",fields…}]}]}.
        internal static RuntimeAnimatorController Controller(JsonElement e, string name)
        {
            var controller = new RuntimeAnimatorController { name = name };
            foreach (var s in e.GetProperty("states").EnumerateArray())
            {
                var when = s.GetProperty("when").EnumerateObject().ToDictionary(p => Animator.StringToHash(p.Name), p => p.Value.GetBoolean());
                var behaviours = new List<StateMachineBehaviour>();
                if (s.TryGetProperty("behaviours", out var bs))
                    foreach (var b in bs.EnumerateArray())
                    {
                        var behaviour = (StateMachineBehaviour)Activator.CreateInstance(FindType(Str(b, "type")));
                        Fill(behaviour, b, null);
                        behaviours.Add(behaviour);
                    }
                controller.states.Add((Str(s, "name"), when, behaviours));
            }
            return controller;
        }

        static GameObject Node(JsonElement e, Transform parent, List<Action<GameObject>> fixups)
        {
            var go = new GameObject(Str(e, "name") ?? "GameObject", e.TryGetProperty("rect", out var rect) && rect.GetBoolean());
            if (parent != null) go.transform.SetParent(parent, false);
            if (e.TryGetProperty("active", out var a)) go.activeSelfField = a.GetBoolean();
            go.tag = Str(e, "tag") ?? go.tag;
            if (e.TryGetProperty("layer", out var l)) go.layer = l.GetInt32();
            if (e.TryGetProperty("pos", out var p)) go.transform.localPosition = (Vector3)Value(p, typeof(Vector3), null);
            if (e.TryGetProperty("rot", out var r)) go.transform.localRotation = Quaternion.Euler((Vector3)Value(r, typeof(Vector3), null));
            if (e.TryGetProperty("scale", out var s)) go.transform.localScale = (Vector3)Value(s, typeof(Vector3), null);
            if (e.TryGetProperty("components", out var cs))
                foreach (var c in cs.EnumerateArray())
                {
                    var type = FindType(Str(c, "type"));
                    var comp = go.AddComponentSilently(type);
                    if (c.TryGetProperty("enabled", out var en) && comp is Behaviour b) b.enabledField = en.GetBoolean();
                    fixups.Add(root => Fill(comp, c, root));
                }
            if (e.TryGetProperty("children", out var ch))
                foreach (var c in ch.EnumerateArray()) Node(c, go.transform, fixups);
            return go;
        }

        static void Fill(object target, JsonElement e, GameObject root)
        {
            foreach (var prop in e.EnumerateObject())
            {
                if (prop.Name == "type" || prop.Name == "enabled") continue;
                string name = prop.Name == "_type" ? "type" : prop.Name;
                var f = Field(target.GetType(), name);
                var pi = f == null ? target.GetType().GetProperty(name, Members) : null;
                var type = f?.FieldType ?? pi?.PropertyType ?? throw new Exception(target.GetType().Name + " has no member " + name);
                if (IsEvent(type)) { Wire(f != null ? f.GetValue(target) : pi.GetValue(target), prop.Value, root); continue; }
                var v = Value(prop.Value, type, root);
                if (f != null) f.SetValue(target, v); else pi.SetValue(target, v);
            }
        }

        static FieldInfo Field(Type t, string name)
        {
            for (; t != null; t = t.BaseType) { var f = t.GetField(name, Members | BindingFlags.DeclaredOnly); if (f != null) return f; }
            return null;
        }

        static bool IsEvent(Type t) { for (; t != null; t = t.BaseType) if (t.Name == "UnityEventBase") return true; return false; }

        static void Wire(object unityEvent, JsonElement calls, GameObject root)
        {
            foreach (var c in calls.EnumerateArray())
                Events.PersistentCalls.Add(unityEvent, (Object)Ref(Str(c, "target"), typeof(Object), root), Str(c, "method"),
                    c.TryGetProperty("arg", out var arg) ? Plain(arg) : null);
        }

        static object Plain(JsonElement e) => e.ValueKind switch
        {
            JsonValueKind.String => e.GetString(),
            JsonValueKind.Number => e.TryGetInt32(out var i) ? i : (object)e.GetSingle(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null
        };

        static object Ref(string s, Type type, GameObject root)
        {
            if (s.StartsWith("res:")) return Resources.Load(s.Substring(4), type);
            var parts = s.Substring(1).Split(':');
            var t = parts[0] == "" ? root.transform : root.transform.Find(parts[0]);
            if (t == null) throw new Exception("Description reference not found: " + s);
            if (parts.Length > 1) return t.gameObject.GetComponent(FindType(parts[1]));
            if (type == typeof(GameObject) || type == typeof(Object)) return t.gameObject;
            return t.gameObject.GetComponent(type);
        }

        static readonly Dictionary<Type, string[]> vectorFields = new Dictionary<Type, string[]>
        {
            [typeof(Vector2)] = new[] { "x", "y" }, [typeof(Vector3)] = new[] { "x", "y", "z" }, [typeof(Vector4)] = new[] { "x", "y", "z", "w" },
            [typeof(Color)] = new[] { "r", "g", "b", "a" }, [typeof(Rect)] = new[] { "x", "y", "width", "height" },
        };

        internal static object Value(JsonElement e, Type type, GameObject root)
        {
            if (e.ValueKind == JsonValueKind.Null) return null;
            if (type == typeof(string)) return e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText();
            if (type.IsEnum) return e.ValueKind == JsonValueKind.String ? Enum.Parse(type, e.GetString()) : Enum.ToObject(type, e.GetInt32());
            if (type.IsPrimitive) return Convert.ChangeType(e.ValueKind == JsonValueKind.String ? e.GetString() : e.ValueKind == JsonValueKind.True ? true : e.ValueKind == JsonValueKind.False ? (object)false : e.GetDouble(), type);
            if (typeof(Object).IsAssignableFrom(type)) return Ref(e.GetString(), type, root);
            if (vectorFields.TryGetValue(type, out var names) && e.ValueKind == JsonValueKind.Array)
            {
                object v = Activator.CreateInstance(type);
                if (type == typeof(Color)) v = Color.white;
                int i = 0;
                foreach (var n in e.EnumerateArray()) { if (i < names.Length) SetMember(v, names[i++], n.GetSingle()); }
                return v;
            }
            if (type == typeof(Quaternion)) return Quaternion.Euler((Vector3)Value(e, typeof(Vector3), root));
            if (type.IsArray)
            {
                var items = e.EnumerateArray().Select(x => Value(x, type.GetElementType(), root)).ToArray();
                var arr = Array.CreateInstance(type.GetElementType(), items.Length);
                for (int i = 0; i < items.Length; i++) arr.SetValue(items[i], i);
                return arr;
            }
            if (typeof(IList).IsAssignableFrom(type) && type.IsGenericType)
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var x in e.EnumerateArray()) list.Add(Value(x, type.GetGenericArguments()[0], root));
                return list;
            }
            // As Unity's serializer, a class without a parameterless constructor is made without running one.
            var obj = type.GetConstructor(Members, null, Type.EmptyTypes, null) != null ? Activator.CreateInstance(type, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            Fill(obj, e, root);
            return obj;
        }

        static void SetMember(object boxed, string name, float value)
        {
            var f = boxed.GetType().GetField(name);
            if (f != null) f.SetValue(boxed, value); else boxed.GetType().GetProperty(name).SetValue(boxed, value);
        }

        static string Str(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public partial struct Scene
    {
        readonly string sceneName;
        internal Scene(string name) { sceneName = name; }
        public string name => sceneName;
        public bool IsValid() => sceneName != null;
    }

    public static partial class SceneManager
    {
        public static string Root = "Scenes";
        static string active = "";
        static string pending;

        public static Scene GetActiveScene() => new Scene(active);
        /// <summary>
        /// Only the keep-on-load mark changes, and a child object is marked as given, unlike Unity,
        /// which moves only root objects into the scene.
        /// </summary>
        public static void MoveGameObjectToScene(GameObject go, Scene scene) { go.keepOnLoad = scene.name == "DontDestroyOnLoad"; }
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        /// <summary>
        /// The mode is ignored here, so an additive load still destroys the current scene's
        /// objects, unlike Unity, which keeps them under Additive.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode) { pending = sceneName; }

        // Called by the player loop at the end of a frame, as Unity swaps scenes between frames.
        internal static void LoadPending()
        {
            if (pending == null) return;
            string name = pending;
            foreach (var go in Engine.SceneObjects().ToList())
                if (go.transform.parent == null && !go.keepOnLoad && !go.isAsset) Engine.DestroyNow(go);
            active = name;
            pending = null;
            var file = Path.Combine(Root, name + ".json");
            // A missing file throws here after the old scene's objects are destroyed and the
            // active name has changed, unlike Unity, which logs an error and leaves the current
            // scene as it is.
            if (!File.Exists(file)) throw new Exception("Scene '" + name + "' couldn't be loaded: no " + file);
            var doc = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
            var roots = (doc.ValueKind == JsonValueKind.Array ? doc : doc.GetProperty("objects")).EnumerateArray()
                .Select(e => Describe.Build(e, false)).ToList();
            foreach (var root in roots) Engine.Activate(root);
            Debug.Log("Loaded scene " + name);
        }
    }
}
