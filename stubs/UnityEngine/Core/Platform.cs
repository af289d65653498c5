// Stand-in for the Unity engine: Time, Debug (to the console), Application, PlayerPrefs (a JSON file
// under persistentDataPath), Input touches set by the host, Screen, SystemInfo, Handheld, Random,
// and WWW/WWWForm as real HTTP. Every URL's host is sent to Hosts.Server (setting GAME_SERVER, default
// 127.0.0.1:5080), where the stand-in server answers; nothing leaves the machine.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace UnityEngine
{
    public static partial class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float time, deltaTime, unscaledDeltaTime, unscaledTime;
        public static float timeScale = 1f, fixedDeltaTime = 0.02f, maximumDeltaTime = 0.3333f;
        public static int frameCount;
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = Mathf.Min(dt, maximumDeltaTime) * timeScale;
            time += deltaTime;
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static partial class Debug
    {
        public static bool isDebugBuild = true;
        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        /// <summary>
        /// The condition passed to logMessageReceived is the whole e.ToString(), stack trace
        /// included, unlike Unity, which passes only the exception's type and message there.
        /// </summary>
        public static void LogException(Exception e) => Write(LogType.Exception, e.ToString(), e.StackTrace);
        public static void LogException(Exception e, Object context) => LogException(e);
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0, bool depthTest = true) { }
        public static void Break() { }

        static void Write(LogType type, object message, string stack = null)
        {
            string text = message?.ToString() ?? "Null";
            Console.WriteLine(type == LogType.Log ? text : "[" + type + "] " + text);
            Application.Raise(text, stack ?? "", type);
        }
    }

    public enum RuntimePlatform { OSXEditor, OSXPlayer, WindowsPlayer, WindowsEditor, IPhonePlayer, Android, LinuxPlayer, LinuxEditor }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static string persistentDataPath = "data", dataPath = ".", version = "1.0", identifier = "com.example.game";
        // The stand-in's setting GAME_PLATFORM (a RuntimePlatform name, default Android).
        public static RuntimePlatform platform = Enum.TryParse(Environment.GetEnvironmentVariable("GAME_PLATFORM"), out RuntimePlatform p) ? p : RuntimePlatform.Android;
        public static bool isPlaying = true, isEditor = false;
        public static int targetFrameRate = -1;
        static bool raising;
        internal static void Raise(string text, string stack, LogType type)
        {
            if (raising) return;
            raising = true;
            try { logMessageReceived?.Invoke(text, stack, type); } finally { raising = false; }
        }
        public static void OpenURL(string url) => Console.WriteLine("[OpenURL] " + url);
        public static void Quit() { PlayerPrefs.Save(); Quitting = true; }
        public static bool Quitting { get; private set; }
    }

    public static partial class PlayerPrefs
    {
        static Dictionary<string, JsonElement> prefs;
        static string File => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
        static Dictionary<string, JsonElement> Prefs
        {
            get
            {
                if (prefs == null)
                    prefs = System.IO.File.Exists(File) ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(System.IO.File.ReadAllText(File)) : new Dictionary<string, JsonElement>();
                return prefs;
            }
        }
        static void Set(string key, object value) => Prefs[key] = JsonSerializer.SerializeToElement(value);
        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value);
        public static int GetInt(string key, int defaultValue = 0) => Prefs.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number ? (int)v.GetDouble() : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0) => Prefs.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Prefs.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : defaultValue;
        public static bool HasKey(string key) => Prefs.ContainsKey(key);
        public static void DeleteKey(string key) => Prefs.Remove(key);
        public static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            System.IO.File.WriteAllText(File, JsonSerializer.Serialize(Prefs));
        }
        // The stand-in's own: forget what was read, so the next read comes from the file again.
        public static void Reload() => prefs = null;
    }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }
    public partial struct Touch
    {
        public Vector2 position;
        public TouchPhase phase;
        public float deltaTime;
    }

    public static partial class Input
    {
        public static Touch[] touches = new Touch[0];
        public static int touchCount => touches.Length;
    }

    public enum DeviceOrientation { Unknown, Portrait, PortraitUpsideDown, LandscapeLeft, LandscapeRight, FaceUp, FaceDown }
    public enum ScreenOrientation { Unknown, Portrait, PortraitUpsideDown, LandscapeLeft, LandscapeRight, AutoRotation, Landscape = 3 }
    public static partial class Screen
    {
        // The stand-in's setting GAME_SCREEN, WIDTHxHEIGHT in pixels (default 1920x1080).
        static readonly string[] size = (Environment.GetEnvironmentVariable("GAME_SCREEN") ?? "1920x1080").Split('x');
        public static int width = int.Parse(size[0]), height = int.Parse(size[1]);
        public static float dpi = 320;
        public static ScreenOrientation orientation = ScreenOrientation.LandscapeLeft;
        /// <summary>
        /// The new size applies at once and the fullscreen flag is ignored here, unlike Unity,
        /// which changes the resolution at the end of the frame.
        /// </summary>
        public static void SetResolution(int w, int h, bool full) { width = w; height = h; }
    }

    public static partial class SystemInfo
    {
        public static int systemMemorySize = 3072, graphicsMemorySize = 1024, processorCount = 2, processorFrequency = 2000, graphicsShaderLevel = 50, graphicsDeviceID = 0;
        public static string processorType = "stand-in", graphicsDeviceName = "stand-in";
        public static bool graphicsMultiThreaded = true;
    }

    public static partial class Handheld
    {
        public static void Vibrate() => Console.WriteLine("[Vibrate]");
    }

    public static partial class Random
    {
        static readonly System.Random rng = new System.Random();
        /// <summary>
        /// Because NextDouble is below 1, max itself is never returned here, unlike Unity, whose
        /// float Range can return max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
    }

    // The stand-in's own setting: where every host name the game uses is answered (this machine).
    public static partial class Hosts
    {
        public static string Server = Environment.GetEnvironmentVariable("GAME_SERVER") ?? "127.0.0.1:5080";
        public static string Map(string url)
        {
            var u = new Uri(url);
            return "http://" + Server + u.PathAndQuery;
        }
        public static string Address => Server.Split(':')[0];
    }

    public partial class WWWForm
    {
        readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
        public Dictionary<string, string> headers = new Dictionary<string, string>();
        public void AddField(string name, string value) => fields.Add(new KeyValuePair<string, string>(name, value ?? ""));
        public void AddField(string name, int value) => AddField(name, value.ToString());
        public byte[] data => new FormUrlEncodedContent(fields).ReadAsByteArrayAsync().Result;
        internal HttpContent Content => new FormUrlEncodedContent(fields);
    }

    public partial class WWW : CustomYieldInstruction, IDisposable
    {
        static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        readonly Task task;
        byte[] body = new byte[0];
        public string url, error;

        public WWW(string url) : this(url, (HttpContent)null) { }
        public WWW(string url, WWWForm form) : this(url, form.Content) { }
        public WWW(string url, byte[] postData) : this(url, new ByteArrayContent(postData)) { }
        /// <summary>
        /// The headers are ignored here, unlike Unity, which sends them with the request.
        /// </summary>
        public WWW(string url, byte[] postData, Dictionary<string, string> headers) : this(url, new ByteArrayContent(postData)) { }
        WWW(string url, HttpContent content)
        {
            this.url = url;
            task = Task.Run(async () =>
            {
                try
                {
                    var target = Hosts.Map(url);
                    var res = content == null ? await client.GetAsync(target) : await client.PostAsync(target, content);
                    body = await res.Content.ReadAsByteArrayAsync();
                    if (!res.IsSuccessStatusCode) error = (int)res.StatusCode + " " + res.ReasonPhrase;
                }
                catch (Exception e) { error = e.InnerException?.Message ?? e.Message; }
            });
        }
        public bool isDone => task.IsCompleted;
        public override bool keepWaiting => !isDone;
        public string text { get { task.Wait(); return System.Text.Encoding.UTF8.GetString(body); } }
        /// <summary>
        /// The body is not decoded here: each read gives a new blank 2x2 texture, unlike Unity,
        /// which decodes the downloaded image.
        /// </summary>
        public Texture2D texture => new Texture2D(2, 2);
        /// <summary>
        /// Nothing is aborted or released here, unlike Unity, where Dispose stops a download still
        /// running.
        /// </summary>
        public void Dispose() { }
        /// <summary>
        /// Spaces come out as %20 and hex digits in upper case here, unlike Unity's EscapeURL,
        /// which writes a space as + and hex digits in lower case.
        /// </summary>
        public static string EscapeURL(string s) => Uri.EscapeDataString(s);
    }
}

namespace UnityEngine.Networking
{
    // Stand-in for UNet's scripted network object base (nothing networks through it here).
    public partial class NetworkBehaviour : MonoBehaviour { }
}
