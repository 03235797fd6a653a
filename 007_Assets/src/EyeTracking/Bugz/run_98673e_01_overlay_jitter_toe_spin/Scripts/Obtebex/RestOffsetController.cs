using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using AnimationMath;

/// <summary>
/// Applies feet bind-pose correction. Compares a live pose with the scene's
/// captured defaults and hands the deltas to the scene's RestOffsetJobData.
/// </summary>
public static class RestOffsetController {

    /// <summary>
    /// A bone turned by no more than this is treated as unchanged, so tiny capture noise produces
    /// no delta.
    /// </summary>
    public const float SAME_ROTATION_DEGREES = 0.1f;
    /// <summary>
    /// In local-position units. It is compared squared: 0.0001² = 1e-8 against sqrMagnitude.
    /// </summary>
    public const float SAME_POSITION = 0.0001f;

    /// <summary>
    /// Computes the bind-pose delta per leg and the pelvis lift, and hands
    /// them to the scene's RestOffsetJobData. No-op before the animation
    /// data is initialized.
    /// </summary>
    public static void Apply(CharacterAnimationData animationData, FeetRestPose pose) {
        RestOffsetJobData jobData = JobData(animationData);
        if (jobData == null) {
            return;
        }
        FeetRestPose defaults = jobData.defaultPose;

        // legs is a NativeArray of structs. The indexer returns a copy, so each result must be
        // written back.
        jobData.legs[RestOffsetJobData.LEFT] = WithDeltas(jobData.legs[RestOffsetJobData.LEFT], defaults.left, pose.left);
        jobData.legs[RestOffsetJobData.RIGHT] = WithDeltas(jobData.legs[RestOffsetJobData.RIGHT], defaults.right, pose.right);
        SetLift(jobData, animationData.bonesMapping, PelvisLift(defaults, pose));
    }

    /// <summary>Clears all deltas and the pelvis lift.</summary>
    public static void Reset(CharacterAnimationData animationData) {
        RestOffsetJobData jobData = JobData(animationData);
        if (jobData == null) {
            return;
        }
        jobData.legs[RestOffsetJobData.LEFT] = WithoutDeltas(jobData.legs[RestOffsetJobData.LEFT]);
        jobData.legs[RestOffsetJobData.RIGHT] = WithoutDeltas(jobData.legs[RestOffsetJobData.RIGHT]);
        SetLift(jobData, animationData.bonesMapping, float3.zero);
    }

    /// <summary>World-space pelvis lift, for driving PropsRoot in lockstep.</summary>
    public static float3 WorldLift(CharacterAnimationData animationData) {
        RestOffsetJobData jobData = JobData(animationData);
        return jobData != null ? jobData.worldLift : float3.zero;
    }

    /// <summary>
    /// Computes the per-leg deltas between the scene's captured defaults and
    /// a live pose. Identity when both bone rotations moved no more than
    /// SAME_ROTATION_DEGREES, or when the leg is absent from either pose; the
    /// leg's index pair is kept either way.
    /// </summary>
    public static RestOffsetLeg WithDeltas(RestOffsetLeg leg, FeetRestPoseLeg defaults, FeetRestPoseLeg pose) {
        // Cleared first so an earlier delta never survives when the leg is absent or unchanged.
        leg = WithoutDeltas(leg);
        if (!leg.present || !defaults.present || !pose.present) {
            return leg;
        }
        bool footSame = RestOffsetMath.AngleDegrees(defaults.footLocalRotation, pose.footLocalRotation) <= SAME_ROTATION_DEGREES;
        bool ballSame = RestOffsetMath.AngleDegrees(defaults.ballLocalRotation, pose.ballLocalRotation) <= SAME_ROTATION_DEGREES;
        // If either bone moved, both deltas are recomputed.
        if (footSame && ballSame) {
            return leg;
        }
        leg.footDelta = RestOffsetMath.ChildRestDelta(quaternion.identity, defaults.footLocalRotation, pose.footLocalRotation);
        // The ball is the foot's child, so its delta is taken relative to the foot delta. The foot
        // delta must be computed first.
        leg.ballDelta = RestOffsetMath.ChildRestDelta(leg.footDelta, defaults.ballLocalRotation, pose.ballLocalRotation);
        return leg;
    }

