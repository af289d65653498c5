// Stand-in for UnityEngine audio: sources keep clip, volume and play state; nothing is heard.
namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public partial class AudioClip : Object
    {
        public float length;
    }

    public partial class AudioSource : Behaviour
    {
        bool playing;
        public AudioClip clip;
        public float volume = 1f;
        public float time;
        public bool loop;
        public bool mute;
        public bool playOnAwake = true;
        public float dopplerLevel = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f;
        public AudioRolloffMode rolloffMode;
        /// <summary>
        /// Because time never advances here, this never turns false when a clip ends, unlike Unity.
        /// </summary>
        public bool isPlaying => playing && isActiveAndEnabled;
        public void Play() { playing = true; }
        public void PlayDelayed(float delay) { playing = true; }
        public void Stop() { playing = false; time = 0f; }
    }

    public partial class AudioListener : Behaviour { }
}
