using UnityEngine;

/// <summary>
/// Normalizes levels against a peak reference that follows louder peaks quickly and decays slowly,
/// never below a floor (so silence is not amplified).
/// </summary>
public class AdaptivePeakNormalizer
{
    private readonly float decayRate;
    private readonly float attackRate;
    private readonly float floor;
    private float reference;

    /// <param name="decayRate">Per-second rate the reference falls towards quieter levels.</param>
    /// <param name="attackRate">Per-second rate the reference rises towards louder peaks.</param>
    /// <param name="floor">Lowest reference.</param>
    public AdaptivePeakNormalizer(float decayRate, float attackRate, float floor)
    {
        this.decayRate = decayRate;
        this.attackRate = attackRate;
        this.floor = floor;
        reference = floor;
    }

    public void Reset()
    {
        reference = floor;
    }

    public void Update(float frameMax, float dt)
    {
        float rate = frameMax > reference ? attackRate : decayRate;
        reference = Mathf.Lerp(reference, frameMax, 1f - Mathf.Exp(-rate * dt));
        reference = Mathf.Max(reference, floor);
    }

    public float Normalize(float v)
    {
        return Mathf.Clamp01(v / reference);
    }
}
