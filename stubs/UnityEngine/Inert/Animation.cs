// Stand-in for UnityEngine animation: Animator keeps its parameters and the last state played
// (GetCurrentAnimatorStateInfo answers it), and enters a described controller's states; legacy Animation keeps
// its clips; nothing moves.
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public partial class AnimationClip : Object
    {
        public float length;
    }

    public partial class AnimationEvent { }

    // A controller described under src/Resources (see Resources.cs) enters the first of its states whose bool
    // conditions all hold, each time a parameter is set, and runs that state's behaviours' OnStateEnter.
    public partial class RuntimeAnimatorController : Object
    {
        internal readonly List<(string name, Dictionary<int, bool> when, List<StateMachineBehaviour> behaviours)> states =
            new List<(string, Dictionary<int, bool>, List<StateMachineBehaviour>)>();
    }

    public partial struct AnimatorStateInfo
    {
        internal int hash, full;
        public int shortNameHash => hash;
        public float length { get; internal set; }
        public float normalizedTime { get; internal set; }
    }

    public abstract partial class StateMachineBehaviour : Object
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }

    public partial class Animator : Behaviour
    {
        readonly Dictionary<int, object> parameters = new Dictionary<int, object>();
        readonly Dictionary<int, AnimatorStateInfo> states = new Dictionary<int, AnimatorStateInfo>();
        readonly Dictionary<StateMachineBehaviour, StateMachineBehaviour> behaviours = new Dictionary<StateMachineBehaviour, StateMachineBehaviour>();
        public float speed = 1f;
        public bool applyRootMotion;
        public RuntimeAnimatorController runtimeAnimatorController;

        public static int StringToHash(string name) { byte[] b = Encoding.UTF8.GetBytes(name ?? ""); return (int)Crc32.Compute(b, 0, b.Length); }

        public void SetBool(string name, bool value) { SetBool(StringToHash(name), value); }
        public void SetBool(int id, bool value) { parameters[id] = value; Enter(); }
        public bool GetBool(int id) { return parameters.TryGetValue(id, out var v) && v is bool b && b; }
        public void SetFloat(string name, float value) { SetFloat(StringToHash(name), value); }
        public void SetFloat(int id, float value) { parameters[id] = value; }
        public float GetFloat(int id) { return parameters.TryGetValue(id, out var v) && v is float f ? f : 0f; }
        public void SetInteger(string name, int value) { SetInteger(StringToHash(name), value); }
        public void SetInteger(int id, int value) { parameters[id] = value; }
        public void SetTrigger(string name) { SetTrigger(StringToHash(name)); }
        public void SetTrigger(int id) { parameters[id] = true; Enter(); }

        void Enter()
        {
            if (runtimeAnimatorController == null) return;
            foreach (var state in runtimeAnimatorController.states)
            {
                if (!state.when.All(w => GetBool(w.Key) == w.Value)) continue;
                if (GetCurrentAnimatorStateInfo(0).shortNameHash == StringToHash(state.name)) return;
                Play(state.name, 0);
                // As in Unity, each Animator runs its own copies of the controller's behaviours.
                foreach (var b in state.behaviours)
                {
                    if (!behaviours.TryGetValue(b, out var own)) behaviours[b] = own = Instantiate(b);
                    own.OnStateEnter(this, GetCurrentAnimatorStateInfo(0), 0);
                }
                return;
            }
        }

        /// <summary>
        /// Any name is recorded even if the controller has no such state, unlike Unity, which warns
        /// and keeps its current state; normalizedTime is ignored here.
        /// </summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        { states[layer < 0 ? 0 : layer] = new AnimatorStateInfo { hash = StringToHash(stateName), full = StringToHash("Base Layer." + stateName) }; }
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        { states[layer < 0 ? 0 : layer] = new AnimatorStateInfo { hash = stateNameHash }; }
        /// <summary>
        /// This switches at once with no blend over the duration, while Unity keeps reporting the
        /// old state until the transition ends.
        /// </summary>
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTime = float.NegativeInfinity)
        { states[layer < 0 ? 0 : layer] = new AnimatorStateInfo { hash = stateHashName, normalizedTime = float.IsInfinity(normalizedTime) ? 0f : normalizedTime }; }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) { states.TryGetValue(layerIndex, out var s); return s; }

        public void Rebind() { parameters.Clear(); states.Clear(); }
    }

    public partial class Animation : Behaviour
    {
        [SerializeField] List<string> m_ClipNames = new List<string>();
        string playing;
        public bool isPlaying => playing != null;
        public void AddClip(AnimationClip clip, string newName) { if (!m_ClipNames.Contains(newName)) m_ClipNames.Add(newName); }
        /// <summary>
        /// This always reports success, unlike Unity, which returns false when there is no default
        /// clip to play.
        /// </summary>
        public bool Play() { playing = playing ?? ""; return true; }
        public bool Play(string animation) { if (!m_ClipNames.Contains(animation)) return false; playing = animation; return true; }
        public void Stop() { playing = null; }
    }
}
