// Stand-in for UnityEngine.Events: UnityAction delegates and UnityEvent with real listener lists, plus the persistent
// (description-wired) calls that the scene/prefab loader adds through PersistentCalls.Add; persistent calls run first.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    [Serializable]
    public partial class PersistentCall
    {
        public Object target;
        public string method;
        public object arg;
    }

    public static partial class PersistentCalls
    {
        public static void Add(object unityEvent, Object target, string method, object arg)
        { ((UnityEventBase)unityEvent).persistent.Add(new PersistentCall { target = target, method = method, arg = arg }); }
    }

    [Serializable]
    public abstract partial class UnityEventBase
    {
        [SerializeField] internal List<PersistentCall> persistent = new List<PersistentCall>();

        protected void InvokePersistent(object[] dynamicArgs)
        {
            foreach (var p in persistent.ToArray())
            {
                if (p.target == null) continue;
                var methods = p.target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public).Where(m => m.Name == p.method).ToArray();
                if (p.arg != null)
                {
                    var m = methods.FirstOrDefault(x => x.GetParameters().Length == 1);
                    if (m == null) throw new MissingMethodException(p.target.GetType().Name, p.method);
                    var pt = m.GetParameters()[0].ParameterType;
                    object a = pt.IsInstanceOfType(p.arg) ? p.arg : pt.IsEnum ? Enum.ToObject(pt, p.arg) : Convert.ChangeType(p.arg, pt);
                    m.Invoke(p.target, new[] { a });
                }
                else
                {
                    var m = methods.FirstOrDefault(x => x.GetParameters().Length == dynamicArgs.Length) ?? methods.FirstOrDefault(x => x.GetParameters().Length == 0);
                    if (m == null) throw new MissingMethodException(p.target.GetType().Name, p.method);
                    m.Invoke(p.target, m.GetParameters().Length == 0 ? null : dynamicArgs);
                }
            }
        }
    }

    [Serializable]
    public partial class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) { calls.Add(call); }
        public void RemoveListener(UnityAction call) { calls.Remove(call); }
        public void RemoveAllListeners() { calls.Clear(); }
        public void Invoke() { InvokePersistent(new object[0]); foreach (var c in calls.ToArray()) c(); }
    }

    [Serializable]
    public partial class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { calls.Add(call); }
        public void RemoveListener(UnityAction<T0> call) { calls.Remove(call); }
        public void RemoveAllListeners() { calls.Clear(); }
        public void Invoke(T0 arg0) { InvokePersistent(new object[] { arg0 }); foreach (var c in calls.ToArray()) c(arg0); }
    }
}
