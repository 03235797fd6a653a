using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Animations;
using AnimationMath;

/// <summary>
/// Two-bone foot solve and contact grounding on an animation stream. All functions are static.
/// </summary>
public static class FootIKSolve
{
    /// <summary>
    /// Floor under which a bone or hip-to-target length counts as zero; it also floors the
    /// soft-reach band so the easing never divides by zero.
    /// </summary>
    const float MinBoneLength = 0.0001f;
    const float AxisEpsilonSq = 1e-08f;
    /// <summary>
    /// Small probe rotation used only to read which way a bend around the knee axis moves the foot.
    /// </summary>
    const float OutwardProbeAngleRad = 0.02f;
    const float PenetrationEpsilon = 1e-05f;

    /// <summary>Apply a two-bone IK solve onto a stream.</summary>
    public static void TwoBone(AnimationStream stream, TransformStreamHandle thigh, TransformStreamHandle calf, TransformStreamHandle foot,
        float3 target, float3 kneeAxisThighLocal, float softReachStartRatio, float weight)
    {
        // The stream handle gives the world rotation, so both deltas below are pre-multiplied in
        // world space.
        quaternion thighLocal = thigh.GetRotation(stream);
        float3 kneeAxisWorld = math.mul(thighLocal, kneeAxisThighLocal);
        if (!SolveTwoBone(thigh.GetPosition(stream), calf.GetPosition(stream), foot.GetPosition(stream),
                target, kneeAxisWorld, softReachStartRatio, weight,
                out quaternion calfDelta, out quaternion thighDelta))
            return;
        // The calf is written first so its GetRotation and calfDelta share the pre-solve frame;
        // rotating the thigh afterwards carries the bent calf along.
        calf.SetRotation(stream, math.mul(calfDelta, calf.GetRotation(stream)));
        thigh.SetRotation(stream, math.mul(thighDelta, thighLocal));
    }

    /// <summary>
    /// Solve the two-bone IK in world space. Returns the calf's delta (rotation of the knee
    /// joint around the knee axis) and the thigh's delta (rotation aligning the hip->ankle
    /// vector after the knee bend with the hip->target direction). Both are pre-multiplied
    /// against the current rotations.
    /// </summary>
    /// <param name="softReachStartRatio">Fraction of the full leg length at which the reach starts easing; the eased hip-target distance approaches full extension but never passes it.</param>
    /// <returns>False when no valid IK solution exists (degenerate bones, target at the hip, or a zero knee axis), in which case both deltas are identity.</returns>
    public static bool SolveTwoBone(float3 hipPosition, float3 kneePosition, float3 anklePosition,
        float3 target, float3 kneeAxisWorld, float softReachStartRatio, float weight,
        out quaternion calfDelta, out quaternion thighDelta)
    {
        calfDelta = quaternion.identity;
        thighDelta = quaternion.identity;

        // Weight 0 keeps the current ankle as the target and weight 1 uses the full target;
        // math.lerp does not clamp the weight.
        float3 targetPosition = math.lerp(anklePosition, target, weight);
        float lengthHipKnee = math.length(kneePosition - hipPosition);
        float lengthKneeAnkle = math.length(anklePosition - kneePosition);
        if (lengthHipKnee < MinBoneLength || lengthKneeAnkle < MinBoneLength)
            return false; // degenerate rig

        float3 hipToTarget = targetPosition - hipPosition;
        float hipTargetDist = math.length(hipToTarget);
        if (hipTargetDist < MinBoneLength)
            return false; // target collapsed onto the hip; keep the authored pose

        float reach = lengthHipKnee + lengthKneeAnkle;
        float rampStart = reach * softReachStartRatio;
        float lengthHipAnkle;
        float calfAngle;
        float lengthHipAnkleResult;
        float3 kneeAxis;
        if (hipTargetDist > rampStart)
        {
            // Beyond the ramp start: ease the effective distance toward full extension
            // so the leg approaches fully straight but never reaches it.
            float excess = math.max(reach - rampStart, MinBoneLength);
            // Past 2 * excess the eased distance stays pinned at full reach.
            float pastStart = math.min(hipTargetDist - rampStart, 2f * excess);
            // The slope is 1 at rampStart and 0 at rampStart + 2 * excess. Example: reach 1.0 and
            // ratio 0.9 give excess 0.1; a distance of 1.0 eases to 0.975, and 1.1 or more gives
            // exactly 1.0.
            float eased = rampStart + pastStart - pastStart * pastStart / (4f * excess);
            // Keeps hipToTarget's length equal to the eased distance, so dividing by
            // lengthHipAnkleResult later yields a unit direction.
            hipToTarget *= eased / hipTargetDist;
            hipTargetDist = eased;
        }

        lengthHipAnkleResult = hipTargetDist;
        // Despite its name, lengthHipAnkle holds a TriangleAngle result for the current hip-ankle
        // distance; the knee turns by the difference from the result for the eased distance.
        lengthHipAnkle = FootIKMath.TriangleAngle(math.length(anklePosition - hipPosition), lengthHipKnee, lengthKneeAnkle);
        calfAngle = FootIKMath.TriangleAngle(lengthHipAnkleResult, lengthHipKnee, lengthKneeAnkle);

        // Knee bend axis pre-chosen by the caller; a zero axis has no valid solve.
        if (math.lengthsq(kneeAxisWorld) < AxisEpsilonSq)
            return false;
        kneeAxis = math.normalize(kneeAxisWorld);
        calfDelta = quaternion.AxisAngle(kneeAxis, lengthHipAnkle - calfAngle);

        // Recompute hip->ankle after the calf bend, then turn the thigh so that direction
        // lines up with the hip->target direction. Skip when the bent vector is degenerate.
        float3 bentHipToAnkle = kneePosition + math.mul(calfDelta, anklePosition - kneePosition) - hipPosition;
        // A degenerate bent vector keeps the calf bend and leaves the thigh at identity, still
        // reported as a solve.
        if (math.lengthsq(bentHipToAnkle) < AxisEpsilonSq)
            return true;
        thighDelta = FromToRotation.Get(math.normalize(bentHipToAnkle),
            hipToTarget / lengthHipAnkleResult);
        return true;
    }

