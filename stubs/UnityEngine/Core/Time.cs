// Stand-in for Unity's UnityEngine.Time (engine not available here).
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float smoothDeltaTime { get; private set; }
        /// <summary>
        /// Equal to time and never reset on scene load, unlike Unity.
        /// </summary>
        public static float timeSinceLevelLoad => time;
        public static float realtimeSinceStartup => Engine.RealTime;
        public static double realtimeSinceStartupAsDouble => Engine.RealTime;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime => time;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            smoothDeltaTime = smoothDeltaTime == 0f ? deltaTime : smoothDeltaTime * 0.8f + deltaTime * 0.2f;
            time += deltaTime;
            unscaledTime += dt;
        }

        internal static void Reset()
        {
            time = unscaledTime = deltaTime = unscaledDeltaTime = smoothDeltaTime = 0f;
            frameCount = 0; timeScale = 1f;
        }
    }
}
