// Stand-in for Unity (Time at a fixed 1/60 s step, Input fed by the start, Screen, Application, SystemInfo,
// Debug to standard output, Resources from src/Resources, PlayerPrefs in a file, JsonUtility handed on to
// Newtonsoft.Json, the profilers' memory reading, SceneManager with the start's scene table), written from
// this project's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class Time
    {
        public const float Step = 1f / 60f;
        internal static float fixedAccumulator;
        internal static bool InFixed;
        public static float time { get; private set; }
        public static float unscaledTime => time;
        /// <summary>
        /// Unity reads real elapsed time here, but this stub returns the stepped game time, so it
        /// does not move between calls to Advance.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static double realtimeSinceStartupAsDouble => unscaledTime;
        /// <summary>
        /// Unlike Unity, where deltaTime follows each frame's real duration, this stub gives a
        /// constant 1/60 s outside fixed updates, so time and frameCount advance in lockstep: 60
        /// calls to Advance add exactly one second.
        /// </summary>
        public static float deltaTime => InFixed ? fixedDeltaTime : Step;
        public static float unscaledDeltaTime => Step;
        public static float fixedDeltaTime { get; set; } = .02f;
        public static int frameCount { get; private set; }
        internal static void Advance()
        {
            frameCount++; time += Step;
            fixedAccumulator += Step;
        }
        internal static void Reset() { time = 0; frameCount = 0; fixedAccumulator = 0; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Plus = 43, Minus = 45, Equals = 61,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, Keypad0 = 256, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }
    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }
    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 deltaPosition { get; set; }
        public TouchPhase phase { get; set; }
    }

    // The start feeds the keys, pointer and touches; the project's code reads them as from Unity's Input.
    public static class Input
    {
        static readonly Dictionary<KeyCode, int> held = new Dictionary<KeyCode, int>();
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        static readonly bool[] buttons = new bool[3], buttonsDown = new bool[3], buttonsUp = new bool[3];
        static Vector3 mouse, lastMouse;
        static readonly List<Touch> touchList = new List<Touch>();
        public static bool simulateMouseWithTouches { get; set; } = true;
        public static Vector3 mousePosition => mouse;
        public static Vector2 mouseScrollDelta { get; private set; }
        public static string inputString { get; private set; } = "";
        public static bool GetKey(KeyCode k) => held.ContainsKey(k) || (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse2 && buttons[k - KeyCode.Mouse0]);
        public static bool GetKeyDown(KeyCode k) => down.Contains(k) || (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse2 && buttonsDown[k - KeyCode.Mouse0]);
        public static bool GetKeyUp(KeyCode k) => up.Contains(k) || (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse2 && buttonsUp[k - KeyCode.Mouse0]);
        public static bool GetMouseButton(int b) => buttons[b];
        public static bool GetMouseButtonDown(int b) => buttonsDown[b];
        public static bool GetMouseButtonUp(int b) => buttonsUp[b];
        public static int touchCount => touchList.Count;
        public static Touch[] touches => touchList.ToArray();
        public static Touch GetTouch(int i) => touchList[i];
        public static float GetAxisRaw(string axis)
        {
            switch (axis)
            {
                case "Mouse X": return (mouse.x - lastMouse.x) * .1f;
                case "Mouse Y": return (mouse.y - lastMouse.y) * .1f;
                case "Mouse ScrollWheel": return mouseScrollDelta.y * .1f;
                case "Horizontal": return (GetKey(KeyCode.D) || GetKey(KeyCode.RightArrow) ? 1 : 0) - (GetKey(KeyCode.A) || GetKey(KeyCode.LeftArrow) ? 1 : 0);
                case "Vertical": return (GetKey(KeyCode.W) || GetKey(KeyCode.UpArrow) ? 1 : 0) - (GetKey(KeyCode.S) || GetKey(KeyCode.DownArrow) ? 1 : 0);
                default: throw new ArgumentException("Input Axis " + axis + " is not setup.");
            }
        }

        // --- fed by the start ---
        public static void PressKey(KeyCode k, int frames)
        {
            if (!held.ContainsKey(k)) down.Add(k);
            held[k] = Math.Max(1, frames);
            if (k >= KeyCode.A && k <= KeyCode.Z) inputString += (char)k;
        }
        public static void MoveMouse(Vector2 p) { mouse = new Vector3(p.x, p.y, 0); }
        public static void SetMouseButton(int b, bool pressed)
        {
            if (buttons[b] == pressed) return;
            buttons[b] = pressed;
            if (pressed) buttonsDown[b] = true; else buttonsUp[b] = true;
        }
        public static void Scroll(Vector2 delta) { mouseScrollDelta = delta; }
        public static void SetTouches(IEnumerable<Touch> list) { touchList.Clear(); touchList.AddRange(list); }
        internal static void EndFrame()
        {
            down.Clear(); up.Clear();
            foreach (var k in held.Keys.ToList()) if (--held[k] <= 0) { held.Remove(k); up.Add(k); }
            for (int i = 0; i < 3; i++) { buttonsDown[i] = false; buttonsUp[i] = false; }
            lastMouse = mouse; mouseScrollDelta = Vector2.zero; inputString = "";
        }
        internal static void Reset() { held.Clear(); down.Clear(); up.Clear(); touchList.Clear(); for (int i = 0; i < 3; i++) buttons[i] = buttonsDown[i] = buttonsUp[i] = false; mouse = lastMouse = Vector3.zero; }
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public static class Screen
    {
        /// <summary>
        /// These are fixed values, unlike Unity, which reports the actual window or display size.
        /// </summary>
        public static int width { get; } = 1440;
        public static int height { get; } = 900;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static bool fullScreen { get => fullScreenMode != FullScreenMode.Windowed; }
        /// <summary>
        /// This is always the full fixed screen, unlike Unity, which can report a smaller area on
        /// devices with cutouts.
        /// </summary>
        public static Rect safeArea => new Rect(0, 0, width, height);
    }

    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, LinuxPlayer = 13, WebGLPlayer = 17 }
    public static class Application
    {
        // A desktop player: the page URL exists only in a WebGL build.
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static string absoluteURL => "";
        public static bool CanStreamedLevelBeLoaded(string levelName) => SceneManagement.SceneManager.IndexOf(levelName) >= 0;
        public static int targetFrameRate { get; set; } = -1;
        public static bool isMobilePlatform => false;
        public static string unityVersion => "6000.0 (stand-in)";
        public static bool isEditor => false;
        public static string version => "1.0";
        public static bool isBatchMode => true;
        /// <summary>
        /// Unity builds this path from the company and product names; this stub takes PROGRAM_DATA,
        /// or else a folder under the system temp path, and creates it on each read.
        /// </summary>
        public static string persistentDataPath
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("PROGRAM_DATA");
                if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Path.GetTempPath(), "garrito-program");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        /// <summary>
        /// Unity hands listeners a stack trace, but this stub always passes an empty one.
        /// </summary>
        internal static void Logged(string text, LogType type) => logMessageReceived?.Invoke(text, "", type);
        public static void OpenURL(string url) => Debug.Log("Application.OpenURL " + url);
    }

    public static class SystemInfo
    {
        public static string deviceModel => Environment.MachineName;
        public static string graphicsDeviceName => "Null Device";
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }
    public static class Debug
    {
        static void Write(object m, LogType type)
        {
            var text = m?.ToString() ?? "Null";
            Console.Out.WriteLine(text);
            Application.Logged(text, type);
        }
        public static void Log(object message) => Write(message, LogType.Log);
        public static void LogWarning(object message) => Write(message, LogType.Warning);
        public static void LogError(object message) => Write(message, LogType.Error);
        public static void LogException(Exception e) => Write(e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace, LogType.Exception);
    }

    public class TextAsset : Object
    {
        readonly byte[] data;
        internal TextAsset(byte[] bytes) { data = bytes; }
        public string text => System.Text.Encoding.UTF8.GetString(data);
    }

    public sealed class ResourceRequest : AsyncOperation { public Object asset { get; internal set; } }

    // Reads src/Resources, copied beside the build output: JSON and text become TextAssets, an empty
    // placeholder file loads as a blank object of the asked type.
    public static class Resources
    {
        public static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");
        static readonly Dictionary<(string, Type), Object> cache = new Dictionary<(string, Type), Object>();
        static string FileFor(string path)
        {
            var dir = Path.GetDirectoryName(Path.Combine(Root, path));
            if (!Directory.Exists(dir)) return null;
            var name = Path.GetFileName(path);
            return Directory.GetFiles(dir).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == name);
        }
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path, Type type)
        {
            if (cache.TryGetValue((path, type), out var hit) && hit) return hit;
            var file = FileFor(path); if (file == null) return null;
            Object asset;
            if (type == typeof(TextAsset) || (type == typeof(Object) && new FileInfo(file).Length > 0)) asset = new TextAsset(File.ReadAllBytes(file));
            else if (type == typeof(GameObject)) { var prefab = new GameObject(Path.GetFileName(path)); Engine.Objects.Remove(prefab); asset = prefab; }
            else if (type == typeof(Texture2D) || type == typeof(Texture)) asset = Texture2D.FromFile(file);
            else if (type == typeof(Object)) asset = new Object();
            else asset = (Object)Activator.CreateInstance(type, true);
            asset.name = Path.GetFileName(path);
            return cache[(path, type)] = asset;
        }
        public static ResourceRequest LoadAsync<T>(string path) where T : Object
        {
            int due = Time.frameCount + 1; var r = new ResourceRequest();
            r.poll = () => { if (Time.frameCount < due) return false; r.asset ??= Load<T>(path); return true; };
            return r;
        }
        /// <summary>
        /// Unity loads the engine's built-in asset here; this stub only creates a blank instance of
        /// the asked type, named after the path without its extension.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object { var o = (T)Activator.CreateInstance(typeof(T), true); o.name = Path.GetFileNameWithoutExtension(path); return o; }
        internal static void Reset() => cache.Clear();
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;
        static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.json");
        static Dictionary<string, string> Values => values ??= File.Exists(FilePath) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(FilePath)) : new Dictionary<string, string>();
        public static string GetString(string k, string d = "") => Values.TryGetValue(k, out var v) ? v : d;
        public static int GetInt(string k, int d = 0) => Values.TryGetValue(k, out var v) && int.TryParse(v, out var i) ? i : d;
        public static void SetString(string k, string v) => Values[k] = v;
        public static void SetInt(string k, int v) => Values[k] = v.ToString();
        public static void DeleteAll() => Values.Clear();
        /// <summary>
        /// The file is written only by this call, and Reset drops unsaved values; Unity also saves
        /// PlayerPrefs when the application quits.
        /// </summary>
        public static void Save() => File.WriteAllText(FilePath, JsonConvert.SerializeObject(Values));
        internal static void Reset() => values = null;
    }

    // Unity's JsonUtility writes public fields and [SerializeField] fields, never properties.
    public static class JsonUtility
    {
        sealed class FieldsOnly : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type t)
            {
                var list = new List<MemberInfo>();
                for (var k = t; k != null && k != typeof(object); k = k.BaseType)
                    foreach (var f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsInitOnly && !typeof(Delegate).IsAssignableFrom(f.FieldType)) list.Add(f);
                return list;
            }
            protected override JsonProperty CreateProperty(MemberInfo m, MemberSerialization s) { var p = base.CreateProperty(m, s); p.Readable = p.Writable = true; return p; }
        }
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings { ContractResolver = new FieldsOnly(), ObjectCreationHandling = ObjectCreationHandling.Replace, MissingMemberHandling = MissingMemberHandling.Ignore, ReferenceLoopHandling = ReferenceLoopHandling.Ignore };
        public static string ToJson(object o) => ToJson(o, false);
        public static string ToJson(object o, bool pretty) => o == null ? "" : JsonConvert.SerializeObject(o, pretty ? Formatting.Indented : Formatting.None, settings);
        public static T FromJson<T>(string json) => string.IsNullOrEmpty(json) ? default : JsonConvert.DeserializeObject<T>(json, settings);
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        /// <summary>
        /// Unity reports memory from its native allocators, but this stub gives the managed heap
        /// size.
        /// </summary>
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
    }
}

