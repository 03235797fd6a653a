/*
 * Holds the native containers shared with an inertialization animation job, and frees them. The
 * containers are a request flag, a pending velocity flag, position and rotation halflives, history
 * buffers of earlier bone rotations, hips positions and delta times with a stored history length,
 * the last raw pose, and the current hips and per-bone offsets with their velocities. Another
 * component sets requestInertialization only once historyLength reaches 2. Destroy must run once
 * the owner is done with the data.
 */
using Unity.Collections;
using UnityEngine;

public class InertializationJobData {
    public NativeReference<bool> requestInertialization;
    public NativeReference<bool> pendingVelocityCorrection;
    public NativeReference<float> positionHalflife;
    public NativeReference<float> rotationHalflife;
    public NativeArray<Quaternion> prevBoneLocalRotations;
    public NativeArray<Quaternion> prevPrevBoneLocalRotations;
    public NativeArray<Vector3> prevHipsLocalPositions;
    public NativeArray<float> prevDeltaTimes;
    /// <summary>
    /// Count of valid frames in the history buffers; the state-enter receiver will not request
    /// inertialization while it is below 2.
    /// </summary>
    public NativeReference<int> historyLength;

    /// <summary>
    /// Raw pose from the previous frame, kept apart from the prev* history arrays.
    /// </summary>
    public NativeArray<Quaternion> prevRawBoneLocalRotations;
    public NativeReference<Vector3> prevRawHipsLocalPosition;

    /// <summary>
    /// Hips offset state: a positional offset and its velocity.
    /// </summary>
    public NativeReference<Vector3> hipsPositionOffset;
    public NativeReference<Vector3> hipsVelocityOffset;
    /// <summary>
    /// One entry per bone, matching boneRotationVelocityOffsets.
    /// </summary>
    public NativeArray<Quaternion> boneRotationOffsets; // Bone count
    public NativeArray<Vector3> boneRotationVelocityOffsets; // Bone count

    /// <summary>
    /// Disposes every container. The IsCreated check on each one skips fields that were never
    /// allocated, so a partly built instance can also be destroyed.
    /// </summary>
    public void Destroy() {
        if (requestInertialization.IsCreated) {
            requestInertialization.Dispose();
        }

        if (pendingVelocityCorrection.IsCreated) {
            pendingVelocityCorrection.Dispose();
        }

        if (prevRawBoneLocalRotations.IsCreated) {
            prevRawBoneLocalRotations.Dispose();
        }

        if (prevRawHipsLocalPosition.IsCreated) {
            prevRawHipsLocalPosition.Dispose();
        }

        if (positionHalflife.IsCreated) {
            positionHalflife.Dispose();
        }

        if (rotationHalflife.IsCreated) {
            rotationHalflife.Dispose();
        }

        if (prevBoneLocalRotations.IsCreated) {
            prevBoneLocalRotations.Dispose();
        }

        if (prevPrevBoneLocalRotations.IsCreated) {
            prevPrevBoneLocalRotations.Dispose();
        }

        if (prevHipsLocalPositions.IsCreated) {
            prevHipsLocalPositions.Dispose();
        }

        if (prevDeltaTimes.IsCreated) {
            prevDeltaTimes.Dispose();
        }

        if (historyLength.IsCreated) {
            historyLength.Dispose();
        }

        if (hipsPositionOffset.IsCreated) {
            hipsPositionOffset.Dispose();
        }

        if (hipsVelocityOffset.IsCreated) {
            hipsVelocityOffset.Dispose();
        }

        if (boneRotationOffsets.IsCreated) {
            boneRotationOffsets.Dispose();
        }

        if (boneRotationVelocityOffsets.IsCreated) {
            boneRotationVelocityOffsets.Dispose();
        }
    }
}
