// Stand-in for Unity: the frame loop the host drives (Frames), Time, Input, Screen, Debug and the immediate-mode
// GUI (its texts only).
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
            Time.deltaTime = Time.fixedDeltaTime = Delta;
            Now += Delta; Time.time = Time.unscaledTime = (float)Now; Time.frameCount++;
            Input.BeginFrame();
            Scene.Behaviours.RemoveAll(b => b._destroyed);
            Scene.Objects.RemoveAll(g => g._destroyed);
            var all = Scene.Behaviours.ToArray();
            foreach (var b in all) if (b._live && !b._started && !b._destroyed) { b._started = true; Scene.Call(b, "Start"); }
            // FixedUpdate runs exactly once per step, and fixedDeltaTime is overwritten with the
            // frame delta. Unity instead runs FixedUpdate zero or more times per frame on its own
            // fixed step and keeps deltaTime and fixedDeltaTime separate.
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
            // The event system: what the pointer was over and no longer shows is left.
            if (Over.Count > 0 && !(Over[0] && Over[0].activeInHierarchy)) Point(new List<GameObject>());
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

        // The n-th clickable thing showing the words ("words #n", n from 1) gets a click of that button: the nearest
        // click handler above a shown text holding them, else above an object so named (an image-only button).
        public static bool Click(string text, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            var g = Find<IPointerClickHandler>(text);
            if (!g) return false;
            foreach (var h in Handlers<IPointerClickHandler>(g)) h.OnPointerClick(new PointerEventData(null) { button = button });
            return true;
        }

        // The pointer moves onto the n-th thing showing the words that reacts to it, found as Click finds one.
        public static bool Hover(string text)
        {
            var g = Find<IPointerEnterHandler>(text);
            if (!g) return false;
            var path = new List<GameObject>();
            for (var t = g._t; t is not null; t = t._parent) path.Add(t._go);
            Point(path);
            return true;
        }

        // What the pointer is over: the object under it, then its parents.
        private static List<GameObject> Over = new();
        // As uGUI's event system: the objects the pointer leaves get their exits, those it enters their enters.
        private static void Point(List<GameObject> path)
        {
            var e = new PointerEventData(null);
            foreach (var g in Over.Where(g => g && !path.Contains(g)))
                foreach (var h in g._comps.OfType<IPointerExitHandler>().Where(Enabled).ToList()) h.OnPointerExit(e);
            foreach (var g in path.Where(g => !Over.Contains(g)))
                foreach (var h in g._comps.OfType<IPointerEnterHandler>().Where(Enabled).ToList()) h.OnPointerEnter(e);
            Over = path;
        }

        private static GameObject Find<T>(string text)
        {
            int n = 1, at = text.LastIndexOf(" #", StringComparison.Ordinal);
            if (at > 0 && int.TryParse(text.Substring(at + 2), out n)) text = text.Substring(0, at);
            var shown = Shown().ToList();
            var hits = shown.Where(g => g._comps.Any(c => TextOf(c)?.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0))
                .Where(g => Handlers<T>(g) != null).ToList();
            if (hits.Count == 0)
                hits = shown.Where(g => g.name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).Where(g => Handlers<T>(g) != null).ToList();
            return n >= 1 && n <= hits.Count ? hits[n - 1] : null;
        }
        private static List<T> Handlers<T>(GameObject g)
        {
            for (var t = g._t; t is not null; t = t._parent)
            {
                var handlers = t._go._comps.OfType<T>().Where(Enabled).ToList();
                if (handlers.Count > 0) return handlers;
            }
            return null;
        }
        private static bool Enabled<T>(T h) => h is not Behaviour b || b.enabled;
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Input
    {
        private static HashSet<KeyCode> _next = new(), _now = new();
        /// <summary>
        /// mousePosition is settable here so the host can place the pointer. In Unity it is
        /// read-only and reports the real mouse.
        /// </summary>
        public static Vector3 mousePosition { get; set; }
        // Held during the next frame only.
        public static void Press(params KeyCode[] keys) => _next.UnionWith(keys);
        // Held from now to the end of the next frame: a modifier kept down through a click.
        public static void Hold(params KeyCode[] keys) { _now.UnionWith(keys); _next.UnionWith(keys); }
        internal static void BeginFrame() { _now = _next; _next = new HashSet<KeyCode>(); }
        internal static void EndFrame() => _now.Clear();
        public static bool GetKey(KeyCode key) => _now.Contains(key);
        /// <summary>
        /// GetKeyDown is true on every frame the key is held, just as GetKey is. In Unity it is
        /// true only on the frame the key went down.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => _now.Contains(key);
        public static bool GetKey(string name) => Enum.TryParse(name, true, out KeyCode k) && GetKey(k);
        public static bool GetKeyDown(string name) => Enum.TryParse(name, true, out KeyCode k) && GetKeyDown(k);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, RightCommand, LeftCommand,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Screen
    {
        /// <summary>
        /// The screen size is a fixed 1920 by 1080 that can be set. In Unity, width and height are
        /// read-only and report the actual window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine("[Info   : Unity Log] " + message);
        public static void LogWarning(object message) => System.Console.WriteLine("[Warning: Unity Log] " + message);
        public static void LogError(object message) => System.Console.WriteLine("[Error  : Unity Log] " + message);
        public static void LogException(Exception exception) => LogError(exception);
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public class GUIStyle
    {
        public TextAnchor alignment;
        public int fontSize;
        public bool wordWrap, richText = true;
        public FontStyle fontStyle;
        public Font font;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            alignment = other.alignment; fontSize = other.fontSize; wordWrap = other.wordWrap; richText = other.richText; fontStyle = other.fontStyle; font = other.font;
        }
    }
    public class GUISkin : ScriptableObject
    {
        public GUIStyle box = new() { alignment = TextAnchor.UpperCenter, wordWrap = true }, label = new() { wordWrap = true };
    }
    public static class GUI
    {
        public static GUISkin skin { get; set; } = ScriptableObject.CreateInstance<GUISkin>();
        /// <summary>
        /// Box and Label draw nothing and ignore position and style. They only record non-empty
        /// text for Texts, whereas Unity's GUI renders them.
        /// </summary>
        private static void Show(string text) { if (!string.IsNullOrEmpty(text)) Frames.GuiTexts.Add(text); }
        public static void Box(Rect position, string text) => Show(text);
        public static void Box(Rect position, string text, GUIStyle style) => Show(text);
        public static void Label(Rect position, string text) => Show(text);
        public static void Label(Rect position, string text, GUIStyle style) => Show(text);
    }
}