namespace Unity.Profiling
{
    public readonly struct ProfilerCategory
    {
        public static ProfilerCategory Memory => default;
        public static ProfilerCategory Render => default;
    }
    // Only the memory in use can be read here (the managed heap); other counters are not valid.
    public struct ProfilerRecorder : IDisposable
    {
        string stat;
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1) => new ProfilerRecorder { stat = statName };
        public bool Valid => stat == "Total Used Memory" || stat == "System Used Memory";
        public long LastValue => Valid ? GC.GetTotalMemory(false) : 0;
        public void Dispose() { stat = null; }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public struct Scene : IEquatable<Scene>
    {
        internal readonly string sceneName; internal readonly int handle;
        internal Scene(string name, int handle) { sceneName = name; this.handle = handle; }
        public string name => sceneName;
        public bool IsValid() => handle != 0;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public bool Equals(Scene o) => handle == o.handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        // The scene table the start registers: a scene name and the root component that builds it.
        static readonly List<(string name, Type root)> table = new List<(string, Type)>();
        static int handles;
        static (string name, bool[] done)? pending;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static void Register(string name, Type root) { table.RemoveAll(e => e.name == name); table.Add((name, root)); }
        internal static int IndexOf(string name) => table.FindIndex(e => e.name == name);
        public static Scene GetActiveScene() => Engine.ActiveScene;
        public static void MoveGameObjectToScene(GameObject go, Scene scene) { if (go.transform.parent == null) go.scene = scene; }
        public static AsyncOperation LoadSceneAsync(string name)
        {
            if (IndexOf(name) < 0)
            {
                Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            var done = new bool[1]; var op = new AsyncOperation { poll = () => done[0] };
            pending = (name, done);
            return op;
        }
        // Runs at the end of the frame, as Unity swaps scenes between frames.
        internal static void RunPending()
        {
            if (pending == null) return;
            var p = pending.Value; pending = null;
            Load(p.name);
            p.done[0] = true;
        }
        internal static void Load(string name)
        {
            var old = Engine.ActiveScene;
            if (old.IsValid()) Engine.UnloadScene(old);
            var scene = new Scene(name, ++handles);
            Engine.ActiveScene = scene;
            var root = table[IndexOf(name)].root;
            // Unity loads the scene's saved content; this stub builds the scene by adding the
            // registered root component to a new object of the same name.
            new GameObject(root.Name).AddComponent(root);
            sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
        }
        internal static void Reset() { table.Clear(); pending = null; sceneLoaded = null; Engine.ActiveScene = default; }
    }
}

// Unity.Collections lives in Unity's core module; NativeCity imports it, so the namespace exists here.
namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}
