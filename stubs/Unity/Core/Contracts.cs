// Stand-in for the Unity engine, written for this project: the records the driver reads - what a
// frame drew (the screen) and the input events queued for the IMGUI passes.
namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, Used = 12, Ignore = 11
    }

    /// One element drawn in a Repaint pass: kind ("button", "label", "box", "texture", "textfield",
    /// "slider", "toggle"), its text, its rect in screen pixels and whether GUI.enabled was off.
    public sealed class DrawnElement
    {
        public string kind;
        public string text;
        public Rect rect;
        public bool disabled;
        public override string ToString()
        {
            return string.Format("{0} \"{1}\" @{2:0},{3:0} {4:0}x{5:0}{6}", kind, text, rect.x, rect.y, rect.width, rect.height, disabled ? " disabled" : "");
        }
    }

    /// A queued input event for the IMGUI passes, in screen pixels (origin top left).
    public struct GuiInput
    {
        public EventType type;
        public Vector2 position;
        public Vector2 delta;
        public int button;
        public KeyCode keyCode;
        public char character;
    }
}
