// Stand-in for Unity's Time (UnityEngine): a fixed step per host frame, so runs repeat.
namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get { return 1f / 30f; } }

        internal static float fixedDeltaTime { get { return 0.02f; } }

        public static float time { get { return frameCount * deltaTime; } }

        /// <summary>Stepped with the frames like time, not the wall clock, so runs repeat.</summary>
        public static float realtimeSinceStartup { get { return time; } }

        public static int frameCount { get; private set; }

        internal static void Advance() { frameCount++; }

        internal static void Reset() { frameCount = 0; }
    }
}
