// Stand-in for the Unity engine: IMGUI (GUI, Event, styles), Screen and Cursor. Draw calls are recorded, not
// rendered, so a host can read the screen. Written from the plug-ins' calls; not Unity's code.
namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum CursorLockMode { None, Locked, Confined }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
        N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262, Keypad7 = 263, Keypad8 = 264, Keypad9 = 265,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        LeftShift = 304, Mouse0 = 323, Mouse1 = 324
    }

    public sealed partial class Event
    {
        public EventType type;
        public KeyCode keyCode;
        public Vector2 mousePosition;
        public char character;
        public int button;

        public static Event current { get; set; }

        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag;

        public void Use() { type = EventType.Used; }
    }

    public partial class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;
    }

    public partial class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public partial class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState();
        public GUIStyleState active = new GUIStyleState();
        public int fontSize;
        public bool richText;
        public bool wordWrap;
        public bool clipping;
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public RectOffset padding = new RectOffset();
        public RectOffset margin = new RectOffset();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            hover = new GUIStyleState { textColor = other.hover.textColor, background = other.hover.background };
            active = new GUIStyleState { textColor = other.active.textColor, background = other.active.background };
            fontSize = other.fontSize;
            richText = other.richText;
            wordWrap = other.wordWrap;
            alignment = other.alignment;
            fontStyle = other.fontStyle;
        }

        public static GUIStyle none => new GUIStyle();
    }

    public partial class GUISkin
    {
        public GUIStyle label = new GUIStyle();
        public GUIStyle box = new GUIStyle();
        public GUIStyle button = new GUIStyle();
    }

    public partial class GUIContent
    {
        public string text;
        public Texture image;
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public static GUIContent none => new GUIContent("");
    }

    public static partial class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color color = Color.white;
        public static Color backgroundColor = Color.white;
        public static Color contentColor = Color.white;
        public static int depth;

        public static void Label(Rect position, string text) => Host.Record("Label", position, text);
        public static void Label(Rect position, string text, GUIStyle style) => Host.Record("Label", position, text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Host.Record("Label", position, content?.text);
        public static void Box(Rect position, string text) => Host.Record("Box", position, text);
        public static void Box(Rect position, GUIContent content) => Host.Record("Box", position, content?.text);
        public static void Box(Rect position, string text, GUIStyle style) => Host.Record("Box", position, text);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Host.Record("Box", position, content?.text);
        public static void DrawTexture(Rect position, Texture image) => Host.Record("DrawTexture", position, null);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => Host.Record("DrawTexture", position, null);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => Host.Record("DrawTexture", position, null);

        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);

        /// <summary>True when the current event is a mouse press inside the rect; the event is then used.</summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Host.Record("Button", position, content?.text);
            Event e = Event.current;
            if (e != null && e.type == EventType.MouseDown && position.Contains(e.mousePosition))
            {
                e.Use();
                return true;
            }
            return false;
        }
    }

    public static partial class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public static partial class Cursor
    {
        public static bool visible = true;
        public static CursorLockMode lockState = CursorLockMode.None;
    }
}
