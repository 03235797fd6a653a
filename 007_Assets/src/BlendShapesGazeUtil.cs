/*
 * Converts between one eye's four gaze blend-shape weights and a world-space gaze point. Offsets
 * live in the eye parent's local space and are read relative to the baked average, so
 * BakeAvgGazeOffset must run before the other two methods. GetGazePosBlendShapes adds weighted
 * deviations from the average, pushes the result out to GAZE_DISTANCE, and maps it to world and
 * pivot-corrected gaze space. GetBlendShapesByGazePos undoes those space conversions and then
 * measures, by angle, how far the point has moved from the average toward each offset.
 */
using Unity.Mathematics;
using UnityEngine;

public static class BlendShapesGazeUtil
{
    public static float GAZE_DISTANCE = 1f; 
    /// <summary>
    /// Weights are on a 0..100 scale because each is multiplied by 0.01, and Vector3.Lerp clamps t
    /// to 0..1. A weight of 50 adds half of that offset's deviation from the average, and a weight
    /// of 150 adds the same as 100.
    /// </summary>
    public static Vector3 GetGazePosBlendShapes(Eye eye, BlendShapesGazeOffsets gazeOffsets, float inWeight,
        float outWeight, float upWeight, float downWeight)
    {
        Vector3 newGazeOffset = Vector3.zero;
        Vector3 offsetsAvg = gazeOffsets.average;
        newGazeOffset += Vector3.Lerp(Vector3.zero, gazeOffsets.inOffset - offsetsAvg, inWeight * 0.01f);
        newGazeOffset += Vector3.Lerp(Vector3.zero, gazeOffsets.outOffset - offsetsAvg, outWeight * 0.01f);
        newGazeOffset += Vector3.Lerp(Vector3.zero, gazeOffsets.upOffset - offsetsAvg, upWeight * 0.01f);
        newGazeOffset += Vector3.Lerp(Vector3.zero, gazeOffsets.downOffset - offsetsAvg, downWeight * 0.01f);
        Vector3 interpolatedGazeOffset = offsetsAvg + newGazeOffset;
        
        Vector3 pivotWorldSpace = eye.eye.localPosition;
        // Keeps the direction from the eye's local position but fixes the length. With
        // GAZE_DISTANCE 1, a point 2 units away ends up 1 unit away along the same line. A point
        // lying exactly on the eye gives a zero vector and stays on the eye.
        interpolatedGazeOffset = pivotWorldSpace + (interpolatedGazeOffset - pivotWorldSpace).normalized * GAZE_DISTANCE;
        interpolatedGazeOffset = eye.eye.parent.TransformPoint(interpolatedGazeOffset);
        interpolatedGazeOffset = eye.ConvertPointOnForwardDirToGazePos(interpolatedGazeOffset);
        return interpolatedGazeOffset;
    }
    public static void GetBlendShapesByGazePos(Eye eye, BlendShapesGazeOffsets gazeOffsets, Vector3 gazePos,
        out float downWeight, out float inWeight, out float outWeight, out float upWeight)
    {
        // Reverses the last two steps of GetGazePosBlendShapes, so the angles below are measured
        // in the same parent-local space as the stored offsets.
        gazePos = eye.ConvertGazePosToPointOnForwardDir(gazePos);
        gazePos = eye.eye.parent.InverseTransformPoint(gazePos);
        Vector3 avg = gazeOffsets.average;
        downWeight = GetWeight(gazePos, avg, gazeOffsets.downOffset);
        inWeight = GetWeight(gazePos, avg, gazeOffsets.inOffset);
        outWeight = GetWeight(gazePos, avg, gazeOffsets.outOffset);
        upWeight = GetWeight(gazePos, avg, gazeOffsets.upOffset);
    }
    /// <summary>
    /// Takes the plain mean of the four offsets and moves it to GAZE_DISTANCE from the eye's local
    /// position. This gives the average the same radius as the points that GetGazePosBlendShapes
    /// produces.
    /// </summary>
    public static void BakeAvgGazeOffset(Eye eye, BlendShapesGazeOffsets gazeOffsets)
    {
        Vector3 avg = (gazeOffsets.inOffset + gazeOffsets.outOffset + gazeOffsets.upOffset + gazeOffsets.downOffset) * 0.25f;
        Vector3 pivotWorldSpace = eye.eye.localPosition;
        avg = pivotWorldSpace + (avg - pivotWorldSpace).normalized * GAZE_DISTANCE;
        gazeOffsets.average = avg;
    }
    /// <summary>
    /// Projects the gaze point onto the plane spanned by avg and offset, then divides its signed
    /// angle from avg by offset's angle from avg. The result is clamped to 0..1. Example: offset
    /// 20° from avg and gaze 10° toward it gives 0.5, and a gaze on the far side of avg gives a
    /// negative ratio, which becomes 0.
    /// </summary>
    private static float GetWeight(Vector3 gazePos, Vector3 avg, Vector3 offset)
    {
        Vector3 cross = Vector3.Cross(avg, offset);
        Vector3 projectedGazePos = Vector3.ProjectOnPlane(gazePos, cross);
        float signedAngle1 = Vector3.SignedAngle(avg, offset, cross);
        return math.clamp(Vector3.SignedAngle(avg, projectedGazePos, cross) / signedAngle1, 0, 1);
    }
}
