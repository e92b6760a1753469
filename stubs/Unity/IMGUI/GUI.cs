// Stand-in for the Unity engine, written for this project: GUI, the immediate-mode controls at given
// rects (box, button, label, textures, scroll view) and the GUI state (color, enabled, matrix, depth),
// plus the control logic shared with GUILayout (button, text field, slider).
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// Immediate-mode controls that only record what they would draw through GUISystem; the style,
    /// scale mode, blend and texture coordinate arguments change nothing here. Button, text field
    /// and slider share one event flow: a MouseDown over the rect claims hot or focus state, later
    /// events act only for the control holding it, and Repaint records it.
    /// </summary>
    public static class GUI
    {
        private static int s_Depth;

        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static int depth { get { return s_Depth; } set { s_Depth = value; GUISystem.DepthWasSet(); } }
        public static GUISkin skin { get { return GUISystem.Skin; } }

        internal static void ResetState()
        {
            color = Color.white; contentColor = Color.white; enabled = true; matrix = Matrix4x4.identity; s_Depth = 0;
        }

        public static void Box(Rect position, string text, GUIStyle style) { GUISystem.Record("box", text, position); }

        public static void Label(Rect position, string text, GUIStyle style) { GUISystem.Record("label", text, position); }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { Label(position, content != null ? content.text : "", style); }

        public static bool Button(Rect position, string text, GUIStyle style) { return DoButton(position, GUISystem.NextId(), text, style); }
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            return DoButton(position, GUISystem.NextId(), content != null ? content.text : "", style);
        }

        public static void DrawTexture(Rect position, Texture image) { DrawTexture(position, image, ScaleMode.StretchToFill, true); }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { DrawTexture(position, image, scaleMode, true); }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            if (image != null) GUISystem.Record("texture", image.name, position);
        }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { DrawTextureWithTexCoords(position, image, texCoords, true); }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
            if (image != null) GUISystem.Record("texture", image.name, position);
        }

        /// Opens a scroll view: `position` is where it shows, `viewRect` the content's extent. The mouse
        /// wheel over it scrolls (applied from the next pass of the frame, as Unity does).
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            return GUISystem.BeginScroll(GUISystem.NextId(), position, scrollPosition, viewRect.position, viewRect.size, true);
        }
        public static void EndScrollView() { GUISystem.EndScroll(); }

        // ---------------- control logic ----------------
        /// Pressed inside takes the control; released inside while holding it fires. GUIStyle.none with
        /// no text is an invisible hit area.
        internal static bool DoButton(Rect r, int id, string text, GUIStyle style)
        {
            text = text ?? "";
            var e = Event.current;
            // GUI.enabled is not read here, so the button still takes the press and fires while it
            // is false, unlike Unity, where a disabled control ignores input.
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (GUISystem.Hit(r)) { GUISystem.SetHot(id); e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUISystem.IsHot(id))
                    {
                        GUISystem.ClearHot();
                        e.Use();
                        return GUISystem.Hit(r);
                    }
                    break;
                case EventType.Repaint:
                    bool invisible = ReferenceEquals(style, GUIStyle.none) && text.Length == 0;
                    GUISystem.Record(invisible ? "hitarea" : "button", text, r);
                    break;
            }
            return false;
        }

        /// A click inside focuses it; while focused, typed characters append and Backspace deletes.
        internal static string DoTextField(Rect r, int id, string text)
        {
            text = text ?? "";
            var e = Event.current;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (GUISystem.Hit(r)) { GUISystem.SetFocus(id); e.Use(); }
                    break;
                case EventType.KeyDown:
                    if (!GUI.enabled || !GUISystem.IsFocused(id)) break;
                    // Characters only append at the end and Backspace only removes the last one;
                    // Unity's text field keeps a cursor and selection, which this stub has none
                    // of.
                    if (e.keyCode == KeyCode.Backspace || e.character == '\b')
                    {
                        if (text.Length > 0) text = text.Substring(0, text.Length - 1);
                        e.Use();
                    }
                    else if (e.character != '\0' && !char.IsControl(e.character))
                    {
                        text += e.character;
                        e.Use();
                    }
                    break;
                case EventType.Repaint:
                    if (GUISystem.IsFocused(id) && GUI.enabled) GUISystem.FocusDrawn();
                    GUISystem.Record("textfield", text, r);
                    break;
            }
            return text;
        }

        /// Press and drag set the value from the pointer's x across the rect.
        internal static float DoHorizontalSlider(Rect r, int id, float value, float left, float right)
        {
            var e = Event.current;
            // As with the button, GUI.enabled is not checked, so pressing and dragging still
            // change the value while it is false, unlike Unity.
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (GUISystem.Hit(r)) { GUISystem.SetHot(id); value = SliderValue(r, left, right); e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUISystem.IsHot(id)) { value = SliderValue(r, left, right); e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUISystem.IsHot(id)) { GUISystem.ClearHot(); e.Use(); }
                    break;
                case EventType.Repaint:
                    GUISystem.Record("slider", value.ToString("0.##", CultureInfo.InvariantCulture), r);
                    break;
            }
            return value;
        }

        private static float SliderValue(Rect r, float left, float right)
        {
            float t = r.width > 0f ? Mathf.Clamp01((Event.current.mousePosition.x - r.x) / r.width) : 0f;
            return left + (right - left) * t;
        }
    }
}
