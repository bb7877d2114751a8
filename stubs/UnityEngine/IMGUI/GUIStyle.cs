// Stand-in for the Unity engine, written for this project: IMGUI styling values (GUIStyle, GUIStyleState, GUIContent, GUISkin, RectOffset, Font, enums).
namespace UnityEngine
{
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum TextClipping { Overflow = 0, Clip = 1 }
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }

    public sealed class Font : Object
    {
    }

    public sealed class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
    }

    /// <summary>
    /// Only text is kept here; Unity's GUIContent also carries an image and a tooltip and has
    /// constructors that take them.
    /// </summary>
    public sealed class GUIContent
    {
        public static GUIContent none { get; } = new GUIContent();
        public string text { get; set; } = "";
    }

    public sealed class GUIStyle
    {
        public static GUIStyle none { get; } = new GUIStyle();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool richText { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; richText = other.richText;
            alignment = other.alignment; clipping = other.clipping;
            padding = Copy(other.padding); margin = Copy(other.margin);
            normal = Copy(other.normal); focused = Copy(other.focused);
        }

        static RectOffset Copy(RectOffset o) => new RectOffset(o.left, o.right, o.top, o.bottom);
        static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };
    }

    /// <summary>
    /// Only the label and text field styles exist here; Unity's GUISkin also has box, button,
    /// toggle, window, scroll view and many other styles.
    /// </summary>
    public sealed class GUISkin
    {
        public Font font { get; set; }
        public GUIStyle label { get; set; } = new GUIStyle { richText = true, clipping = TextClipping.Clip, normal = { textColor = new Color(0.9f, 0.9f, 0.9f, 1f) } };
        public GUIStyle textField { get; set; } = new GUIStyle { clipping = TextClipping.Clip, padding = new RectOffset(3, 3, 3, 3), normal = { textColor = new Color(0.8f, 0.8f, 0.8f, 1f) } };
    }
}
