using Unity.Burst;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Animations;

/// <summary>
/// Inertialization of the Animator Controller pose: on request (a state entered without a transition)
/// the jump from the last output pose to the new one becomes a position/rotation offset with a velocity
/// offset, which decays by the half-lifes. Keeps a 2-pose history of its output for the source velocity.
/// </summary>
[BurstCompile]
public struct InertializeAnimatorJob : IAnimationJob {
    public NativeArray<TransformStreamHandle> targets;

    public NativeReference<bool> requestInertialization;
    public NativeReference<bool> pendingVelocityCorrection;
    public NativeReference<float> positionHalflife;
    public NativeReference<float> rotationHalflife;
    public NativeArray<Quaternion> prevBoneLocalRotations;
    public NativeArray<Quaternion> prevPrevBoneLocalRotations;
    public NativeArray<Vector3> prevHipsLocalPositions;
    public NativeArray<float> prevDeltaTimes;
    public NativeReference<int> historyLength;

    public NativeArray<Quaternion> prevRawBoneLocalRotations;
    public NativeReference<Vector3> prevRawHipsLocalPosition;

    public NativeReference<Vector3> hipsPositionOffset;
    public NativeReference<Vector3> hipsVelocityOffset;
    public NativeArray<Quaternion> boneRotationOffsets;
    public NativeArray<Vector3> boneRotationVelocityOffsets;

    public void ProcessRootMotion(AnimationStream stream) {
    }

    public void ProcessAnimation(AnimationStream stream) {
        float dt = stream.deltaTime;
        Vector3 rawHips = targets[0].GetLocalPosition(stream);

        if (requestInertialization.Value) {
            requestInertialization.Value = false;
            if (historyLength.Value >= 2 && prevDeltaTimes[0] > 0f) {
                StartInertialization(stream, rawHips);
            }
        }
        else if (pendingVelocityCorrection.Value && dt > 0f) {
            pendingVelocityCorrection.Value = false;
            // The destination velocity is known one frame after the switch.
            hipsVelocityOffset.Value -= (rawHips - prevRawHipsLocalPosition.Value) / dt;
            for (int i = 0; i < targets.Length; i++) {
                boneRotationVelocityOffsets[i] -= AngularVelocity(prevRawBoneLocalRotations[i], targets[i].GetLocalRotation(stream), dt);
            }
        }

        float posDamping = AnimationUtil.HalflifeToDamping(positionHalflife.Value);
        float rotDamping = AnimationUtil.HalflifeToDamping(rotationHalflife.Value);
        float posEydt = AnimationUtil.FastNegexp(posDamping * dt);
        float rotEydt = AnimationUtil.FastNegexp(rotDamping * dt);

        CalculateTransitionJob.DecaySpringDamp(hipsPositionOffset.Value, hipsVelocityOffset.Value,
            posDamping, posDamping * dt, posEydt, dt, out Vector3 hipsOffset, out Vector3 hipsVelocity);
        hipsPositionOffset.Value = hipsOffset;
        hipsVelocityOffset.Value = hipsVelocity;
        Vector3 hips = rawHips + hipsOffset;
        targets[0].SetLocalPosition(stream, hips);

        for (int i = 0; i < targets.Length; i++) {
            Quaternion raw = targets[i].GetLocalRotation(stream);
            CalculateTransitionJob.SimpleSpringDamp(boneRotationOffsets[i], boneRotationVelocityOffsets[i],
                rotDamping, rotDamping * dt, rotEydt, dt, out Quaternion offset, out Vector3 velocity);
            boneRotationOffsets[i] = offset;
            boneRotationVelocityOffsets[i] = velocity;

            Quaternion rotation = offset * raw;
            targets[i].SetLocalRotation(stream, rotation);

            prevRawBoneLocalRotations[i] = raw;
            prevPrevBoneLocalRotations[i] = prevBoneLocalRotations[i];
            prevBoneLocalRotations[i] = rotation;
        }

        prevRawHipsLocalPosition.Value = rawHips;
        prevHipsLocalPositions[1] = prevHipsLocalPositions[0];
        prevHipsLocalPositions[0] = hips;
        prevDeltaTimes[1] = prevDeltaTimes[0];
        prevDeltaTimes[0] = dt;
        historyLength.Value = Mathf.Min(historyLength.Value + 1, 2);
    }

    private void StartInertialization(AnimationStream stream, Vector3 rawHips) {
        float prevDt = prevDeltaTimes[0];
        hipsPositionOffset.Value = prevHipsLocalPositions[0] - rawHips;
        hipsVelocityOffset.Value = (prevHipsLocalPositions[0] - prevHipsLocalPositions[1]) / prevDt;

        for (int i = 0; i < targets.Length; i++) {
            Quaternion raw = targets[i].GetLocalRotation(stream);
            boneRotationOffsets[i] = Shortest(prevBoneLocalRotations[i] * Quaternion.Inverse(raw));
            boneRotationVelocityOffsets[i] = AngularVelocity(prevPrevBoneLocalRotations[i], prevBoneLocalRotations[i], prevDt);
        }

        pendingVelocityCorrection.Value = true;
    }

    private static Vector3 AngularVelocity(Quaternion from, Quaternion to, float dt) {
        Shortest(to * Quaternion.Inverse(from)).ToAngleAxis(out float angle, out Vector3 axis);
        if (float.IsInfinity(axis.x) || float.IsNaN(axis.x)) {
            return Vector3.zero;
        }
        return axis * (angle * Mathf.Deg2Rad / dt);
    }

    private static Quaternion Shortest(Quaternion q) {
        return q.w < 0f ? new Quaternion(-q.x, -q.y, -q.z, -q.w) : q;
    }
}
