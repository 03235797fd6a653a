using UnityEngine;

/// <summary>
/// Computes a vsync count that is a divisor of the display refresh for a target frame rate
/// (e.g. 30 fps on 120 Hz → vsync 4), clamped to the range 1..4.
/// </summary>
public static class DisplaySync
{
    public const int DesktopTargetFrameRate = 30;
    private const int MinVSyncCount = 1;
    private const int MaxVSyncCount = 4;

    public static int VSyncCountForFrameRate(int frameRate, double refreshHz)
    {
        // Non-positive frame rates and refresh rates under 1 Hz fall back to a vsync of 1,
        // avoiding a division by zero.
        if (frameRate <= 0) return MinVSyncCount;
        if (refreshHz < 1.0) return MinVSyncCount;
        // 30 fps on 60 Hz gives 2. On 144 Hz, 4.8 rounds to 5 and is clamped to 4.
        return Mathf.Clamp(Mathf.RoundToInt((float)(refreshHz / frameRate)), MinVSyncCount, MaxVSyncCount);
    }
}
