using UnityEngine;

/// <summary>
/// Formulas that tie how the live path is scheduled to the animation frame rate
/// (CharacterAnimationData.FPS).
/// </summary>
public static class FrameRatePacing
{
    /// <summary>A tick at the nominal 33.33 ms rate (30 fps).</summary>
    public const float NOMINAL_TICK_SEC = 1f / 30f;
    /// <summary>Longest tick delta taken into account: 90 frames' worth.</summary>
    public static readonly float MAX_TICK_SEC = 90f / CharacterAnimationData.FPS;
    /// <summary>Floor for the look-ahead target.</summary>
    public const int MIN_TARGET_LOOKAHEAD_FRAMES = 30;
    /// <summary>
    /// Ceiling on the look-ahead target, matching the 90 frames behind MAX_TICK_SEC.
    /// </summary>
    public const int MAX_TARGET_LOOKAHEAD_FRAMES = 90;
    /// <summary>
    /// Frames of phase jitter a tick tolerates before it counts as stretched.
    /// </summary>
    const float TICK_JITTER_FRAMES = 0.25f;

    /// <summary>
    /// Negative deltas count as 0, and stalls longer than MAX_TICK_SEC are capped.
    /// </summary>
    public static float ClampTickDelta(float tickDeltaSec) => Mathf.Clamp(tickDeltaSec, 0f, MAX_TICK_SEC);

    /// <summary>
    /// Frames a tick holds past the nominal tick, less the jitter tolerance. Ticks at or
    /// below the nominal length give 0.
    /// </summary>
    public static int ExtraThresholdFrames(float tickDeltaSec)
    {
        float excessSec = ClampTickDelta(tickDeltaSec) - NOMINAL_TICK_SEC;
        if (excessSec <= 0f) return 0;
        // If FPS were 30, a 0.1 s tick gives 0.0667 s excess, which is 2 frames; 2 - 0.25 rounds
        // up to 2.
        return Mathf.Max(0, Mathf.CeilToInt(excessSec * CharacterAnimationData.FPS - TICK_JITTER_FRAMES));
    }

    /// <summary>Orders a single tick may hand over: one, plus one per batch of extra frames.</summary>
    public static int MaxOrdersPerTick(float tickDeltaSec, int batchFrames)
    {
        int extraFrames = ExtraThresholdFrames(tickDeltaSec);
        if (extraFrames <= 0 || batchFrames <= 0) return 1;
        // Example: 5 extra frames with batchFrames 2 give 1 + 3 = 4 orders.
        return 1 + Mathf.CeilToInt((float)extraFrames / batchFrames);
    }

    /// <summary>
    /// Look-ahead target: the clamped tick plus a 12-frame margin, in frames, clamped to
    /// [MIN_TARGET_LOOKAHEAD_FRAMES, MAX_TARGET_LOOKAHEAD_FRAMES].
    /// </summary>
    public static int TargetLookaheadFrames(float tickDeltaSec)
    {
        float extraMarginSec = 12f / CharacterAnimationData.FPS;
        int frames = Mathf.CeilToInt((ClampTickDelta(tickDeltaSec) + extraMarginSec) * CharacterAnimationData.FPS);
        return Mathf.Clamp(frames, MIN_TARGET_LOOKAHEAD_FRAMES, MAX_TARGET_LOOKAHEAD_FRAMES);
    }
}
