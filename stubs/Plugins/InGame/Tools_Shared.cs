// Stand-in for the studio's Tools_Shared: string/colour/key helpers, a global coroutine pump, safe coroutines and async text loads.
using System;
using System.Collections;
using UnityEngine;
using Object = UnityEngine.Object;

public static partial class Tools_Shared
{
    public static bool FastEquals(this string a, string b) { return string.Equals(a, b, StringComparison.Ordinal); }

    public static bool FastStartsWith(this string s, string start)
    {
        return s != null && start != null && s.StartsWith(start, StringComparison.Ordinal);
    }

    public static bool ColorEquals(this Color32 a, Color32 b) { return a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a; }

    public static bool ColorEquals(Color a, Color b) { return ColorEquals((Color32)a, (Color32)b); }

    // A colour as its four bytes (r, g, b, a); FromByteHash reads that back from any list of numbers (e.g. after JSON).
    public static object ToByteHash(this Color32 c) { return new byte[] { c.r, c.g, c.b, c.a }; }

    public static Color32 FromByteHash(this IList l)
    {
        byte At(int i, byte d) { return l != null && l.Count > i ? Convert.ToByte(l[i]) : d; }
        return new Color32(At(0, 0), At(1, 0), At(2, 0), At(3, 255));
    }

    // "a_b_c" -> key parts "a", "b", "c".
    public static void ToKey(ref ObjectKey key, string s)
    {
        key.Clear();
        if (string.IsNullOrEmpty(s)) return;
        foreach (string part in s.Split('_')) key.Add(part);
    }

    public static int Range(System.Random r, int min, int max) { return max <= min ? min : r.Next(min, max); }

    public static bool IsInterfaceNull(object o) { return o == null || (o is Object u && u == null); }

    public static void Destroy(Object o)
    {
        if (o != null) Object.Destroy(o);
    }

    // No asset database here: the path is the object's name and the id a GUID derived from it (empty for no object).
    public static void GetIdAndPath(Object o, out string guid, out string path)
    {
        path = o != null ? o.name : string.Empty;
        guid = string.IsNullOrEmpty(path) ? string.Empty
            : new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(path))).ToString("N");
    }

    // Yields the ResourceRequest for `file`, then calls back with the TextAsset (null when missing).
    public static IEnumerator DetermineLoad(string file, Action<TextAsset> onLoad, bool fromSplash)
    {
        ResourceRequest request = Resources.LoadAsync<TextAsset>(file);
        yield return request;
        onLoad?.Invoke(request.asset as TextAsset);
    }

    // Runs routine on the pump; an exception ends it (logged); onDone runs when it ends either way.
    public static Coroutine StartSafeCoroutine(IEnumerator routine, Action onDone)
    {
        return CoroutinePump.StartCoroutine(Safe(routine, onDone));
    }

    static IEnumerator Safe(IEnumerator routine, Action onDone)
    {
        while (true)
        {
            object current;
            try
            {
                if (!routine.MoveNext()) break;
                current = routine.Current;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                break;
            }
            yield return current;
        }
        onDone?.Invoke();
    }

    static Pump pump;

    public static Pump CoroutinePump
    {
        get
        {
            if (pump == null)
            {
                var go = new GameObject("Tools_Shared.CoroutinePump") { hideFlags = HideFlags.HideAndDontSave };
                Object.DontDestroyOnLoad(go);
                pump = go.AddComponent<Pump>();
            }
            return pump;
        }
    }

    public class Pump : MonoBehaviour { }

    // Waits until the operation is done.
    public class AsyncOperationEO : CustomYieldInstruction
    {
        readonly AsyncOperation op;

        public AsyncOperationEO(AsyncOperation op, float start, float span) { this.op = op; }

        public override bool keepWaiting => op != null && !op.isDone;
    }
}
