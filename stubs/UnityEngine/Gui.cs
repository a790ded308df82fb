// Stand-in for UnityEngine (not the real engine): IMGUI (GUI, GUIStyle, Event) recording what is drawn, Screen and Cursor.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }
    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout, Used = 12 }
    public enum CursorLockMode { None, Locked, Confined }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; alignment = other.alignment; fontStyle = other.fontStyle; wordWrap = other.wordWrap;
            richText = other.richText; clipping = other.clipping;
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active);
        }
        static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { textColor = s.textColor, background = s.background };

        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
    }

    public class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle { normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f) } };
    }

    public static class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;

        // Host side: what OnGUI drew this frame, in call order; a pending click in screen coordinates (GUI space,
        // y down from the top), taken by the first GUI.Button whose rect contains it. Time.Advance clears both.
        public struct Drawn
        {
            public string Kind, Text;
            public Rect Rect;
            public Color Color;
            public override string ToString() => Kind + " " + Rect + " " + Text;
        }
        public static readonly List<Drawn> Record = new List<Drawn>();
        public static Vector2? PendingClick;

        internal static void NewFrame()
        {
            lock (Record) Record.Clear();
            PendingClick = null;
            Event.current.type = EventType.Repaint;
            Event.current.delta = Vector2.zero;
        }

        static void Add(string kind, string text, Rect rect, Color col)
        {
            lock (Record) Record.Add(new Drawn { Kind = kind, Text = text, Rect = rect, Color = col });
        }

        // Colour recorded: GUI.color for textures, contentColor x style colour for text.
        public static void DrawTexture(Rect position, Texture image) => Add("Texture", image != null ? image.name : "", position, color);
        public static void Label(Rect position, string text, GUIStyle style) =>
            Add("Label", text, position, contentColor * (style != null ? style.normal.textColor : Color.white));
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Add("Button", text, position, contentColor);
            if (PendingClick is Vector2 p && position.Contains(p))
            {
                PendingClick = null;
                return true;
            }
            return false;
        }
    }

    public class Event
    {
        // Host side: Event.current is one shared event; the host sets mousePosition, and type = ScrollWheel with delta.
        public static Event current { get; set; } = new Event();
        public Vector2 mousePosition { get; set; }
        public EventType type { get; set; } = EventType.Repaint;
        public Vector2 delta { get; set; }
        public void Use() => type = EventType.Used;
    }

    public static class Screen
    {
        // Host side: settable.
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }
}