    /// <summary>Identity deltas for a leg; index fields are left untouched.</summary>
    public static RestOffsetLeg WithoutDeltas(RestOffsetLeg leg) {
        leg.footDelta = quaternion.identity;
        leg.ballDelta = quaternion.identity;
        return leg;
    }

    /// <summary>
    /// The pelvis's local-position lift, zero when either side lacks a pelvis
    /// or the two positions are within SAME_POSITION (squared-magnitude test).
    /// </summary>
    public static float3 PelvisLift(FeetRestPose defaults, FeetRestPose pose) {
        if (!defaults.hasPelvis || !pose.hasPelvis) {
            return float3.zero;
        }
        Vector3 offset = pose.pelvisLocalPosition - defaults.pelvisLocalPosition;
        if (offset.sqrMagnitude <= SAME_POSITION * SAME_POSITION) {
            return float3.zero;
        }
        return offset;
    }

    /// <summary>
    /// Undoes every leg's bind-pose delta and removes the pelvis lift from
    /// each frame of the given positions and rotations.
    /// </summary>
    public static void UndoOnFrames(
        RestOffsetJobData jobData,
        NativeArray<float> positions,
        NativeArray<float> rotations,
        int frameCount,
        int positionsFrameLength,
        int rotationsFrameLength) {

        // One lift for every frame, read once.
        float3 liftValue = jobData.pelvisLocalLift.Value;

        for (int f = 0; f < frameCount; f++) {
            // Root position
            int posIndex = f * positionsFrameLength;
            // Reverses the lift that RestOffsetJob adds to the pelvis local position.
            positions[posIndex] -= liftValue.x;
            positions[posIndex + 1] -= liftValue.y;
            positions[posIndex + 2] -= liftValue.z;

            // Bone rotations
            int rotBase = f * rotationsFrameLength;
            for (int l = 0; l < jobData.legs.Length; l++) {
                RestOffsetLeg leg = jobData.legs[l];
                if (!leg.present) {
                    continue;
                }

                // Foot: root
                int footIdx = rotBase + leg.footIndex * 4;
                quaternion footRot = ReadRotation(rotations, footIdx);
                WriteRotation(rotations, footIdx, RestOffsetMath.UndoRoot(footRot, leg.footDelta));

                // Ball: child
                int ballIdx = rotBase + leg.ballIndex * 4;
                quaternion ballRot = ReadRotation(rotations, ballIdx);
                // The ball undo needs the foot delta as well, matching ApplyChild in the job.
                WriteRotation(rotations, ballIdx, RestOffsetMath.UndoChild(ballRot, leg.footDelta, leg.ballDelta));
            }
        }
    }

    /// <summary>
    /// Stores the local lift for the pelvis and derives the world-space
    /// equivalent from the parent of the first target bone.
    /// </summary>
    private static void SetLift(RestOffsetJobData jobData, BonesMapping bonesMapping, float3 lift) {
        jobData.pelvisLocalLift.Value = lift;
        // targetBones[0] must exist and have a parent. TransformVector applies that parent's
        // rotation and scale, not its position.
        Transform parent = bonesMapping.targetBones[0].parent;
        jobData.worldLift = parent.TransformVector((Vector3) lift);
    }

    /// <summary>The scene's RestOffsetJobData when the animation data is initialized, else null.</summary>
    private static RestOffsetJobData JobData(CharacterAnimationData animationData) {
        // Makes Apply, Reset and WorldLift no-ops until the animation data is initialized.
        if (!animationData.inited) {
            return null;
        }
        return animationData.aiJobData.restOffsetJobData;
    }

    /// <summary>Reads a quaternion from its 4-float rotation group.</summary>
    private static quaternion ReadRotation(NativeArray<float> rotations, int index) {
        return new quaternion(rotations[index], rotations[index + 1], rotations[index + 2], rotations[index + 3]);
    }

    /// <summary>Writes a quaternion into its 4-float rotation group.</summary>
    private static void WriteRotation(NativeArray<float> rotations, int index, quaternion rotation) {
        rotations[index] = rotation.value.x;
        rotations[index + 1] = rotation.value.y;
        rotations[index + 2] = rotation.value.z;
        rotations[index + 3] = rotation.value.w;
    }
}
