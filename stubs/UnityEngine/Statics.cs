// Stand-in for UnityEngine static services: Time, Debug, Application, Screen, SystemInfo, Input, TouchScreenKeyboard, JsonUtility, Physics2D, Caching, LightmapSettings, Gizmos.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        static readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)_clock.Elapsed.TotalSeconds;

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            // No cap is applied to the step here, whereas Unity limits deltaTime to
            // Time.maximumDeltaTime.
            deltaTime = dt * timeScale;
            time += deltaTime;
            // fixedTime just copies time here. Unity advances it in whole steps of the fixed
            // timestep, so in Unity it can differ from time within a frame.
            fixedTime = time;
            frameCount++;
        }
        internal static void Reset()
        {
            time = deltaTime = unscaledTime = unscaledDeltaTime = fixedTime = 0f;
            timeScale = 1f;
            frameCount = 0;
        }
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        /// <summary>
        /// Always true in this stub. Unity's is true only in the editor and in development builds.
        /// </summary>
        public static bool isDebugBuild => true;

        static void Write(LogType type, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            var prefix = type == LogType.Log ? "" : "[" + type + "] ";
            Console.Error.WriteLine(prefix + text);
            if (message is Exception exception)
            {
                // as Unity: "Type: message" and the exception's own stack
                Application.RaiseLog(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", type);
                return;
            }
            Application.RaiseLog(text, type == LogType.Log ? "" : CallerStack(), type);
        }

        // The stack of the code that logged: from the caller of Debug up to the engine's frame (what Unity shows).
        static string CallerStack()
        {
            var lines = Environment.StackTrace.Split('\n');
            var sb = new System.Text.StringBuilder();
            foreach (var raw in lines)
            {
                string line = raw.TrimEnd('\r');
                if (line.Contains("System.Environment.get_StackTrace") || line.Contains("UnityEngine.Debug.")) continue;
                sb.Append(line).Append('\n');
                if (line.Contains("UnityEngine.Engine.Frame")) break;
            }
            return sb.ToString();
        }
        public static void Log(object message) => Write(LogType.Log, message);
        /// <summary>
        /// The context object is dropped here, whereas Unity uses it to link the console entry to
        /// that object; the other context overloads do the same.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message); }
        /// <summary>
        /// The DrawLine overloads do nothing here, whereas Unity draws the line in the editor's
        /// Scene view.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, OSXWebPlayer = 3, OSXDashboardPlayer = 4, WindowsWebPlayer = 5,
        WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17,
    }

    public enum SystemLanguage
    {
        Afrikaans = 0, Arabic = 1, Basque = 2, Belarusian = 3, Bulgarian = 4, Catalan = 5, Chinese = 6, Czech = 7, Danish = 8,
        Dutch = 9, English = 10, Estonian = 11, Faroese = 12, Finnish = 13, French = 14, German = 15, Greek = 16, Hebrew = 17,
        Icelandic = 19, Indonesian = 20, Italian = 21, Japanese = 22, Korean = 23, Latvian = 24, Lithuanian = 25, Norwegian = 26,
        Polish = 27, Portuguese = 28, Romanian = 29, Russian = 30, SerboCroatian = 31, Slovak = 32, Slovenian = 33, Spanish = 34,
        Swedish = 35, Thai = 36, Turkish = 37, Ukrainian = 38, Vietnamese = 39, ChineseSimplified = 40, ChineseTraditional = 41,
        Unknown = 42, Hungarian = 18,
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public delegate void AdvertisingIdentifierCallback(string advertisingId, bool trackingEnabled, string errorMsg);

        public static event LogCallback logMessageReceived;

        /// <summary>
        /// platform, isEditor, identifier, version and systemLanguage are fixed values here. Unity
        /// reports the running platform, the build's settings and the device's language.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static string dataPath { get; internal set; } = System.IO.Path.GetFullPath("Assets");
        public static string streamingAssetsPath { get; internal set; } = System.IO.Path.GetFullPath("Assets/StreamingAssets");
        public static string persistentDataPath { get; internal set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Bellanor", "persistent").Replace('\\', '/');
        public static string identifier => "com.bellanor.shopheroes";
        public static string version => "1.0";
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        /// <summary>
        /// This only logs the address, whereas Unity passes the URL to the operating system to
        /// open.
        /// </summary>
        public static void OpenURL(string url) { Debug.Log("OpenURL " + url); }
        public static void ExternalEval(string script) { }
        public static void Quit() { Engine.RequestQuit(); }

        public static bool RequestAdvertisingIdentifierAsync(AdvertisingIdentifierCallback callback)
        {
            // No advertising identifier on this platform: Unity answers false and never calls back.
            return false;
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            var h = logMessageReceived;
            if (h == null) return;
            // as in Unity, a log handler that throws does not stop the code that logged
            foreach (LogCallback handler in h.GetInvocationList())
            {
                try { handler(condition, stackTrace, type); }
                catch (Exception e) { Console.Error.WriteLine("[Exception in log handler] " + e); }
            }
        }
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1280;
        public static int height { get; internal set; } = 720;
        public static bool fullScreen { get; set; }
        /// <summary>
        /// refreshRate is fixed at 60 and the size mirrors width and height. Unity's
        /// currentResolution is the display's current mode, not the size of the game window.
        /// </summary>
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };
    }

    public static class SystemInfo
    {
        public static string deviceModel => "Stand-in";
        public static string deviceName => Environment.MachineName;
        public static string graphicsDeviceName => "Null Device";
        public static int graphicsMemorySize => 0;
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static string processorType => Environment.Is64BitProcess ? "x64" : "x86";
        public static int systemMemorySize => 4096;
        /// <summary>A stable identifier of this machine (Unity: a hash of hardware ids).</summary>
        public static string deviceUniqueIdentifier
        {
            get
            {
                using (var sha = System.Security.Cryptography.SHA1.Create())
                {
                    var h = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(Environment.MachineName + "/" + Environment.UserName));
                    return BitConverter.ToString(h).Replace("-", "").ToLowerInvariant();
                }
            }
        }
    }

    public enum KeyCode { None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Minus = 45 }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }

    /// <summary>The mouse as the player stand-in moves and presses it (Engine.SetMouse): the left button only; no key is ever pressed.</summary>
    public static class Input
    {
        static bool _pressed, _held, _down, _up;
        public static Vector3 mousePosition { get; internal set; }
        public static Touch[] touches => new Touch[0];
        public static bool GetMouseButton(int button) => button == 0 && _held;
        public static bool GetMouseButtonDown(int button) => button == 0 && _down;
        public static bool GetMouseButtonUp(int button) => button == 0 && _up;
        public static bool GetKeyUp(KeyCode key) => false;

        internal static void Set(Vector3 position, bool pressed) { mousePosition = position; _pressed = pressed; }
        // at a frame's start, as Unity does: down (or up) for the one frame in which the button went down (or up)
        internal static void BeginFrame() { _down = _pressed && !_held; _up = !_pressed && _held; _held = _pressed; }
        internal static void Reset() { mousePosition = Vector3.zero; _pressed = _held = _down = _up = false; }
    }

    public class TouchScreenKeyboard
    {
        public static bool hideInput { get; set; }
    }

    /// <summary>Unity's JSON serializer: public and [SerializeField] fields, nested [Serializable] objects, arrays and lists.</summary>
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        /// <summary>
        /// prettyPrint is ignored, so the output is always compact. Unity indents the output when
        /// prettyPrint is true.
        /// </summary>
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sb = new System.Text.StringBuilder();
            WriteObject(sb, obj, 0);
            return sb.ToString();
        }

        static void WriteObject(System.Text.StringBuilder sb, object obj, int depth)
        {
            sb.Append('{');
            bool first = true;
            for (var t = obj.GetType(); t != null && t != typeof(object) && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    if (!Cloner.IsSerialized(f) || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    var v = f.GetValue(obj);
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append('"').Append(f.Name).Append("\":");
                    WriteValue(sb, v, depth + 1);
                }
            sb.Append('}');
        }

        static void WriteValue(System.Text.StringBuilder sb, object v, int depth)
        {
            switch (v)
            {
                case null: sb.Append("null"); return;
                case string s: sb.Append(System.Text.Json.JsonSerializer.Serialize(s)); return;
                case bool b: sb.Append(b ? "true" : "false"); return;
                case Enum e: sb.Append(Convert.ToInt64(e)); return;
                case float f: sb.Append(f.ToString("R", System.Globalization.CultureInfo.InvariantCulture)); return;
                case double d: sb.Append(d.ToString("R", System.Globalization.CultureInfo.InvariantCulture)); return;
                case Object o: sb.Append("{\"instanceID\":").Append(o.GetInstanceID()).Append('}'); return;
            }
            var t = v.GetType();
            if (t.IsPrimitive || v is decimal) { sb.Append(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)); return; }
            if (v is System.Collections.IList list)
            {
                sb.Append('[');
                for (int i = 0; i < list.Count; i++) { if (i > 0) sb.Append(','); WriteValue(sb, list[i], depth + 1); }
                sb.Append(']');
                return;
            }
            if (depth > 10) { sb.Append("{}"); return; }
            WriteObject(sb, v, depth);
        }
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Vector2 point { get; set; }
    }

    /// <summary>Picking only: a ray (along z, as an orthographic camera casts it) hits each active, enabled 2D collider whose bounds hold its x,y; nearest first.</summary>
    public static class Physics2D
    {
        public static RaycastHit2D[] GetRayIntersectionAll(Ray ray) => GetRayIntersectionAll(ray, float.PositiveInfinity);
        public static RaycastHit2D[] GetRayIntersectionAll(Ray ray, float distance)
        {
            var hits = new List<(float d, RaycastHit2D hit)>();
            foreach (var go in Engine.SceneObjects())
            {
                if (!go.activeInHierarchy) continue;
                foreach (var c in go.GetComponents<Collider2D>())
                {
                    var b = c.bounds;
                    if (!c.enabled || ray.origin.x < b.min.x || ray.origin.x > b.max.x || ray.origin.y < b.min.y || ray.origin.y > b.max.y) continue;
                    // Distance here is taken to the collider's transform position along the ray,
                    // and a collider counts as hit whenever its bounds box holds the ray's x,y.
                    // Unity measures to where the ray meets the collider's shape.
                    float d = Vector3.Dot(c.transform.position - ray.origin, ray.direction);
                    if (d <= distance) hits.Add((d, new RaycastHit2D { collider = c, point = new Vector2(ray.origin.x, ray.origin.y) }));
                }
            }
            return hits.OrderBy(h => h.d).Select(h => h.hit).ToArray();
        }
    }

    public static class Caching
    {
        static readonly HashSet<string> _cached = new HashSet<string>();
        /// <summary>
        /// This is true only for url/version pairs recorded through MarkCached in this process,
        /// whereas Unity checks its on-disk cache of downloaded bundles.
        /// </summary>
        public static bool IsVersionCached(string url, int version) => _cached.Contains(url + "#" + version);
        public static bool CleanCache() { _cached.Clear(); return true; }
        internal static void MarkCached(string url, int version) { _cached.Add(url + "#" + version); }
        internal static void Reset() { _cached.Clear(); }
    }

    public class LightmapData
    {
        public Texture2D lightmapColor { get; set; }
        public Texture2D lightmapDir { get; set; }
    }

    public sealed class LightmapSettings : Object
    {
        public static LightmapData[] lightmaps { get; set; } = new LightmapData[0];
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        /// <summary>
        /// Gizmo drawing does nothing here. In Unity these calls draw in the editor from
        /// OnDrawGizmos.
        /// </summary>
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawSphere(Vector3 center, float radius) { }
    }
}
