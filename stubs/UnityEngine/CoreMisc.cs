// Stand-in for UnityEngine's Application, Debug, Input/KeyCode, Screen, Cursor, Camera, LayerMask, Resources,
// SceneManagement and SystemInfo: host-settable state, logging to standard output, no window and no rendering.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    /// <summary>
    /// Mimics UnityEngine's application, logging, input, screen, camera, layer, resource,
    /// system-info and scene classes with static state the host sets; logs go to standard output
    /// and then to the log events, and nothing is drawn.
    /// </summary>
    public enum LogType { Error = 0, Warning = 2, Log = 3, Exception = 4 }
    public enum RuntimePlatform { LinuxPlayer = 13 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static bool runInBackground { get; set; } = true;
        public static string version { get; set; } = "0.219.16";
        /// <summary>
        /// Always LinuxPlayer, unlike Unity, which reports the platform actually running.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        /// <summary>
        /// Unlike Unity, which ends the player, this only records the exit code, sets
        /// FrameLoop.Quitting and raises quitting once; later calls return at once.
        /// </summary>
        public static void Quit(int exitCode)
        {
            if (FrameLoop.Quitting) return;
            FrameLoop.ExitCode = exitCode; FrameLoop.Quitting = true;
            try { quitting?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
        }
        internal static void RaiseLog(string message, string stack, LogType type)
        {
            logMessageReceived?.Invoke(message, stack, type);
            logMessageReceivedThreaded?.Invoke(message, stack, type);
        }
    }


    public static class Debug
    {
        static readonly object s_lock = new object();
        internal static void Write(LogType type, object message, string stack = "")
        {
            string text = message is null ? "Null" : message.ToString();
            lock (s_lock) System.Console.Out.WriteLine((type == LogType.Log ? text : type + ": " + text) + (type == LogType.Exception && !string.IsNullOrEmpty(stack) ? "\n" + stack : ""));
            Application.RaiseLog(text, stack ?? "", type);
        }
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception.GetType().FullName + ": " + exception.Message, exception.StackTrace);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109, N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262, Keypad7 = 263, Keypad8 = 264, Keypad9 = 265,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293, F13 = 294, F14 = 295, F15 = 296,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329,
        JoystickButton0 = 330, JoystickButton1 = 331, JoystickButton2 = 332, JoystickButton3 = 333, JoystickButton4 = 334, JoystickButton5 = 335, JoystickButton6 = 336, JoystickButton7 = 337, JoystickButton8 = 338, JoystickButton9 = 339,
        JoystickButton10 = 340, JoystickButton11 = 341, JoystickButton12 = 342, JoystickButton13 = 343, JoystickButton14 = 344, JoystickButton15 = 345, JoystickButton16 = 346, JoystickButton17 = 347, JoystickButton18 = 348, JoystickButton19 = 349,
    }

    // Input is driven by the host: SetKey/mousePosition between frames; edges are computed per frame.
    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new(), s_now = new(), s_prev = new(), s_down = new();
        public static Vector3 mousePosition { get; set; }
        public static void SetKey(KeyCode key, bool down) { if (down) s_held.Add(key); else s_held.Remove(key); }
        internal static void BeginFrame()
        {
            s_prev.Clear(); s_prev.UnionWith(s_now);
            s_now.Clear(); s_now.UnionWith(s_held);
            s_down.Clear(); foreach (var k in s_now) if (!s_prev.Contains(k)) s_down.Add(k);
        }
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
    }

    public enum CursorLockMode { None, Locked }
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080, unlike Unity, where these follow the actual window size.
        /// </summary>
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
    }

    public struct LayerMask
    {
        int m_Mask;
        static readonly string[] s_names = new string[32];
        static LayerMask()
        {
            string[] n = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
                           "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "smoke", "mist", "LavaVolume" };
            for (int i = 0; i < 32; i++) s_names[i] = n[i] ?? "";
        }
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] : "";
        public static int NameToLayer(string layerName) { if (string.IsNullOrEmpty(layerName)) return -1; for (int i = 0; i < 32; i++) if (s_names[i] == layerName) return i; return -1; }
        public static int GetMask(params string[] layerNames) { int m = 0; foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
        public override string ToString() => m_Mask.ToString();
    }

    public enum RenderingPath { UsePlayerSettings = -1, Forward = 1 }
    public class Camera : Behaviour
    {
        static readonly List<Camera> s_all = new();
        readonly List<(UnityEngine.Rendering.CameraEvent, UnityEngine.Rendering.CommandBuffer)> _buffers = new();
        public Camera() { s_all.Add(this); }
        public static Camera main { get { foreach (var c in allLive()) if (c.tag == "MainCamera") return c; return null; } }
        public static Camera current { get; internal set; }
        static List<Camera> allLive() { s_all.RemoveAll(c => c._destroyed); return s_all.FindAll(c => c.isActiveAndEnabled); }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public Rect pixelRect { get => new Rect(rect.x * ScreenW, rect.y * ScreenH, rect.width * ScreenW, rect.height * ScreenH); set => rect = new Rect(value.x / ScreenW, value.y / ScreenH, value.width / ScreenW, value.height / ScreenH); }
        int ScreenW => targetTexture ? targetTexture.width : Screen.width;
        int ScreenH => targetTexture ? targetTexture.height : Screen.height;
        public int pixelWidth => (int)pixelRect.width;
        public int pixelHeight => (int)pixelRect.height;
        float? _aspect;
        public float aspect { get => _aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); set => _aspect = value; }
        public bool allowHDR { get; set; } = true;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.Forward : renderingPath;
        /// <summary>
        /// Draws nothing, unlike Unity; it only sets current to this camera and clears it again.
        /// </summary>
        public void Render() { current = this; current = null; }
        /// <summary>
        /// Buffers are only stored, never executed, unlike Unity, which runs them at the given
        /// event when the camera renders.
        /// </summary>
        public void AddCommandBuffer(UnityEngine.Rendering.CameraEvent evt, UnityEngine.Rendering.CommandBuffer buffer) => _buffers.Add((evt, buffer));
        public void RemoveCommandBuffer(UnityEngine.Rendering.CameraEvent evt, UnityEngine.Rendering.CommandBuffer buffer) => _buffers.RemoveAll(b => b.Item1 == evt && b.Item2 == buffer);
        // Camera space: x right, y up, z forward (distance in front of the camera).
        Vector3 ToView(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);
        Vector3 FromView(Vector3 v) => transform.position + transform.rotation * v;
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var v = ToView(position);
            if (orthographic) { float h = orthographicSize; return new Vector3(v.x / (h * aspect) * 0.5f + 0.5f, v.y / h * 0.5f + 0.5f, v.z); }
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), z = Math.Abs(v.z) < 1e-6f ? 1e-6f : v.z;
            return new Vector3(v.x / (z * t * aspect) * 0.5f + 0.5f, v.y / (z * t) * 0.5f + 0.5f, v.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 p)
        {
            float x = (p.x - 0.5f) * 2f, y = (p.y - 0.5f) * 2f;
            if (orthographic) { float h = orthographicSize; return FromView(new Vector3(x * h * aspect, y * h, p.z)); }
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return FromView(new Vector3(x * t * aspect * p.z, y * t * p.z, p.z));
        }
        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));
        public Vector3 ScreenToViewportPoint(Vector3 p) { var r = pixelRect; return new Vector3((p.x - r.x) / r.width, (p.y - r.y) / r.height, p.z); }
        public Vector3 ViewportToScreenPoint(Vector3 p) { var r = pixelRect; return new Vector3(p.x * r.width + r.x, p.y * r.height + r.y, p.z); }
        public Ray ViewportPointToRay(Vector3 p)
        {
            if (orthographic) { var o = ViewportToWorldPoint(new Vector3(p.x, p.y, nearClipPlane)); return new Ray(o, transform.forward); }
            var a = ViewportToWorldPoint(new Vector3(p.x, p.y, 1f)); return new Ray(transform.position, a - transform.position);
        }
        public Ray ScreenPointToRay(Vector3 p) => ViewportPointToRay(ScreenToViewportPoint(p));
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> s_builtin = new();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.FindAll(type, true, true).ToArray();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { var l = Object.FindAll(typeof(T), true, true); var r = new T[l.Count]; for (int i = 0; i < r.Length; i++) r[i] = (T)l[i]; return r; }
        public static Object Load(string path) => Load(path, typeof(Object));
        /// <summary>
        /// Unlike Unity, which loads the asset at the path from a Resources folder, this returns
        /// only an object already in memory, not a Component, named as the last path segment, else
        /// null.
        /// </summary>
        public static Object Load(string path, Type systemTypeInstance)
        {
            string n = path.Substring(path.LastIndexOf('/') + 1);
            foreach (var o in Object.FindAll(systemTypeInstance, true, true)) if (o.name == n && !(o is Component)) return o;
            return null;
        }
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static T GetBuiltinResource<T>(string path) where T : Object => (T)GetBuiltinResource(typeof(T), path);
        /// <summary>
        /// Unity returns a built-in engine asset; here a blank object is created once per type and
        /// path, named after the file, and reused while it exists.
        /// </summary>
        public static Object GetBuiltinResource(Type type, string path)
        {
            string key = type.FullName + "|" + path;
            if (s_builtin.TryGetValue(key, out var o) && o) return o;
            o = Object.CreateBlank(type); o.name = Path.GetFileNameWithoutExtension(path); Object.DontDestroyOnLoad(o);
            s_builtin[key] = o; return o;
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Always OpenGLCore, unlike Unity, which reports the graphics API in use.
        /// </summary>
        public static UnityEngine.Rendering.GraphicsDeviceType graphicsDeviceType => UnityEngine.Rendering.GraphicsDeviceType.OpenGLCore;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, OpenGLCore = 17 }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle; internal string m_Name;
        public string name { get => m_Name ?? ""; set => m_Name = value; }
        public string path => "Assets/Scenes/" + name + ".unity";
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene o) => m_Handle == o.m_Handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }
    public static class SceneManager
    {
        static Scene s_active = new Scene { m_Handle = 1, m_Name = "start" };
        public static Scene GetActiveScene() => s_active;
    }
}
