// Stand-in for the Unity engine, written for this project: Input - keys, mouse buttons, axes and
// buttons as the driver sets them for a frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        private static Vector2 s_MouseDelta;
        private static Vector2 s_ScreenPoint;

        public static bool anyKeyDown { get { return s_Down.Count > 0; } }

        public static bool GetKey(KeyCode key) { return s_Held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return s_Down.Contains(key); }
        public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }

        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                // Holding both D and RightArrow gives 2 here, and A with LeftArrow gives -2;
                // Unity's raw axis value stays within -1 to 1.
                case "Horizontal": return Pair(KeyCode.D, KeyCode.A) + Pair(KeyCode.RightArrow, KeyCode.LeftArrow);
                case "Vertical": return Pair(KeyCode.W, KeyCode.S) + Pair(KeyCode.UpArrow, KeyCode.DownArrow);
                case "Mouse X": return s_MouseDelta.x * 0.1f;
                case "Mouse Y": return s_MouseDelta.y * 0.1f;
            }
            throw new System.ArgumentException("Input Axis " + axisName + " is not setup.");
        }
        private static float Pair(KeyCode plus, KeyCode minus) { return (GetKey(plus) ? 1f : 0f) - (GetKey(minus) ? 1f : 0f); }

        private static KeyCode ButtonKey(string buttonName)
        {
            switch (buttonName)
            {
                case "Fire1": return KeyCode.Mouse0;
                case "Fire2": return KeyCode.Mouse1;
                case "Fire3": return KeyCode.Mouse2;
                case "Jump": return KeyCode.Space;
                case "Submit": return KeyCode.Return;
                case "Cancel": return KeyCode.Escape;
            }
            throw new System.ArgumentException("Input Button " + buttonName + " is not setup.");
        }
        public static bool GetButton(string buttonName) { return GetKey(ButtonKey(buttonName)); }
        public static bool GetButtonDown(string buttonName) { return GetKeyDown(ButtonKey(buttonName)); }

        // ---- driver side ----
        public static void Press(KeyCode key) { if (s_Held.Add(key)) s_Down.Add(key); }
        public static void Release(KeyCode key) { s_Held.Remove(key); }
        /// Moves the pointer to a screen point (origin top left, as the driver's commands give it).
        public static void SetPointer(Vector2 screenTopLeft) { s_ScreenPoint = screenTopLeft; }
        public static Vector2 Pointer { get { return s_ScreenPoint; } }
        /// Mouse movement for the coming frame, in pixels (x right, y up).
        public static void SetMouseDelta(Vector2 delta) { s_MouseDelta = delta; }

        internal static void EndFrame() { s_Down.Clear(); s_MouseDelta = Vector2.zero; }
        internal static void Reset() { s_Held.Clear(); EndFrame(); s_ScreenPoint = Vector2.zero; }
    }
}
