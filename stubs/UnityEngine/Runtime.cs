// Stand-in for the Unity engine's runtime services the mod reads: Time, Input and KeyCode, Application,
// Screen, Debug, Resources, the immediate-mode GUI (GUI.Label keeps what was drawn this frame so the
// example can print it), and rendering types that draw nothing (Renderer, MeshRenderer, TextMesh, Font,
// Material, Camera).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
        static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> Next = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        /// <summary>The key is down for exactly the next frame.</summary>
        public static void PressKey(KeyCode key) => Next.Add(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        internal static void NextFrame()
        {
            Down.Clear();
            Down.UnionWith(Next);
            Next.Clear();
        }
    }

    public static class Application
    {
        public static string version { get; set; } = "0.0";
        /// <summary>
        /// A fixed value, where Unity reports the version of the running engine.
        /// </summary>
        public static string unityVersion { get; set; } = "2022.3";
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Debug
    {
        public static Action<string> Sink = Console.WriteLine;
        public static void LogWarning(object message) => Sink("[unity warning] " + message);
        public static void LogError(object message) => Sink("[unity error] " + message);
        public static void LogException(Exception e) => Sink("[unity exception] " + e);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type m_Type0;
        public RequireComponent(Type type) { m_Type0 = type; }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> Builtin = new Dictionary<string, Object>();
        public static T GetBuiltinResource<T>(string path) where T : Object, new()
        {
            // Any path gives a new empty object named after it, kept for later calls. Unity gives
            // null for a built-in resource it does not know.
            if (!Builtin.TryGetValue(path, out var o)) Builtin[path] = o = new T { name = path };
            return o as T;
        }
    }

    public class Material : Object { }

    public class Font : Object
    {
        public Material material { get; } = new Material();
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material material { get; set; }
    }

    public class MeshRenderer : Renderer { }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMesh : Component
    {
        public string text { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Takes the first active, enabled camera found, whatever its tag. Unity's main is the
        /// first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => Object.FindObjectOfType<Camera>();
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; wordWrap = other.wordWrap; richText = other.richText;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>The labels drawn in this frame's OnGUI, in order.</summary>
        public static readonly List<string> Drawn = new List<string>();

        internal static void BeginFrame() => Drawn.Clear();
        /// <summary>
        /// Draws nothing and ignores position and style, only recording the text in Drawn.
        /// </summary>
        public static void Label(Rect position, string text) => Drawn.Add(text);
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(text);
    }
}
