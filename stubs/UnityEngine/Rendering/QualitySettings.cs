// Stand-in for UnityEngine: quality settings and frame timings kept in memory; no GPU timings are measured.
namespace UnityEngine
{
    public static class QualitySettings
    {
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
    }

    public struct FrameTiming
    {
        public double cpuFrameTime;
        public double cpuMainThreadFrameTime;
        public double gpuFrameTime;
    }

    public static class FrameTimingManager
    {
        private static float lastCapture = -1f;
        private static FrameTiming latest;

        public static void CaptureFrameTimings()
        {
            float now = Time.realtimeSinceStartup;
            if (lastCapture >= 0f)
            {
                latest.cpuFrameTime = (now - lastCapture) * 1000.0;
                latest.cpuMainThreadFrameTime = latest.cpuFrameTime;
            }
            lastCapture = now;
        }

        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings)
        {
            if (numFrames == 0 || timings == null || timings.Length == 0 || latest.cpuFrameTime <= 0.0)
            {
                return 0;
            }
            timings[0] = latest;
            return 1;
        }
    }
}
