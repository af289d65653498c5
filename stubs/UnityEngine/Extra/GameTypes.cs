// Stand-in for the Unity engine: standard members the game's own helper types use (animation event
// parameter, writing particles back, device orientation set by the host) and the Android Java bridge,
// which has no Java here: every call answers its type's default (an object call answers an empty object).
namespace UnityEngine
{
    public partial class AndroidJavaObject : System.IDisposable
    {
        public AndroidJavaObject() { }
        public T Call<T>(string method, params object[] args) { return Answer<T>(); }
        protected static T Answer<T>() { return typeof(T) == typeof(AndroidJavaObject) ? (T)(object)new AndroidJavaObject() : default(T); }
        public void Dispose() { }
    }

    public partial class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) { }
        public T CallStatic<T>(string method, params object[] args) { return Answer<T>(); }
    }

    public partial class AnimationEvent
    {
        public string stringParameter;
    }

    public partial class ParticleSystem
    {
        public void SetParticles(Particle[] particles, int size)
        {
            live.Clear();
            for (int i = 0; i < size && i < particles.Length; i++) live.Add(particles[i]);
        }
    }

    public static partial class Input
    {
        public static DeviceOrientation deviceOrientation = DeviceOrientation.Unknown;
    }
}
