// Stand-in for Unity's immediate-mode GUI (IMGUI), which these machines lack. It draws nothing:
// each frame runs a Layout pass, then one pass for the input the host queued (a click on a button
// by its text, text typed into the n-th text field, or a mouse event at a point), then a Repaint
// pass whose labels, buttons, text fields, boxes and windows it records in order for the host to
// print. Sizes come from a rough text measure: half the font size per character.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// GUIRecorder.Pass resets GUI.matrix, GUI.enabled, GUI.color, the layout stack and the
    /// per-pass counters before each call of the host's callback. Because of that reset, a queued
    /// click matches the nth button with that text counted from the start of the current pass only.
    /// GUILayout keeps a stack of groups: each control moves the group's cursor by its size plus
    /// four pixels, and closing a row or column places it in its parent as one block. Recorded
    /// rects add the screen corner of the enclosing area or window.
    /// </summary>
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, Repaint = 7, Layout = 8, Used = 12 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }

    public class Event
    {
        public static Event current = new Event { type = EventType.Layout };
        public EventType type;
        public EventType rawType;
        public int button;
        public int clickCount;
        // Screen point from the top left; mousePosition gives it in the GUI space of GUI.matrix.
        internal Vector2 screenPosition = new Vector2(-1e6f, -1e6f);

        public Vector2 mousePosition
        {
            get
            {
                Matrix4x4 m = GUI.matrix;
                return new Vector2((screenPosition.x - m.position.x) / m.scale.x, (screenPosition.y - m.position.y) / m.scale.y);
            }
        }

        public void Use() { type = EventType.Used; }
    }

    public class GUIContent
    {
        public string text;
        public Texture image;
        public static GUIContent none => new GUIContent("");
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, Texture image) : this(text) { this.image = image; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
        internal GUIStyleState Copy() => (GUIStyleState)MemberwiseClone();
    }

    public class GUIStyle
    {
        public string name = "";
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset border = new RectOffset(), padding = new RectOffset(), margin = new RectOffset();
        public Vector2 contentOffset;
        public TextAnchor alignment;
        public int fontSize;
        public FontStyle fontStyle;
        public bool wordWrap;
        public ImagePosition imagePosition;
        public float fixedWidth, fixedHeight;
        public Font font;

        public static GUIStyle none => new GUIStyle();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            name = other.name;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = other.border.Copy(); padding = other.padding.Copy(); margin = other.margin.Copy();
            contentOffset = other.contentOffset; alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle;
            wordWrap = other.wordWrap; imagePosition = other.imagePosition; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            font = other.font;
        }

        private float Size => fontSize > 0 ? fontSize : 13f;
        private float LineHeight => Size * 1.3f;

        private float TextWidth(string line)
        {
            float w = 0f;
            foreach (char c in line) w += c > 0x2e80 ? Size : Size * 0.5f;
            return w;
        }

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = (content.text ?? "").Split('\n');
            float w = 0f;
            foreach (string l in lines) w = Math.Max(w, TextWidth(l));
            if (content.image != null) w += 16f;
            return new Vector2(w + padding.horizontal, lines.Length * LineHeight + padding.vertical);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (!wordWrap) return CalcSize(content).y;
            float inner = Math.Max(1f, width - padding.horizontal);
            int lines = 0;
            foreach (string l in (content.text ?? "").Split('\n'))
                lines += Math.Max(1, (int)Math.Ceiling(TextWidth(l) / inner));
            return lines * LineHeight + padding.vertical;
        }
    }

    public sealed class GUISettings
    {
        public Color cursorColor, selectionColor;
    }

    public class GUISkin : Object
    {
        public Font font;
        public GUIStyle window = new GUIStyle { name = "window", padding = new RectOffset(8, 8, 20, 8) };
        public GUIStyle label = new GUIStyle { name = "label", padding = new RectOffset(2, 2, 2, 2), margin = new RectOffset(4, 4, 2, 2) };
        public GUIStyle button = new GUIStyle { name = "button", padding = new RectOffset(6, 6, 3, 3), margin = new RectOffset(4, 4, 2, 2) };
        public GUIStyle textField = new GUIStyle { name = "textfield", padding = new RectOffset(3, 3, 3, 3), margin = new RectOffset(4, 4, 2, 2) };
        public GUIStyle box = new GUIStyle { name = "box" };
        public GUIStyle verticalScrollbar = new GUIStyle(), verticalScrollbarThumb = new GUIStyle();
        public GUIStyle verticalScrollbarUpButton = new GUIStyle(), verticalScrollbarDownButton = new GUIStyle();
        public GUIStyle scrollView = new GUIStyle();
        public GUISettings settings = new GUISettings();

        protected override void CopyDeep()
        {
            window = new GUIStyle(window); label = new GUIStyle(label); button = new GUIStyle(button);
            textField = new GUIStyle(textField); box = new GUIStyle(box);
            verticalScrollbar = new GUIStyle(verticalScrollbar); verticalScrollbarThumb = new GUIStyle(verticalScrollbarThumb);
            verticalScrollbarUpButton = new GUIStyle(verticalScrollbarUpButton); verticalScrollbarDownButton = new GUIStyle(verticalScrollbarDownButton);
            scrollView = new GUIStyle(scrollView); settings = new GUISettings { cursorColor = settings.cursorColor, selectionColor = settings.selectionColor };
        }
    }

    public sealed class GUILayoutOption
    {
        internal readonly string kind;
        internal readonly float value;
        internal GUILayoutOption(string kind, float value) { this.kind = kind; this.value = value; }
    }

    public static class GUIUtility
    {
        public static int keyboardControl;
    }

    /// <summary>One thing a Repaint pass drew, in screen space divided by the GUI scale.</summary>
    public sealed class GUIItem
    {
        public string kind;   // window, label, button, textfield, box, texture
        public string text;
        public Texture image;
        public GUIStyle style;
        public bool enabled;
        public Color color;
        public Rect rect;
        public int depth;     // nesting: 0 for top-level areas and windows
    }

    /// <summary>The host's side of the stand-in: runs frames, queues input, reads what was drawn.</summary>
    public static class GUIRecorder
    {
        public static List<GUIItem> Drawn { get; private set; } = new List<GUIItem>();
        private static List<GUIItem> recording;
        private static string clickText;
        private static int clickNth;
        private static int fieldIndex = -1;
        private static string fieldText;
        private static Event mouse;
        internal static int seen, fieldsSeen;

        /// <summary>True once the queued click or typing found its control.</summary>
        public static bool Hit { get; private set; }

        public static void QueueClick(string text, int nth = 1) { clickText = text; clickNth = nth; }
        public static void QueueType(int field, string text) { fieldIndex = field; fieldText = text; }

        /// <summary>A mouse event at a screen point from the top left; Input.mousePosition follows it.</summary>
        public static void QueueMouse(EventType type, float x, float y, int clickCount = 1)
        {
            Input.mousePosition = new Vector3(x, Screen.height - y, 0f);
            mouse = new Event { type = type, rawType = type, clickCount = clickCount, screenPosition = new Vector2(x, y) };
        }

        public static void RunFrame(Action onGUI)
        {
            Hit = false;
            var at = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            Pass(onGUI, new Event { type = EventType.Layout, rawType = EventType.Layout, screenPosition = at });
            if (clickText != null || fieldIndex >= 0)
                Pass(onGUI, new Event { type = EventType.MouseUp, rawType = EventType.MouseUp, clickCount = 1 });
            else if (mouse != null)
                Pass(onGUI, mouse);
            clickText = null; fieldIndex = -1; mouse = null;
            recording = new List<GUIItem>();
            Pass(onGUI, new Event { type = EventType.Repaint, rawType = EventType.Repaint, screenPosition = at });
            Drawn = recording;
            recording = null;
        }

        private static void Pass(Action onGUI, Event e)
        {
            Event.current = e;
            seen = 0; fieldsSeen = 0;
            GUI.matrix = Matrix4x4.identity;
            GUI.enabled = true;
            GUI.color = Color.white;
            GUILayout.Reset();
            onGUI();
        }

        internal static void Record(string kind, string text, Texture image, GUIStyle style, Rect rect)
        {
            recording?.Add(new GUIItem { kind = kind, text = text, image = image, style = style, enabled = GUI.enabled, color = GUI.color, rect = rect, depth = GUILayout.Depth });
        }

        internal static bool Clicked(string text)
        {
            if (clickText == null || Event.current.type != EventType.MouseUp || !GUI.enabled) return false;
            if ((text ?? "").Trim() != clickText.Trim() || ++seen != clickNth) return false;
            clickText = null;
            Hit = true;
            return true;
        }

        internal static string Typed(string text)
        {
            if (Event.current.type != EventType.MouseUp || fieldIndex < 0 || fieldsSeen++ != fieldIndex) return text;
            fieldIndex = -1;
            Hit = true;
            GUIUtility.keyboardControl = 1000 + fieldsSeen;
            return fieldText;
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static GUISkin skin = new GUISkin { name = "default" };
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static bool enabled = true;
        public static Color color = Color.white;

        public static void Box(Rect rect, GUIContent content, GUIStyle style) => GUIRecorder.Record("box", content.text, content.image, style, GUILayout.ToScreen(rect));
        public static void Box(Rect rect, string text) => Box(rect, new GUIContent(text), skin.box);
        public static void DrawTexture(Rect rect, Texture image) => GUIRecorder.Record("texture", "", image, null, GUILayout.ToScreen(rect));
        /// <summary>
        /// Does nothing here, so a window never moves; in Unity it lets the mouse drag the window
        /// by the given area.
        /// </summary>
        public static void DragWindow() { }
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// Gives the last placed rect in every pass, Layout included; Unity gives only a dummy rect
        /// during the Layout pass.
        /// </summary>
        public static Rect GetLastRect() => GUILayout.Last;
    }

    public static class GUILayout
    {
        private sealed class Group
        {
            public Vector2 origin;    // in the space of the enclosing area or window
            public bool horizontal;
            public float width;       // room across
            public float x, y;        // cursor, relative to origin
            public float extentX, extentY;
            public Vector2 screen;    // the area or window's corner on screen
        }

        private static readonly Stack<Group> groups = new Stack<Group>();
        internal static Rect Last;
        internal static int Depth => Math.Max(0, groups.Count - 1);
        private const float Spacing = 4f;

        internal static void Reset() { groups.Clear(); Last = Rect.zero; }

        internal static Rect ToScreen(Rect r)
        {
            Vector2 o = groups.Count > 0 ? groups.Peek().screen : Vector2.zero;
            return new Rect(r.x + o.x, r.y + o.y, r.width, r.height);
        }

        public static GUILayoutOption Width(float w) => new GUILayoutOption("width", w);
        public static GUILayoutOption Height(float h) => new GUILayoutOption("height", h);
        public static GUILayoutOption MinWidth(float w) => new GUILayoutOption("minwidth", w);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("expand", expand ? 1f : 0f);

        private static float Option(GUILayoutOption[] options, string kind, float fallback)
        {
            foreach (GUILayoutOption o in options ?? new GUILayoutOption[0]) if (o.kind == kind) return o.value;
            return fallback;
        }

        private static Rect Place(float w, float h)
        {
            if (groups.Count == 0) { Last = new Rect(0f, 0f, w, h); return Last; }
            Group g = groups.Peek();
            Rect r = new Rect(g.origin.x + g.x, g.origin.y + g.y, w, h);
            if (g.horizontal) { g.x += w + Spacing; g.extentY = Math.Max(g.extentY, h); g.extentX = g.x; }
            else { g.y += h + Spacing; g.extentX = Math.Max(g.extentX, w); g.extentY = g.y; }
            Last = r;
            return r;
        }

        private static Rect Element(GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            Vector2 size = style.CalcSize(content);
            float room = groups.Count > 0 ? groups.Peek().width : Screen.width;
            float w = Option(options, "width", Option(options, "expand", 0f) > 0f ? room : Math.Max(size.x, Option(options, "minwidth", 0f)));
            float h = Option(options, "height", style.wordWrap ? style.CalcHeight(content, w) : size.y);
            return Place(w, h);
        }

        private static void Open(Rect area, float topPad, float sidePad)
        {
            Vector2 screen = ToScreen(area).position;
            groups.Push(new Group { origin = new Vector2(sidePad, topPad), width = area.width - 2 * sidePad, screen = screen });
        }

        /// <summary>
        /// Runs func at once and returns rect unchanged, while Unity's GUILayout.Window fits the
        /// window's size to its content, so a host there may get back a different rect.
        /// </summary>
        public static Rect Window(int id, Rect rect, GUI.WindowFunction func, string title)
        {
            GUIRecorder.Record("window", title, null, GUI.skin.window, rect);
            Open(rect, GUI.skin.window.padding.top, GUI.skin.window.padding.left);
            try { func(id); }
            finally { groups.Pop(); }
            return rect;
        }

        public static void BeginArea(Rect area) { Open(area, 0f, 0f); groups.Peek().origin = Vector2.zero; }
        public static void EndArea() { groups.Pop(); }

        /// <summary>
        /// The options are ignored here, while Unity applies them to the row's size.
        /// </summary>
        public static void BeginHorizontal(params GUILayoutOption[] options) => Begin(true);
        public static void EndHorizontal() => End();

        private static void Begin(bool horizontal)
        {
            Group parent = groups.Peek();
            groups.Push(new Group
            {
                origin = new Vector2(parent.origin.x + parent.x, parent.origin.y + parent.y),
                horizontal = horizontal,
                width = parent.width - parent.x,
                screen = parent.screen,
            });
        }

        private static void End()
        {
            Group g = groups.Pop();
            Place(g.extentX, g.extentY);
        }

        /// <summary>
        /// Returns scroll as given and neither clips nor scrolls the content, which Unity's scroll
        /// view does; the body just runs on as a column.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scroll, params GUILayoutOption[] options)
        {
            Begin(false);
            return scroll;
        }

        public static void EndScrollView() => End();

        public static void Space(float pixels)
        {
            Group g = groups.Peek();
            if (g.horizontal) g.x += pixels; else g.y += pixels;
        }

        /// <summary>
        /// Takes no room here, while in Unity it absorbs the group's spare space and pushes later
        /// controls to the far end.
        /// </summary>
        public static void FlexibleSpace() { }

        public static void Label(string text, params GUILayoutOption[] options) => Label(new GUIContent(text), GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(new GUIContent(text), style, options);

        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            Rect r = Element(content, style, options);
            if (content.text.Length > 0) GUIRecorder.Record("label", content.text, content.image, style, ToScreen(r));
        }

        public static bool Button(string text, params GUILayoutOption[] options) => Button(new GUIContent(text), GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(new GUIContent(text), style, options);

        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            Rect r = Element(content, style, options);
            GUIRecorder.Record("button", content.text, content.image, style, ToScreen(r));
            // Only a click queued by text can return true. A mouse event queued at a point never
            // presses a button here, while Unity tests the mouse position against the button's
            // rect.
            return GUIRecorder.Clicked(content.text);
        }

        public static string TextField(string text, params GUILayoutOption[] options)
        {
            Rect r = Element(new GUIContent(text), GUI.skin.textField, options);
            GUIRecorder.Record("textfield", text, null, GUI.skin.textField, ToScreen(r));
            // The queued text replaces the field's whole content in a single MouseUp pass, whereas
            // Unity edits a focused field through key events.
            return GUIRecorder.Typed(text);
        }
    }
}
