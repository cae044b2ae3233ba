// Stand-in for Unity's immediate-mode GUI, Event, Screen and Cursor. Nothing is drawn: what OnGUI
// draws is kept in GUI.Labels and GUI.Boxes until the next frame's OnGUI phase begins.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        /// <summary>
        /// What the last frame's OnGUI drew, in order, for a host to read.
        /// </summary>
        public static readonly List<DrawnLabel> Labels = new List<DrawnLabel>();
        public static readonly List<DrawnBox> Boxes = new List<DrawnBox>();

        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();

        public static void DrawTexture(Rect position, Texture image)
        {
            Boxes.Add(new DrawnBox { rect = position, color = color, texture = image });
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            // GUI.color tints text as well as textures.
            Color textColor = style.normal.textColor;
            Color tinted = new Color(textColor.r * color.r, textColor.g * color.g, textColor.b * color.b, textColor.a * color.a);
            Labels.Add(new DrawnLabel { rect = position, text = text, color = tinted });
        }

        /// <summary>
        /// Called by EngineHost before the OnGUI phase: the last drawing goes and the colour is
        /// white again.
        /// </summary>
        internal static void BeginFrame()
        {
            Labels.Clear();
            Boxes.Clear();
            color = Color.white;
        }

        public struct DrawnLabel
        {
            public Rect rect;
            public string text;
            public Color color;
        }

        public struct DrawnBox
        {
            public Rect rect;
            public Color color;
            public Texture texture;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public class GUIStyle
    {
        internal GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontStyle = other.fontStyle;
            fontSize = other.fontSize;
            normal.textColor = other.normal.textColor;
        }

        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public int fontSize { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public class GUIStyleState
    {
        public Color textColor = Color.white;
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        MiddleRight = 5
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1
    }

    public enum EventType
    {
        Repaint = 7
    }

    public class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
    }

    /// <summary>
    /// 1920 x 1080 unless a host sets another size.
    /// </summary>
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
        public static bool visible { get; set; } = true;
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1
    }
}
