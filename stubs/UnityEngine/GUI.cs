// Stand-in for the Unity engine: IMGUI (GUI, Event, styles), Screen and Cursor. Draw calls are recorded, not
// rendered, so a host can read the screen. Written from the plug-ins' calls; not Unity's code.
namespace UnityEngine
{
    public enum EventType { MouseDown = 0, KeyDown = 4, KeyUp = 5, Repaint = 7, Used = 12 }
    public enum TextAnchor { }
    public enum FontStyle { }
    public enum CursorLockMode { None }

    public enum KeyCode
    {
        None = 0, Tab = 9, Escape = 27,
        Alpha1 = 49, Alpha2 = 50, Alpha3 = 51,
        A = 97, D = 100, E = 101, G = 103,
        S = 115, V = 118, W = 119,
        Keypad1 = 257, Keypad2 = 258, Keypad3 = 259,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276
    }

    public sealed partial class Event
    {
        public EventType type;
        public KeyCode keyCode;
        public Vector2 mousePosition;

        public static Event current { get; set; }

        public void Use() { type = EventType.Used; }
    }

    public partial class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;
    }

    public partial class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState();
        public GUIStyleState active = new GUIStyleState();
        public int fontSize;
        public bool richText;
        public bool wordWrap;
        public TextAnchor alignment;
        public FontStyle fontStyle;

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
    }

    public partial class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
        public static GUIContent none => new GUIContent("");
    }

    public static partial class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style) => Host.Record("Label", position, text);
        public static void Box(Rect position, GUIContent content) => Host.Record("Box", position, content?.text);
        public static void DrawTexture(Rect position, Texture image) => Host.Record("DrawTexture", position, null);

        /// <summary>True when the current event is a mouse press inside the rect; the event is then used.</summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Host.Record("Button", position, content?.text);
            Event e = Event.current;
            // Unity's GUI.Button returns true when the mouse is released over the button; here a
            // MouseDown inside the rect alone counts as a click.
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
        /// <summary>
        /// Unity gives the window size through read-only properties; here these are settable fields
        /// that start at 1920 by 1080.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    public static partial class Cursor
    {
        public static bool visible = true;
        public static CursorLockMode lockState = CursorLockMode.None;
    }
}
