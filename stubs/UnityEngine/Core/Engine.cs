// Stand-in for the Unity engine: the player loop. Keeps the scene's objects and behaviours, runs
// Awake/OnEnable/Start/Update/LateUpdate/FixedUpdate/OnGUI/OnDisable/OnDestroy, coroutines, Invoke,
// messages by name and the end-of-frame destroy queue. The host program calls Step once a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class Engine
    {
        internal class Invocation { public string method; public float at; }
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> running = new List<Coroutine>();
        static readonly List<(Object obj, float at)> doomed = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static int suspended;
        static float fixedAccumulator;

        internal static bool Suspended => suspended > 0;
        internal sealed class SuspendScope : IDisposable { public void Dispose() => suspended--; }
        internal static IDisposable Suspend() { suspended++; return new SuspendScope(); }

        public static IEnumerable<GameObject> SceneObjects() => objects.Where(g => !g.destroyed).ToList();
        public static void Reset()
        {
            foreach (var go in objects.ToList()) if (go.transform.parent == null) DestroyNow(go);
            objects.Clear(); behaviours.Clear(); running.Clear(); doomed.Clear();
        }

        internal static void Register(GameObject go) { if (!objects.Contains(go)) objects.Add(go); }

        // Makes a hierarchy built while suspended (a scene or a copy) live: registers it, then Awake/OnEnable.
        internal static void Activate(GameObject root)
        {
            var all = new List<GameObject>();
            void Walk(GameObject g) { all.Add(g); foreach (Transform c in g.transform.Children()) Walk(c.gameObject); }
            Walk(root);
            foreach (var g in all) { g.isAsset = false; Register(g); foreach (var mb in g.components.OfType<MonoBehaviour>()) if (!behaviours.Contains(mb)) behaviours.Add(mb); }
            foreach (var g in all) if (g.activeInHierarchy) foreach (var mb in g.components.OfType<MonoBehaviour>().ToList()) Wake(mb);
        }

        internal static void ComponentAdded(Component c)
        {
            if (c is MonoBehaviour mb) { behaviours.Add(mb); if (c.go.activeInHierarchy) Wake(mb); }
        }

        static void Wake(MonoBehaviour mb)
        {
            if (mb.destroyed) return;
            if (!mb.awoken) { mb.awoken = true; Message(mb, "Awake"); }
            if (mb.enabledField && !mb.onEnabled && mb.go.activeInHierarchy && !mb.destroyed) { mb.onEnabled = true; Message(mb, "OnEnable"); }
        }

        static void Sleep(MonoBehaviour mb, bool stopCoroutines)
        {
            if (mb.onEnabled) { mb.onEnabled = false; Message(mb, "OnDisable"); }
            if (stopCoroutines) mb.StopAllCoroutines();
        }

        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            if (go.isAsset || Suspended) return;
            foreach (var mb in go.components.OfType<MonoBehaviour>().ToList())
                if (nowActive) { if (go.activeInHierarchy) Wake(mb); } else Sleep(mb, true);
            foreach (Transform c in go.transform.Children())
                if (c.gameObject.activeSelf) ActiveChanged(c.gameObject, nowActive);
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!(b is MonoBehaviour mb) || b.go == null || b.go.isAsset || Suspended || !b.go.activeInHierarchy) return;
            if (b.enabledField) Wake(mb); else Sleep(mb, false);
        }

        internal static void ScheduleDestroy(Object obj, float t) => doomed.Add((obj, Time.time + t));

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                // As in Unity, the whole hierarchy is disabled before any part of it is destroyed.
                var all = new List<GameObject>();
                void Walk(GameObject g) { all.Add(g); foreach (var t in g.transform.children) Walk(t.gameObject); }
                Walk(go);
                var scripts = all.SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();
                foreach (var mb in scripts) Sleep(mb, true);
                foreach (var mb in scripts) { if (mb.awoken && !mb.destroyed) Message(mb, "OnDestroy"); behaviours.Remove(mb); }
                foreach (var g in all)
                {
                    foreach (var c in g.components) { c.destroyed = true; c.OnDestroyInternal(); }
                    g.destroyed = true;
                    objects.Remove(g);
                }
                go.transform.parent?.children.Remove(go.transform);
            }
            else if (obj is Component c)
            {
                if (c is Transform) { DestroyNow(c.go); return; }
                if (c is MonoBehaviour mb)
                {
                    Sleep(mb, true);
                    if (mb.awoken) Message(mb, "OnDestroy");
                    behaviours.Remove(mb);
                }
                c.destroyed = true;
                c.go.components.Remove(c);
                c.OnDestroyInternal();
            }
            else obj.destroyed = true;
        }

        static MethodInfo Find(Type type, string name, int args)
        {
            if (methods.TryGetValue((type, name + args), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(x => x.Name == name && !x.IsGenericMethod && x.GetParameters().Length <= 1)
                    .OrderBy(x => x.GetParameters().Length == args ? 0 : 1).FirstOrDefault();
            return methods[(type, name + args)] = m;
        }

        // Calls a method by name (any access level) on a component, as SendMessage and Invoke do.
        public static object Call(Object target, string name, object arg, out bool found, bool startCoroutine = true)
        {
            var m = Find(target.GetType(), name, arg == null ? 0 : 1);
            found = m != null;
            if (m == null) return null;
            var ps = m.GetParameters();
            object[] a = ps.Length == 0 ? null : new[] { arg ?? (ps[0].HasDefaultValue ? ps[0].DefaultValue : null) };
            try
            {
                var r = m.Invoke(target, a);
                if (startCoroutine && r is IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e);
                return r;
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); }
            catch (ArgumentException ex) { Debug.LogException(ex); }
            return null;
        }

        static void Message(MonoBehaviour mb, string name) => Call(mb, name, null, out _);

        internal static bool Send(GameObject go, string name, object arg)
        {
            bool any = false;
            foreach (var mb in go.components.OfType<MonoBehaviour>().ToList())
            {
                if (mb.destroyed) continue;
                Call(mb, name, arg, out bool found);
                any |= found;
            }
            return any;
        }

        static void Each(string message, Func<MonoBehaviour, bool> filter = null)
        {
            foreach (var mb in behaviours.ToList())
                if (!mb.destroyed && mb.awoken && mb.isActiveAndEnabled && !mb.go.isAsset && (filter == null || filter(mb)))
                    Message(mb, message);
        }

        // One frame of Unity's player loop.
        public static void Step(float dt)
        {
            Time.Advance(dt);
            foreach (var mb in behaviours.ToList())
                if (!mb.destroyed && mb.awoken && !mb.started && mb.isActiveAndEnabled) { mb.started = true; Message(mb, "Start"); }
            fixedAccumulator += Time.deltaTime;
            int steps = 0;
            // At most five fixed steps run per frame here, and the leftover time stays in the
            // accumulator; Unity bounds the catch-up by Time.maximumDeltaTime instead.
            while (fixedAccumulator >= Time.fixedDeltaTime && steps++ < 5)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Each("FixedUpdate", mb => mb.started);
                Physics.Simulate(Time.fixedDeltaTime);
            }
            Each("Update", mb => mb.started);
            RunInvokes();
            ResumeCoroutines(false);
            Each("LateUpdate", mb => mb.started);
            // OnGUI is called once a frame here, while Unity calls it once per GUI event, so
            // usually several times a frame (layout and repaint at least).
            Each("OnGUI", mb => mb.started);
            ResumeCoroutines(true);
            foreach (var d in doomed.ToList()) if (d.at <= Time.time) { doomed.Remove(d); DestroyNow(d.obj); }
            SceneManagement.SceneManager.LoadPending();
        }

        static void RunInvokes()
        {
            foreach (var mb in behaviours.ToList())
            {
                if (mb.destroyed || mb.invokes.Count == 0 || !mb.go.activeInHierarchy) continue;
                foreach (var inv in mb.invokes.ToList())
                {
                    if (inv.at > Time.time) continue;
                    mb.invokes.Remove(inv);
                    // An invoked name that matches no method is dropped here without a message,
                    // whereas Unity logs an error for it.
                    Call(mb, inv.method, null, out _);
                }
            }
        }

        internal static void Resume(Coroutine c)
        {
            while (!c.done)
            {
                var top = c.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); c.Stop(); break; }
                if (c.done) break;
                if (!moved)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) { c.done = true; c.owner.coroutines.Remove(c); break; }
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested) { c.stack.Push(nested); continue; }
                c.wait = y; c.frame = Time.frameCount; c.since = Time.time; c.sinceReal = Time.realtimeSinceStartup;
                if (!running.Contains(c)) running.Add(c);
                break;
            }
            if (c.done) running.Remove(c);
        }

        static void ResumeCoroutines(bool endOfFrame)
        {
            foreach (var c in running.ToList())
            {
                if (c.done) { running.Remove(c); continue; }
                if (c.owner.destroyed) { c.Stop(); running.Remove(c); continue; }
                if ((c.wait is WaitForEndOfFrame) != endOfFrame) continue;
                if (Ready(c)) Resume(c);
            }
        }

        static bool Ready(Coroutine c)
        {
            switch (c.wait)
            {
                case WaitForEndOfFrame _: return true;
                case WaitForSeconds w: return Time.time - c.since >= w.seconds;
                case WaitForSecondsRealtime w: return Time.realtimeSinceStartup - c.sinceReal >= w.waitTime;
                case CustomYieldInstruction y: return !y.keepWaiting;
                case Coroutine other: return other.done;
                case AsyncOperation op: return op.isDone;
                default: return c.frame < Time.frameCount;
            }
        }
    }
}
