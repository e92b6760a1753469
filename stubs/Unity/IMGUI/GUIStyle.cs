// Stand-in for the Unity engine, written for this project: the IMGUI look types - GUIStyle with its
// GUIStyleState objects, GUISkin (GUI.skin), GUIContent and the text and scaling enums.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Look types for IMGUI that hold fields only. TextAnchor leaves out UpperRight but keeps the
    /// numbers of the later values, and FontStyle has only Normal and Bold. Text is sized with a
    /// fixed character width and line height from the font size, where Unity measures with the
    /// font's glyphs.
    /// </summary>
    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft = 3, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
    public enum FontStyle { Normal, Bold }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text;
        public GUIContent(string text) { this.text = text ?? ""; }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;

        internal GUIStyleState Copy() { return new GUIStyleState { background = background, textColor = textColor }; }
    }

    public class GUIStyle
    {
        public const int DefaultFontSize = 13;
        public static readonly GUIStyle none = new GUIStyle();

        public GUIStyleState normal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState();
        public GUIStyleState active = new GUIStyleState();
        public GUIStyleState focused = new GUIStyleState();
        public TextAnchor alignment = TextAnchor.UpperLeft;
        public RectOffset border = new RectOffset();
        public RectOffset padding = new RectOffset();
        public TextClipping clipping = TextClipping.Overflow;
        public int fontSize;
        public FontStyle fontStyle;
        public bool richText;
        public bool wordWrap;

        /// <summary>
        /// The parameterless constructor is internal here, whereas Unity's GUIStyle has a public
        /// one.
        /// </summary>
        internal GUIStyle() { }

        /// A copy with its own state objects and offsets: changing the copy leaves the source as it was.
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            alignment = other.alignment; clipping = other.clipping;
            border = CopyOffset(other.border); padding = CopyOffset(other.padding);
            fontSize = other.fontSize; fontStyle = other.fontStyle; richText = other.richText; wordWrap = other.wordWrap;
        }

        private static RectOffset CopyOffset(RectOffset o)
        {
            return o == null ? new RectOffset() : new RectOffset(o.left, o.right, o.top, o.bottom);
        }

        // ---- plain text metrics shared with GUILayout ----
        internal float EffectiveFontSize { get { return fontSize > 0 ? fontSize : DefaultFontSize; } }
        internal float LineHeight { get { return EffectiveFontSize * 1.6f; } }
        internal float CharWidth { get { return EffectiveFontSize * 0.55f; } }
        internal int PadH { get { return padding != null ? padding.horizontal : 0; } }
        internal int PadV { get { return padding != null ? padding.vertical : 0; } }

        internal Vector2 CalcSize(string text)
        {
            string[] lines = GUISystem.StripRichText(text ?? "").Split('\n');
            int longest = 0;
            foreach (var l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * CharWidth + PadH, lines.Length * LineHeight + PadV);
        }

        /// Height of the content at this width: lines (wrapped when wordWrap is on) times the line height.
        public float CalcHeight(GUIContent content, float width)
        {
            string[] lines = GUISystem.StripRichText(content != null ? content.text : "").Split('\n');
            float inner = Mathf.Max(1f, width - PadH);
            int count = 0;
            foreach (var l in lines)
                count += wordWrap ? Math.Max(1, Mathf.CeilToInt(l.Length * CharWidth / inner)) : 1;
            return count * LineHeight + PadV;
        }
    }

    public class GUISkin
    {
        public GUIStyle box, button, label, textField;

        internal GUISkin()
        {
            box = Make(TextAnchor.UpperCenter, new RectOffset(4, 4, 4, 4), Color.white);
            button = Make(TextAnchor.MiddleCenter, new RectOffset(6, 6, 3, 3), Color.white);
            label = Make(TextAnchor.UpperLeft, new RectOffset(2, 2, 1, 2), Color.white);
            textField = Make(TextAnchor.UpperLeft, new RectOffset(3, 3, 1, 2), Color.white);
            textField.clipping = TextClipping.Clip;
        }

        private static GUIStyle Make(TextAnchor anchor, RectOffset padding, Color text)
        {
            var s = new GUIStyle { alignment = anchor, padding = padding, richText = true };
            s.normal.textColor = s.hover.textColor = s.active.textColor = s.focused.textColor = text;
            return s;
        }
    }
}
