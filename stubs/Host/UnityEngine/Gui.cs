// Stand-in for UnityEngine's immediate-mode GUI: GUI.Label records each label drawn on a Repaint
// (StandIn.Labels) instead of rendering it; styles, textures, events, the screen and the cursor
// hold what the mod sets and reads.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using StandIn;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextureFormat { RGBA32 = 4 }
    public enum EventType { MouseDown = 0, Repaint = 7, ScrollWheel = 6, Used = 12 }
    public enum CursorLockMode { None, Locked, Confined }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new();

        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (Event.current?.type != EventType.Repaint) return;
            Labels.Drawn.Add(new Labels.Label(position, text, string.IsNullOrEmpty(text) ? color : color * style.normal.textColor));
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new();
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.white;
    }

    public sealed class GUIStyle
    {
        public GUIStyleState normal { get; } = new();
        public RectOffset border { get; set; } = new(0, 0, 0, 0);
        public RectOffset padding { get; set; } = new(0, 0, 0, 0);
        public RectOffset margin { get; set; } = new(0, 0, 0, 0);
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal.background = other.normal.background;
            normal.textColor = other.normal.textColor;
            (border, padding, margin) = (other.border, other.padding, other.margin);
            (fontSize, alignment, fontStyle, wordWrap) = (other.fontSize, other.alignment, other.fontStyle, other.wordWrap);
        }
    }

    public sealed class Texture2D : Object
    {
        private Color32[] _pixels;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => _pixels = new Color32[width * height];
        public void SetPixels32(Il2CppStructArray<Color32> colors) => _pixels = colors.AsSpan().ToArray();
        /// <summary>
        /// Does nothing here; Unity uploads the pixels to the graphics card.
        /// </summary>
        public void Apply() { }
    }

    public sealed class Event
    {
        public static Event current { get; internal set; }

        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }

        public void Use() => type = EventType.Used;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 here whatever the window; Unity reports the window's current size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; }
    }
}
