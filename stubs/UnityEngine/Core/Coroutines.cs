// Stand-in for the Unity engine: coroutine handles, yield instructions and async operations.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class YieldInstruction { }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal object wait;
        internal int frame;
        internal float since, sinceReal;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; stack.Push(routine); }
        internal void Stop() { done = true; owner.coroutines.Remove(this); }
    }

    public sealed partial class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public sealed partial class WaitForFixedUpdate : YieldInstruction { }

    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime;
        readonly float start = Time.realtimeSinceStartup;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        /// <summary>
        /// Counts from construction and never resets here, unlike Unity, which starts timing at the
        /// first check and resets when done; the player loop here times a yielded one from the
        /// yield instead.
        /// </summary>
        public override bool keepWaiting => Time.realtimeSinceStartup - start < waitTime;
    }
    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }
    public sealed partial class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    public partial class AsyncOperation : YieldInstruction
    {
        internal Func<bool> doneWhen = () => true;
        public bool isDone => doneWhen();
        /// <summary>
        /// Jumps straight from 0 to 1 here, whereas Unity reports partial progress while the
        /// operation runs.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
        public event Action<AsyncOperation> completed;
        internal void Complete() => completed?.Invoke(this);
    }
    public partial class ResourceRequest : AsyncOperation { internal Object loaded; public Object asset => loaded; }
}
