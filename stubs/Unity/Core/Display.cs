// Stand-in for the Unity engine, written for this project: Screen, Cursor and QualitySettings as
// plain holders of what the code sets. The screen is 1920x1080.
namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }
    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

        public static void SetResolution(int w, int h, FullScreenMode mode)
        {
            width = w; height = h; fullScreenMode = mode;
        }
        internal static void Reset() { width = 1920; height = 1080; fullScreenMode = FullScreenMode.FullScreenWindow; }
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
        internal static void Reset() { lockState = CursorLockMode.None; visible = true; }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        internal static void Reset() { vSyncCount = 1; }
    }
}
