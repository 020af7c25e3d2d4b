// Stand-in for Unity's engine services (written for this project): simulated Time, Input driven
// by the Player, Debug to stderr, Application, Screen, SystemInfo, PlayerPrefs in a file under
// the data folder, and Resources read from the Resources folder beside the build.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>Each frame advances this fixed step of simulated time, scaled by timeScale.</summary>
        public const float FrameStep = 1f / 30f;
        public static float timeScale = 1f;
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// realtimeSinceStartup follows the simulated clock, so it gains FrameStep per frame
        /// whatever timeScale is, unlike Unity, where it reads real wall-clock time since startup.
        /// </summary>
        public static float realtimeSinceStartup { get { return unscaledTime; } }
        public static float fixedDeltaTime = 0.02f;
        public static int frameCount { get; private set; }

        /// <summary>
        /// Each call adds a fixed step rather than the measured frame time Unity uses; for example,
        /// 30 calls with timeScale 0.5 leave unscaledTime at 1 and time at 0.5.
        /// </summary>
        internal static void Advance()
        {
            frameCount++;
            unscaledDeltaTime = FrameStep;
            unscaledTime += FrameStep;
            deltaTime = FrameStep * timeScale;
            time += deltaTime;
        }
        internal static void Reset() { time = deltaTime = unscaledTime = unscaledDeltaTime = 0; frameCount = 0; timeScale = 1f; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        KeypadEnter = 271, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        Mouse0 = 323, Mouse1 = 324,
    }
    public enum TouchPhase { Began, Moved, Ended = 3, Canceled }
    public struct Touch
    {
        public Vector2 position;
        public TouchPhase phase;
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> downNext = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> downNow = new HashSet<KeyCode>();
        static bool mouseDownNext, mouseDownNow, mouseUpNow;
        public static Vector3 mousePosition { get; internal set; }
        /// <summary>
        /// touchCount is always 0 in this stub, unlike Unity, which counts the current touches, so
        /// a Tap reaches the game only as mouse button 0.
        /// </summary>
        public static int touchCount { get { return 0; } }
        /// <summary>
        /// GetTouch ignores its index and gives the mouse position with phase Ended, where Unity
        /// gives the touch stored at that index.
        /// </summary>
        public static Touch GetTouch(int i) { return new Touch { position = mousePosition, phase = TouchPhase.Ended }; }
        public static bool GetKeyDown(KeyCode k) { return downNow.Contains(k); }
        public static bool GetMouseButtonDown(int b) { return b == 0 && mouseDownNow; }
        public static bool GetMouseButtonUp(int b) { return b == 0 && mouseUpNow; }
        /// <summary>
        /// GetMouseButton is true only in the frame after a Tap, the same as GetMouseButtonDown,
        /// unlike Unity, which reports it in every frame the button is held; any button but 0
        /// always reads false here.
        /// </summary>
        public static bool GetMouseButton(int b) { return b == 0 && mouseDownNow; }

        /// <summary>Host side: the key is down during the next frame.</summary>
        public static void PressKey(KeyCode k) { downNext.Add(k); }
        /// <summary>Host side: a tap at this screen point during the next frame.</summary>
        public static void Tap(Vector3 position) { mousePosition = position; mouseDownNext = true; }
        internal static void BeginFrame()
        {
            downNow.Clear(); downNow.UnionWith(downNext); downNext.Clear();
            mouseUpNow = mouseDownNow; mouseDownNow = mouseDownNext; mouseDownNext = false;
        }
        internal static void Reset() { downNext.Clear(); downNow.Clear(); mouseDownNext = mouseDownNow = mouseUpNow = false; }
    }

    public enum LogType { Error, Warning = 2, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) { Write(LogType.Log, message, null); }
        public static void LogWarning(object message) { Write(LogType.Warning, message, null); }
        public static void LogError(object message) { Write(LogType.Error, message, null); }
        /// <summary>
        /// The context object is dropped, so this logs exactly as the overload without it does.
        /// </summary>
        public static void LogError(object message, Object context) { Write(LogType.Error, message, null); }
        public static void LogException(Exception ex) { Write(LogType.Exception, ex.GetType().Name + ": " + ex.Message, ex.StackTrace); }
        public static void Break() { }

        static void Write(LogType type, object message, string stack)
        {
            var text = message == null ? "Null" : message.ToString();
            stack = stack ?? Environment.StackTrace;
            if (Application.LogToConsole || type == LogType.Exception)
                Console.Error.WriteLine("[" + type + "] " + text + (type == LogType.Exception ? "\n" + stack : ""));
            Application.RaiseLog(text, stack, type);
        }
    }

    public enum RuntimePlatform { IPhonePlayer = 8, Android = 11, WebGLPlayer = 17 }
    public enum NetworkReachability { NotReachable, ReachableViaLocalAreaNetwork = 2 }
    public enum ThreadPriority { High = 4 }

    public static class Application
    {
        /// <summary>Environment variable naming the folder of persistent data (PlayerPrefs, saves).</summary>
        public const string DataFolderSetting = "GAME_DATA_DIR";
        /// <summary>Logs go to stderr unless the setting GAME_QUIET is set; exceptions always do.</summary>
        internal static bool LogToConsole { get { return Environment.GetEnvironmentVariable("GAME_QUIET") == null; } }
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void RaiseLog(string c, string s, LogType t) { logMessageReceived?.Invoke(c, s, t); }

        /// <summary>
        /// Platform and the flags below are fixed values in this stub rather than read from the
        /// running device.
        /// </summary>
        public static RuntimePlatform platform { get { return RuntimePlatform.Android; } }
        public static bool isEditor { get { return false; } }
        public static bool isPlaying { get { return true; } }
        public static bool isMobilePlatform { get { return true; } }
        public static bool genuine { get { return true; } }
        public static bool genuineCheckAvailable { get { return false; } }
        public static ThreadPriority backgroundLoadingPriority { get; set; }
        public static NetworkReachability internetReachability { get { return NetworkReachability.ReachableViaLocalAreaNetwork; } }
        public static string persistentDataPath
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable(DataFolderSetting);
                if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Path.GetTempPath(), "wordgame-data");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
        public static string temporaryCachePath { get { var d = Path.Combine(persistentDataPath, "cache"); Directory.CreateDirectory(d); return d; } }

        /// <summary>URLs the game asked the system to open, in order.</summary>
        public static readonly List<string> OpenedURLs = new List<string>();
        /// <summary>
        /// OpenURL only records and logs the URL, unlike Unity, which hands it to the system to
        /// open.
        /// </summary>
        public static void OpenURL(string url) { OpenedURLs.Add(url); Debug.Log("OpenURL " + url); }
        /// <summary>Host side: the functions of the page script that registered for the page, as
        /// in a web player's page; it answers true for a function it has.</summary>
        public static Func<string, object[], bool> PageScript;
        public static void ExternalCall(string functionName, params object[] args)
        {
            if (PageScript == null || !PageScript(functionName, args)) Debug.Log("ExternalCall " + functionName + ": no such page function");
        }
        public static bool QuitRequested { get; private set; }
        /// <summary>
        /// Quit only sets QuitRequested, unlike Unity, which ends the player; the game keeps
        /// running here.
        /// </summary>
        public static void Quit() { QuitRequested = true; }
    }

    public enum ScreenOrientation { Portrait = 1, LandscapeRight = 4 }
    public static class Screen
    {
        public static int width = 1080;
        public static int height = 1920;
        public static float dpi = 420f;
        public static ScreenOrientation orientation = ScreenOrientation.Portrait;
    }

    public enum DeviceType { Handheld = 1 }
    public static class SystemInfo
    {
        /// <summary>
        /// SystemInfo gives fixed device values in this stub; of these, only processorCount is read
        /// from the machine.
        /// </summary>
        public static string deviceUniqueIdentifier { get { return "standin-device"; } }
        public static string deviceModel { get { return "StandIn Phone"; } }
        public static string deviceName { get { return "standin"; } }
        public static DeviceType deviceType { get { return DeviceType.Handheld; } }
        public static string operatingSystem { get { return "Android OS 9 / API-28"; } }
        public static int processorCount { get { return Environment.ProcessorCount; } }
        public static string processorType { get { return "ARM64"; } }
        public static int systemMemorySize { get { return 4096; } }
        public static int graphicsMemorySize { get { return 1024; } }
        public static string graphicsDeviceName { get { return "StandIn GPU"; } }
        public static string graphicsDeviceVendor { get { return "StandIn"; } }
        public static int graphicsDeviceID { get { return 0; } }
        public static int graphicsDeviceVendorID { get { return 0; } }
        public static string graphicsDeviceVersion { get { return "OpenGL ES 3.0"; } }
        public static int graphicsShaderLevel { get { return 30; } }
        public static int supportedRenderTargetCount { get { return 4; } }
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, JsonElement> values;
        static string FilePath { get { return Path.Combine(Application.persistentDataPath, "playerprefs.json"); } }
        static Dictionary<string, JsonElement> Values
        {
            get
            {
                if (values == null)
                {
                    values = File.Exists(FilePath)
                        ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FilePath))
                        : new Dictionary<string, JsonElement>();
                }
                return values;
            }
        }
        /// <summary>
        /// Every Set writes the whole file at once, unlike Unity, which keeps changes in memory
        /// until Save or quit.
        /// </summary>
        static void Set(string key, object v) { Values[key] = JsonSerializer.SerializeToElement(v); Save(); }
        public static void SetInt(string key, int v) { Set(key, v); }
        public static void SetString(string key, string v) { Set(key, v ?? ""); }
        public static int GetInt(string key) { return GetInt(key, 0); }
        public static int GetInt(string key, int def) { return Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number ? (int)v.GetDouble() : def; }
        public static string GetString(string key) { return GetString(key, ""); }
        public static string GetString(string key, string def) { return Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : def; }
        public static bool HasKey(string key) { return Values.ContainsKey(key); }
        public static void DeleteKey(string key) { if (Values.Remove(key)) Save(); }
        public static void Save() { File.WriteAllText(FilePath, JsonSerializer.Serialize(Values)); }
        internal static void Reload() { values = null; }
    }

    public class TextAsset : Object
    {
        readonly string content;
        public TextAsset() : this("") { }
        public TextAsset(string text) { content = text; }
        internal TextAsset(byte[] bytes) { content = System.Text.Encoding.UTF8.GetString(bytes); }
        public string text { get { return content; } }
    }

    public static class Resources
    {
        /// <summary>The Resources folder copied beside the build output.</summary>
        public static string RootPath { get { return Path.Combine(AppContext.BaseDirectory, "Resources"); } }

        public static T Load<T>(string path) where T : Object { return (T)Load(path, typeof(T)); }
        public static Object Load(string path) { return Load(path, typeof(Object)); }
        public static Object Load(string path, Type type)
        {
            if (type == typeof(TextAsset) || type == typeof(Object))
            {
                var file = FindFile(path);
                if (file != null) return new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileNameWithoutExtension(path) };
                if (type == typeof(TextAsset)) return null;
                return null;
            }
            // A missing asset of another type gives a cached placeholder here (null only for an
            // abstract type), unlike Unity, whose Load gives null when no asset is found.
            return Placeholders.Create(type, Path.GetFileName(path));
        }

        static string FindFile(string path)
        {
            var full = Path.Combine(RootPath, path);
            var dir = Path.GetDirectoryName(full);
            if (!Directory.Exists(dir)) return null;
            var name = Path.GetFileName(full);
            return Directory.GetFiles(dir).Where(f => Path.GetFileName(f) == name || Path.GetFileNameWithoutExtension(f) == name)
                .OrderBy(f => f.Length).FirstOrDefault();
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>Blank art and prefabs: an asset with no file is a placeholder of the requested
    /// type, a component prefab being a blank object filled by the serialized-field rule.</summary>
    public static class Placeholders
    {
        static readonly Dictionary<(Type, string), Object> cache = new Dictionary<(Type, string), Object>();

        public static Object Create(Type type, string name)
        {
            if (cache.TryGetValue((type, name), out var hit) && hit) return hit;
            Object result;
            if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
            {
                GameObject go = null;
                Runtime.BuildDeferred(() =>
                {
                    go = new GameObject(name, typeof(RectTransform));
                    go.placeholder = true;
                    go.transform.SetParent(PrefabRoot, false);
                    if (type != typeof(GameObject)) go.AddComponent(type);
                });
                result = type == typeof(GameObject) ? (Object)go : go.GetComponent(type);
            }
            else if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                result = ScriptableObject.CreateInstance(type);
                Serialization.FillAsset((ScriptableObject)result);
            }
            else if (type.IsAbstract) return null;
            else { result = (Object)Activator.CreateInstance(type, true); }
            result.name = name;
            cache[(type, name)] = result;
            return result;
        }

        static GameObject prefabs;
        internal static Transform PrefabRoot
        {
            get
            {
                if (!prefabs) { prefabs = new GameObject("(prefabs)"); prefabs.SetActive(false); Object.DontDestroyOnLoad(prefabs); }
                return prefabs.transform;
            }
        }
    }
}

namespace UnityEngine
{
    public class UnityException : System.Exception
    {
        public UnityException(string message) : base(message) { }
    }
}
