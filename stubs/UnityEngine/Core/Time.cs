// Stand-in for UnityEngine: Time, advanced once per frame by the frame driver (StandIn.Player).
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        internal static float timeValue;
        internal static float deltaValue;
        internal static float unscaledTimeValue;
        internal static float unscaledDeltaValue;
        internal static float fixedTimeValue;
        internal static float levelLoadTime;
        internal static int frames;
        internal static bool inFixedStep;

        public static float time => inFixedStep ? fixedTimeValue : timeValue;

        public static float deltaTime => inFixedStep ? fixedDeltaTime : deltaValue;

        public static float unscaledTime => unscaledTimeValue;

        public static float unscaledDeltaTime => unscaledDeltaValue;

        public static float timeSinceLevelLoad => timeValue - levelLoadTime;

        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;

        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;

        public static int frameCount => frames;

        public static float timeScale { get; set; } = 1f;

        public static float fixedDeltaTime { get; set; } = 0.02f;

        internal static void Advance(float unscaledDelta)
        {
            frames++;
            unscaledDeltaValue = unscaledDelta;
            unscaledTimeValue += unscaledDelta;
            deltaValue = unscaledDelta * timeScale;
            timeValue += deltaValue;
        }

        internal static void Reset()
        {
            timeValue = deltaValue = unscaledTimeValue = unscaledDeltaValue = fixedTimeValue = levelLoadTime = 0f;
            frames = 0;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
        }
    }
}
