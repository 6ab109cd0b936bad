// Stand-in for Unity: the frame loop the host drives (Frames), Time, Input, Screen, Debug, Application,
// Cursor and the immediate-mode GUI (texts only).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public static class Frames
    {
        public static float Delta = 0.02f;
        internal static double Now;
        internal static readonly List<Coroutine> Coroutines = new();
        internal static readonly List<Invocation> Invokes = new();
        private static readonly List<(Object obj, double at)> Doomed = new();
        internal static List<string> GuiTexts = new(), GuiShown = new();

        internal sealed class Invocation
        {
            public readonly MonoBehaviour Owner; public readonly string Name; public double At; public readonly float Repeat;
            public Invocation(MonoBehaviour owner, string name, float delay, float repeat) { Owner = owner; Name = name; At = Now + delay; Repeat = repeat; }
        }

        internal static void DestroyLater(Object obj, float t) => Doomed.Add((obj, Now + Math.Max(0f, t)));

        public static void Step()
        {
            float dt = Delta * Time.timeScale;
            Time.deltaTime = dt; Time.fixedDeltaTime = dt; Time.unscaledDeltaTime = Delta;
            Now += dt; Time.time = (float)Now; Time.unscaledTime += Delta; Time.frameCount++;
            Input.BeginFrame();
            Scene.Behaviours.RemoveAll(b => b._destroyed);
            Scene.Objects.RemoveAll(g => g._destroyed);
            var all = Scene.Behaviours.ToArray();
            foreach (var b in all) if (b._live && !b._started && !b._destroyed) { b._started = true; Scene.Call(b, "Start"); }
            Each(all, "FixedUpdate");
            Each(all, "Update");
            foreach (var c in Coroutines.ToArray())
                if (!c._done && c._frame != Time.frameCount && c._owner && c._owner.gameObject.activeInHierarchy) c.Advance();
            Coroutines.RemoveAll(c => c._done || !c._owner);
            foreach (var i in Invokes.ToArray())
            {
                if (!i.Owner) { Invokes.Remove(i); continue; }
                if (i.At > Now + 1e-6 || !i.Owner.gameObject.activeInHierarchy) continue;
                if (i.Repeat > 0f) i.At += i.Repeat; else Invokes.Remove(i);
                var m = Scene.Method(i.Owner.GetType(), i.Name);
                if (m == null) Debug.LogError($"Trying to Invoke method: {i.Owner.GetType().Name}.{i.Name} couldn't be called.");
                else Scene.Call(i.Owner, i.Name);
            }
            Each(all, "LateUpdate");
            UI.Graphic.Rebuild();
            GuiTexts = new List<string>();
            Each(all, "OnGUI");
            GuiShown = GuiTexts;
            for (int i = 0; i < Doomed.Count; i++)
                if (Doomed[i].at <= Now + 1e-6) { var o = Doomed[i].obj; Doomed.RemoveAt(i--); Scene.Destroy(o); }
            Input.EndFrame();
        }
        private static void Each(MonoBehaviour[] all, string message)
        {
            foreach (var b in all) if (b._live && b._started && !b._destroyed) Scene.Call(b, message);
        }

        public static void Run(float seconds)
        {
            double end = Now + seconds - 1e-6;
            do Step(); while (Now < end);
        }

        // Roots in creation order, then each hierarchy depth-first.
        private static IEnumerable<GameObject> Shown()
        {
            Scene.Objects.RemoveAll(g => g._destroyed);
            foreach (var g in Scene.Objects.ToArray())
                if (g._t._parent is null && g.activeInHierarchy)
                    foreach (var x in Walk(g)) yield return x;
        }
        private static IEnumerable<GameObject> Walk(GameObject g)
        {
            if (!g.activeInHierarchy) yield break;
            yield return g;
            foreach (var c in g._t._children.ToArray()) foreach (var x in Walk(c._go)) yield return x;
        }
        // What the screen shows: rich-text tags are not drawn.
        private static readonly Regex Tags = new("</?[a-zA-Z#][^<>]*>");
        private static string TextOf(Component c) => c switch
        {
            UI.Text t when t.enabled => t.supportRichText ? Tags.Replace(t.text, "") : t.text,
            TMPro.TMP_Text m when m.enabled => m.richText ? Tags.Replace(m.text, "") : m.text,
            _ => null,
        };

        public static IEnumerable<string> Texts()
        {
            var list = Shown().SelectMany(g => g._comps).Select(TextOf).Where(s => !string.IsNullOrEmpty(s)).ToList();
            return list.Concat(GuiShown).ToList();
        }

        // The nearest clickable object above a text that shows the wanted words gets the click.
        public static bool Click(string text)
        {
            foreach (var g in Shown())
            {
                if (!g._comps.Any(c => TextOf(c)?.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                for (var t = g._t; t is not null; t = t._parent)
                {
                    var handlers = t._go._comps.OfType<IPointerClickHandler>().Where(h => h is not Behaviour b || b.enabled).ToList();
                    if (handlers.Count == 0) continue;
                    foreach (var h in handlers) h.OnPointerClick(new PointerEventData(null) { button = PointerEventData.InputButton.Left });
                    return true;
                }
            }
            return false;
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledDeltaTime { get; internal set; } = 0.02f;
        public static float time { get; internal set; }
        public static float fixedTime => time;
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup => unscaledTime;
        public static float timeSinceLevelLoad => time;
        public static double timeAsDouble => Frames.Now;
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static float maximumDeltaTime { get; set; } = 0.3333f;
    }

    public static class Input
    {
        private static HashSet<KeyCode> _next = new(), _now = new();
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        public static string inputString => "";
        public static bool anyKey => _now.Count > 0;
        public static bool anyKeyDown => _now.Count > 0;
        // Held during the next frame only.
        public static void Press(params KeyCode[] keys) => _next.UnionWith(keys);
        internal static void BeginFrame() { _now = _next; _next = new HashSet<KeyCode>(); }
        internal static void EndFrame() => _now.Clear();
        public static bool GetKey(KeyCode key) => _now.Contains(key);
        public static bool GetKeyDown(KeyCode key) => _now.Contains(key);
        public static bool GetKeyUp(KeyCode key) => false;
        public static bool GetKey(string name) => Enum.TryParse(name, true, out KeyCode k) && GetKey(k);
        public static bool GetKeyDown(string name) => Enum.TryParse(name, true, out KeyCode k) && GetKeyDown(k);
        public static bool GetMouseButton(int button) => _now.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => _now.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => false;
        public static float GetAxis(string axisName) => 0f;
        public static float GetAxisRaw(string axisName) => 0f;
        public static bool GetButton(string buttonName) => false;
        public static bool GetButtonDown(string buttonName) => false;
        public static bool GetButtonUp(string buttonName) => false;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43,
        Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313,
        Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5, JoystickButton6, JoystickButton7,
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; } = true;
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13 }
    public static class Application
    {
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isBatchMode => true;
        public static bool isFocused => true;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string version => "1.0";
        public static string unityVersion => "6000.0";
        public static string productName => "game";
        public static string dataPath => AppContext.BaseDirectory;
        public static string persistentDataPath => System.IO.Path.Combine(System.IO.Path.GetTempPath(), "game-data");
        public static string streamingAssetsPath => System.IO.Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; } = true;
        public static void Quit() { }
        public static void OpenURL(string url) { }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }
    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine("[Info   : Unity Log] " + message);
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => System.Console.WriteLine("[Warning: Unity Log] " + message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => System.Console.WriteLine("[Error  : Unity Log] " + message);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => LogError(exception);
        public static void LogException(Exception exception, Object context) => LogError(exception);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void Assert(bool condition) { if (!condition) LogError("Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) LogError(message); }
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f) { }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }
    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }
    public class GUIStyleState { public Color textColor = Color.black; public Texture2D background; }
    public class GUIStyle
    {
        public TextAnchor alignment;
        public int fontSize;
        public bool wordWrap, richText = true;
        public FontStyle fontStyle;
        public Font font;
        public TextClipping clipping;
        public GUIStyleState normal = new(), hover = new(), active = new();
        public RectOffset padding = new(), margin = new(), border = new();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            alignment = other.alignment; fontSize = other.fontSize; wordWrap = other.wordWrap; richText = other.richText; fontStyle = other.fontStyle;
            font = other.font; clipping = other.clipping;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }
        public static GUIStyle none => new();
    }
    public class GUISkin : ScriptableObject
    {
        public GUIStyle box = new() { alignment = TextAnchor.UpperCenter, wordWrap = true }, label = new() { wordWrap = true }, button = new() { alignment = TextAnchor.MiddleCenter }, textField = new();
        public Font font;
    }
    public class GUIContent
    {
        public string text;
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
    }
    public static class GUI
    {
        public static GUISkin skin { get; set; } = ScriptableObject.CreateInstance<GUISkin>();
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static int depth { get; set; }
        public static bool enabled { get; set; } = true;
        private static void Show(string text) { if (!string.IsNullOrEmpty(text)) Frames.GuiTexts.Add(text); }
        public static void Box(Rect position, string text) => Show(text);
        public static void Box(Rect position, string text, GUIStyle style) => Show(text);
        public static void Label(Rect position, string text) => Show(text);
        public static void Label(Rect position, string text, GUIStyle style) => Show(text);
        public static bool Button(Rect position, string text) { Show(text); return false; }
        public static bool Button(Rect position, string text, GUIStyle style) { Show(text); return false; }
        public static void DrawTexture(Rect position, Texture image) { }
    }
}
