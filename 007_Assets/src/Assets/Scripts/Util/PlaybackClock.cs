using UnityEngine;

/// <summary>
/// Unbounded-on-speedup playback clock for framerate-independent playback. Advances
/// Time.unscaledDeltaTime * Time.timeScale per frame - NOT Time.deltaTime, which Unity
/// clamps to maximumDeltaTime and therefore cannot represent a pause or stall. Additionally
/// clamps the step to MAX_STEP_SEC (1 second) so a frame stall or breakpoint does not leave
/// animation playback desynchronized from audio by a catch-up large enough to be visible.
/// </summary>
public static class PlaybackClock
{
    public const float MAX_STEP_SEC = 1f;

    /// <summary>
    /// -1 means never ticked. The first tick then uses Unity's unscaledDeltaTime instead of the
    /// real-time difference.
    /// </summary>
    private static int lastTickedFrame = -1;
    private static double lastTickRealtime = -1;
    private static float currentTime;

    /// <summary>Pure per-frame integration step, split out for testability: clamps the
    /// unscaled delta to [0, MAX_STEP_SEC] then scales by timeScale. No clock state.</summary>
    public static float Step(float unscaledDeltaSec, float timeScale) =>
        Mathf.Min(Mathf.Max(0f, unscaledDeltaSec), MAX_STEP_SEC) * timeScale;

    public static float Time
    {
        get
        {
            int frame = UnityEngine.Time.frameCount;
            // The clock advances at most once per frame, so every read within one frame returns
            // the same time.
            if (frame != lastTickedFrame)
            {
                lastTickedFrame = frame;
                double realtime = UnityEngine.Time.realtimeSinceStartupAsDouble;
                // This is the real time since the last tick, not since the last frame. If Time
                // goes unread for 3 s, the next read steps by only 1 s at timeScale 1.
                float unscaledDelta = lastTickRealtime >= 0 ? (float)(realtime - lastTickRealtime) : UnityEngine.Time.unscaledDeltaTime;
                lastTickRealtime = realtime;

                currentTime += Step(unscaledDelta, UnityEngine.Time.timeScale);
            }
            return currentTime;
        }
    }
}
