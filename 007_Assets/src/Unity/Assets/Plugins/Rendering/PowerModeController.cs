using UnityEngine;

namespace Plugins.Rendering
{
    // Not thread-safe. Use in main thread only.
    public static class PowerModeController
    {
        private static bool lowPower;
        private static int baseFrameRate;

        public static void SetLowPowerMode(bool enabled, int frameRate)
        {
            if (enabled && !lowPower)
            {
                baseFrameRate = Application.targetFrameRate;
            }

            if (!enabled && !lowPower)
            {
                return;
            }

            lowPower = enabled;
            Application.targetFrameRate = enabled ? frameRate : baseFrameRate;
            Debug.Log($"Unity: PowerModeController lowPower={enabled} fps={Application.targetFrameRate}");
        }
    }
}
