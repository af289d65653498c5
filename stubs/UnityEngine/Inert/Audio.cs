// Stand-in for UnityEngine audio: sources keep clip, volume and play state; nothing is heard.
namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }

    public partial class AudioClip : Object
    {
        public float length { get; set; }
    }

    public partial class AudioSource : Behaviour
    {
        bool playing;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float time { get; set; }
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool isPlaying => playing && isActiveAndEnabled;
        public void Play() { playing = true; }
        public void Stop() { playing = false; time = 0f; }
    }

    public partial class AudioListener : Behaviour { }
}