    /// <summary>
    /// The knee bend axis: cross(calf - thigh, foot - calf), falling back to
    /// cross(foot - thigh, forward) for a straight chain. The sign is chosen so that a small
    /// bend around the axis moves the foot away from the forward direction.
    /// </summary>
    public static float3 KneeAxisWorld(float3 thighPosition, float3 calfPosition, float3 footPosition, float3 forward)
    {
        float3 axis = math.cross(calfPosition - thighPosition, footPosition - calfPosition);
        if (math.lengthsq(axis) < AxisEpsilonSq)
            axis = math.cross(footPosition - thighPosition, forward);
        // If both crosses are degenerate (the chain is straight and parallel to forward), the x
        // axis is used.
        axis = math.normalizesafe(axis, new float3(1, 0, 0));
        var footVector = footPosition - calfPosition;
        // Flips the axis when the probe bend pushes the foot toward forward.
        if (math.dot(math.mul(quaternion.AxisAngle(axis, OutwardProbeAngleRad), footVector) - footVector, forward) > 0)
            axis = -axis;
        return axis;
    }

    /// <summary>
    /// Lift a bone around its own pivot so its world-space point lands at floorY, keeping
    /// the pivot fixed. The rotation is clamped to a max angle and eased by penetration depth.
    /// </summary>
    public static void GroundContact(AnimationStream stream, TransformStreamHandle bone, float3 localPoint, float floorY,
        float easeBand, float maxAngleDegrees, float w)
    {
        float3 pivot = bone.GetPosition(stream);
        float3 point = bone.GetLocalToWorldMatrix(stream).MultiplyPoint3x4(localPoint);
        // Positive only when the point is below floorY.
        float penetration = floorY - point.y;
        if (penetration <= PenetrationEpsilon)
            return;
        if (!LiftPointAroundPivot(pivot, point, floorY, out quaternion delta))
            return;
        // The angle is clamped before easing, so the eased rotation never exceeds maxAngleDegrees.
        delta = ClampAngle(delta, math.radians(maxAngleDegrees));
        // Full strength once the penetration reaches easeBand, fading smoothly to zero
        // for shallower contact.
        float glue = 1f;
        // An easeBand at or below the epsilon applies full strength at any depth.
        if (easeBand > PenetrationEpsilon)
        {
            float t = math.saturate(penetration / easeBand);
            // Smoothstep. Example: easeBand 0.02 and penetration 0.005 give t 0.25 and glue 0.156.
            glue = t * t * (3f - 2f * t);
        }
        delta = math.slerp(quaternion.identity, delta, w * glue);
        bone.SetRotation(stream, math.mul(delta, bone.GetRotation(stream)));
    }

    /// <summary>Scale a rotation's angular magnitude down to maxAngle.</summary>
    static quaternion ClampAngle(quaternion q, float maxAngle)
    {
        // A non-positive limit turns the lift off entirely.
        if (maxAngle <= 0f)
            return quaternion.identity;
        // Using |w| picks the shorter of q and -q, so the angle stays within [0, pi].
        float angle = 2f * math.acos(math.clamp(math.abs(q.value.w), -1f, 1f));
        // The slerp from identity scales the angle linearly; a 40 degree lift with a 20 degree
        // limit is halved.
        return angle <= maxAngle ? q : math.slerp(quaternion.identity, q, maxAngle / angle);
    }

    /// <summary>
    /// Shortest-arc lift of a point `point` around `pivot` so it lands at `targetY` with the
    /// same horizontal direction it had before. A target height at least as far from the
    /// pivot as the point itself cannot be reached; returns false then rather than
    /// producing a degenerate delta.
    /// </summary>
    static bool LiftPointAroundPivot(float3 pivot, float3 point, float targetY, out quaternion delta)
    {
        delta = quaternion.identity;
        float3 from = point - pivot;
        float lengthFrom = math.length(from);
        if (lengthFrom < MinBoneLength)
            return false;
        float dy = targetY - pivot.y;
        const float GroundingReachRatio = 0.999f;
        // The 0.999 margin keeps the horizontal part of the target vector from collapsing to zero.
        if (math.abs(dy) >= lengthFrom * GroundingReachRatio)
            return false;
        var horizontal = new float2(from.x, from.z);
        float horizontalLength = math.length(horizontal);
        // A point straight above or below the pivot has no horizontal direction to keep.
        if (horizontalLength < MinBoneLength)
            return false;
        // Keeps the vector's length. Example: length 0.1 and dy -0.06 give a horizontal length of
        // 0.08.
        float horizontalTargetLength = math.sqrt(lengthFrom * lengthFrom - dy * dy);
        horizontal *= horizontalTargetLength / horizontalLength;
        var to = new float3(horizontal.x, dy, horizontal.y);
        // from and to have the same length, so one divisor normalizes both.
        delta = FromToRotation.Get(from / lengthFrom, to / lengthFrom);
        return true;
    }
}
