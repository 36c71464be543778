// Stand-in for Unity's Screen (UnityEngine): headless; a 1280x720 window.
namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get; private set; } = 1280;
        public static int height { get; private set; } = 720;
        public static bool lockCursor { get; set; }
    }
}
