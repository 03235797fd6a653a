/*
 * Burst-compiled parallel job, one index per animation frame, that corrects thigh, calf and foot
 * rotations so each foot's ball sits at a per-frame target height. For each frame it rebuilds the
 * leg chains by forward kinematics from the flat rotation buffer and the root position. It shifts
 * each foot target vertically by the ball's height error and solves two-bone IK. The corrected
 * local rotations are written back into the same buffer in its original basis.
 * BackRetargetingFootCorrectorData holds the inputs for building such a job.
 */
using System;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

[BurstCompile]
public struct BackRetargetingFootCorrectionJob : IJobParallelFor
{
    const float SOFT_REACH_START_RATIO = 1f;
    
    [ReadOnly] public NativeArray<BackRetargetingFootLeg> legs;
    [ReadOnly] public NativeArray<float> charBallHeights;
    [ReadOnly] public NativeArray<float> positions;
    /// <summary>
    /// Writes go to the frame's own slice at frame * rotationsFrameLength, not to the job index, so
    /// the parallel-for restriction is lifted. Frames stay disjoint only if rotationsFrameLength
    /// covers every bone's four floats.
    /// </summary>
    [NativeDisableParallelForRestriction] public NativeArray<float> rotations;
    
    public float3 sourceRootPosition;
    public quaternion sourceRootRotation;
    public int positionsFrameLength;
    public int rotationsFrameLength;

    public void Execute(int frame)
    {
        // Example: frame 2 with rotationsFrameLength 100 reads and writes rotations from float 200
        // on.
        var rotationsOffset = frame * rotationsFrameLength;
        var positionsOffset = frame * positionsFrameLength;
        var rootPosition = new Vector3(positions[positionsOffset + 0], positions[positionsOffset + 1],
            positions[positionsOffset + 2]);
        AnimationUtil.ChangeBasisX(rootPosition, out var rp);
        // The frame's root motion is changed into buffer basis, then placed under the source root
        // transform.
        var currentRootPosition = sourceRootPosition + math.mul(sourceRootRotation, rp);
        var currentRootRotation = math.mul(sourceRootRotation, ReadBone(rotationsOffset, 0));
        // Heights are laid out per frame, then per leg. With 2 legs, frame 3 and leg 1 use index
        // 7.
        var heightsOffset = frame * legs.Length;

        for (var i = 0; i < legs.Length; i++)
        {
            var leg = legs[i];
            // Each world rotation is the parent's world rotation times the bone's local rotation,
            // and offThigh, offCalf, offFoot and offBall are bone offsets in their parent's frame.
            var thighRotation = math.mul(currentRootRotation, ReadBone(rotationsOffset, leg.thighIndex));
            var calfRotation = math.mul(thighRotation, ReadBone(rotationsOffset, leg.calfIndex));
            var footRotation = math.mul(calfRotation, ReadBone(rotationsOffset, leg.footIndex));
            
            var thighPosition = currentRootPosition + math.mul(currentRootRotation, leg.offThigh);
            var calfPosition = thighPosition + math.mul(thighRotation, leg.offCalf);
            var footPosition = calfPosition + math.mul(calfRotation, leg.offFoot);
            var currentBallPosition = footPosition + math.mul(footRotation, leg.offBall);

            var heightIndex = heightsOffset + i;
            var shoeHeight = charBallHeights[heightIndex];
            // Example: obtebexBallBindY 0.05, charBallBindY 0.1, shoeHeight 0.14 and legScale 2
            // give 0.05 + 0.04 / 2 = 0.07.
            var targetBallY = leg.obtebexBallBindY + (shoeHeight - leg.charBallBindY) / leg.legScale;
            var targetFootPosition = footPosition;
            // Only Y moves; the foot keeps its X and Z and shifts by the ball's height error.
            targetFootPosition.y += targetBallY - currentBallPosition.y;

            var kneeAxis = math.mul(thighRotation, leg.kneeAxisThighLocal);  // 현재 포즈에서의 무릎 회전축

            // Two-bone IK: hip → knee → foot
            if (FootIKSolve.SolveTwoBone(thighPosition, calfPosition, footPosition, targetFootPosition, kneeAxis, 1, 1,
                out var calfCorrection, out var thighCorrection))
            {
                var newThighRotation = math.mul(thighCorrection, thighRotation);
                var newCalfRotation = math.mul(calfCorrection, calfRotation);
                // footParentRotation is the calf's new world rotation, thighCorrection composed
                // with the corrected calf.
                var footParentRotation = math.mul(thighCorrection, newCalfRotation);
                WriteBone(rotationsOffset, leg.thighIndex,
                    math.mul(math.inverse(currentRootRotation), newThighRotation));
                // Dividing by the old thighRotation is consistent with the new thigh because
                // thighCorrection cancels: inverse(thighCorrection * thighRotation) *
                // thighCorrection * newCalfRotation.
                WriteBone(rotationsOffset, leg.calfIndex,
                    math.mul(math.inverse(thighRotation), newCalfRotation));
                // The foot's local rotation is recomputed against its new parent, so its world
                // rotation stays as it was before the IK.
                WriteBone(rotationsOffset, leg.footIndex,
                    math.mul(math.inverse(footParentRotation), footRotation));
            }
        }
    }
    
    /// <summary>
    /// Each bone takes four floats (x, y, z, w) at boneIndex * 4 inside the frame's slice,
    /// converted from buffer basis with ChangeBasisX.
    /// </summary>
    quaternion ReadBone(int rotationsOffset, int boneIndex)
    {
        var rotationOffset = rotationsOffset + boneIndex * 4;
        AnimationUtil.ChangeBasisX(new Quaternion(rotations[rotationOffset + 0], rotations[rotationOffset + 1],
            rotations[rotationOffset + 2], rotations[rotationOffset + 3]), out var value);
        return value;
    }

    /// <summary>
    /// Converts with ChangeBasisX before storing, mirroring ReadBone, so the buffer stays in its
    /// original basis.
    /// </summary>
    void WriteBone(int rotationsOffset, int boneIndex, quaternion localRotation)
    {
        AnimationUtil.ChangeBasisX((Quaternion)localRotation, out var value);
        var rotationOffset = rotationsOffset + boneIndex * 4;
        rotations[rotationOffset + 0] = value.x;
        rotations[rotationOffset + 1] = value.y;
        rotations[rotationOffset + 2] = value.z;
        rotations[rotationOffset + 3] = value.w;
    }
}

/// <summary>
/// Inputs for setting up the job; ballHeights starts as an empty array rather than null.
/// </summary>
public class BackRetargetingFootCorrectorData
{
    public float3 sourceRootPosition;
    public quaternion sourceRootRotation;
    public BackRetargetingFootLeg[] legs;
    public Transform[] charBalls;
    public float[] ballHeights = Array.Empty<float>();
}
