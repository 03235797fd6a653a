/*
 * Builds blittable blend-shape post-processing settings through three factories. Steps fills min,
 * max and stepCount, Curve fills curveOffset and curveLength, and Disabled sets enabled to false.
 * Fields that a factory does not set keep their default of zero.
 */
using Unity.Burst;
using UnityEngine.Animations;

/// <summary>
/// Blittable settings for post-processing blend-shape weights: stepped between min and max,
/// mapped through a curve slice, or disabled.
/// </summary>
public struct PostProcessBlendShapeJobSettings
{
    /// <summary>
    /// Stores the values as given, with no range check, so min greater than max or a stepCount of
    /// zero passes through unchanged.
    /// </summary>
    public static PostProcessBlendShapeJobSettings Steps(float min, float max, int stepCount)
    {
        return new PostProcessBlendShapeJobSettings
        {
            enabled = true,
            mode = PostProcessBlendShapeMode.Steps,
            min = min,
            max = max,
            stepCount = stepCount
        };
    }

    public static PostProcessBlendShapeJobSettings Curve(int curveOffset, int curveLength)
    {
        return new PostProcessBlendShapeJobSettings
        {
            enabled = true,
            mode = PostProcessBlendShapeMode.Curve,
            curveOffset = curveOffset,
            curveLength = curveLength
        };
    }

    public static PostProcessBlendShapeJobSettings Disabled()
    {
        return new PostProcessBlendShapeJobSettings { enabled = false };
    }

    public bool enabled;
    public PostProcessBlendShapeMode mode;
    public float min;
    public float max;
    public int stepCount;
    public int curveOffset;
    public int curveLength;
}
