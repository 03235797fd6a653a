/*
 * Holds the native buffers and flags that the animation jobs share for one character, along with
 * several sub-job data objects, and releases them all in Destroy. Incoming frames are appended as
 * flat float arrays to rawPositions and rawRotations through AddFrames, and ClearFrames empties
 * them. jobPositions and jobRotations are a separate pair, cleared by ClearJobFrames, which also
 * sets bufferFirstFrameTime to the -1 "unset" sentinel. UpdateTime copies PlaybackClock.Time into
 * currentFrameTime and, once the job buffers hold data, records that time as the buffer start.
 * Most containers are disposed without an IsCreated check, so Destroy expects them to have been
 * allocated.
 */
using UnityEngine;
using UnityEngine.Animations;
using Unity.Collections;
using AI;

public class AnimationJobData
{
    public NativeArray<TransformHandleDriver> transformHandleDrivers;
    public NativeList<float> jobPositions;
    public NativeList<float> jobRotations;
    public NativeList<float> jobRBFRotations;
    public NativeList<float> rawPositions;
    public NativeList<float> rawRotations;

    /// <summary>
    /// A value below zero means no start time has been recorded yet. ClearJobFrames and ResetTime
    /// write -1, and UpdateTime replaces it.
    /// </summary>
    public NativeReference<float> bufferFirstFrameTime;
    public NativeReference<float> currentFrameTime;
    public NativeArray<float> frame1Rotations;
    public NativeArray<float> frame2Rotations;
    public NativeArray<float> frameRotations;
    public NativeReference<Vector3> framePosition;
    public NativeArray<TransformStreamHandle> transformHandles;
    public AnimatorControllerPlayable animatorControllerPlayable;
    public bool hasAnimatorControllerPlayable;
    public NativeReference<Vector3> offsets;
    public NativeArray<Quaternion> rotOffsets;
    public NativeReference<Vector3> velocityOffsets;
    public NativeArray<Vector3> rotVelocityOffsets;
    public NativeArray<Quaternion> rbfRotOffsets;
    public NativeArray<Vector3> rbfRotVelocityOffsets;
    public NativeReference<bool> isCurrentRBFPresent;
    public NativeReference<bool> isPrevRBFPresent;
    public NativeReference<bool> isRBFChanged;
    public NativeReference<RBFOptions> rbfOptions;
    public NativeReference<RBFOptions> prevRBFOptions;
    public NativeReference<int> pointDimension;
    public NativeReference<CharacterRBFData.CharacterRBFPointType> pointType;
    public NativeReference<int> prevPointDimension;
    public NativeReference<CharacterRBFData.CharacterRBFPointType> prevPointType;
    public NativeList<float> weights;
    public NativeList<float> controlPoints;
    public NativeList<float> prevWeights;
    public NativeList<float> prevControlPoints;
    public NativeList<int> pointBones;
    public NativeList<int> prevPointBones;
    public NativeReference<bool> interrupt;
    public NativeReference<int> interruptStartFrame;

    public NativeList<float> reviewPositions;
    public NativeList<float> reviewRotations;
    public NativeReference<int> lastReadFrameNumber;
    public NativeReference<float> currentPlaybackProgress;
    
    /// <summary>
    /// The review buffer, its time and the prop review arrays below are optional. Destroy disposes
    /// them only when IsCreated is true.
    /// </summary>
    public NativeList<float> characterReviewBuffer;
    public NativeReference<float> characterReviewTime;
    public int characterReviewFrameLength;
    
    public NativeArray<TransformStreamHandle> propReviewHandles;
    public NativeArray<float> propReviewValues;
    public NativeArray<byte> propReviewVisible;

    public NativeArray<VirtualBoneToCharacterBoneDriver> virtualBoneToCharacterBoneDrivers;
    public NativeArray<TransformStreamHandle> targetBoneHandles;

    public NativeReference<Vector3> hipsOffset;
    public NativeArray<Vector3> bonesBeforeRigPositions;
    public NativeArray<float> boneWeights;

    public BlendShapesJobData blendShapesJobData;
    public AnimatorBlendJobData animatorBlendJobData;
    public InertializationJobData inertializationJobData;
    public FootIKJobData footIKJobData;
    public RestOffsetJobData restOffsetJobData;
    
    public void Destroy()
    {
        transformHandleDrivers.Dispose();
        jobPositions.Dispose();
        jobRotations.Dispose();
        bufferFirstFrameTime.Dispose();
        currentFrameTime.Dispose();
        frame1Rotations.Dispose();
        frame2Rotations.Dispose();
        frameRotations.Dispose();
        framePosition.Dispose();
        transformHandles.Dispose();
        offsets.Dispose();
        rotOffsets.Dispose();
        velocityOffsets.Dispose();
        rotVelocityOffsets.Dispose();
        rbfRotOffsets.Dispose();
        rbfRotVelocityOffsets.Dispose();
        rawPositions.Dispose();
        rawRotations.Dispose();
        reviewPositions.Dispose();
        reviewRotations.Dispose();
        lastReadFrameNumber.Dispose();
        currentPlaybackProgress.Dispose();
        virtualBoneToCharacterBoneDrivers.Dispose();
        bonesBeforeRigPositions.Dispose();
        boneWeights.Dispose();
        targetBoneHandles.Dispose();
        
        // From here on, containers guarded by IsCreated may never be allocated. The unguarded ones
        // above must exist when Destroy runs.
        if (characterReviewBuffer.IsCreated) characterReviewBuffer.Dispose();
        if (characterReviewTime.IsCreated) characterReviewTime.Dispose();
        
        if (propReviewHandles.IsCreated) propReviewHandles.Dispose();
        if (propReviewValues.IsCreated) propReviewValues.Dispose();
        if (propReviewVisible.IsCreated) propReviewVisible.Dispose();

        interrupt.Dispose();
        if (interruptStartFrame.IsCreated) interruptStartFrame.Dispose();

        isCurrentRBFPresent.Dispose();
        isPrevRBFPresent.Dispose();
        rbfOptions.Dispose();
        prevRBFOptions.Dispose();
        isRBFChanged.Dispose();
        pointType.Dispose();
        prevPointType.Dispose();
        pointDimension.Dispose();
        prevPointDimension.Dispose();
        weights.Dispose();
        prevWeights.Dispose();
        controlPoints.Dispose();
        prevControlPoints.Dispose();
        if (pointBones.IsCreated) pointBones.Dispose();
        if (prevPointBones.IsCreated) prevPointBones.Dispose();
        jobRBFRotations.Dispose();

        if (hipsOffset.IsCreated) hipsOffset.Dispose();

        // Each sub-job data object may be null. The null-conditional call skips any that were
        // never set.
        blendShapesJobData?.Destroy();
        animatorBlendJobData?.Destroy();
        inertializationJobData?.Destroy();
        footIKJobData?.Destroy();
        restOffsetJobData?.Destroy();
    }

    /// <summary>
    /// Only the first positionsLength and rotationsLength floats are appended, so callers can pass
    /// reused arrays that are longer than the data. Each managed array is pinned by fixed only
    /// while it is being copied.
    /// </summary>
    public unsafe void AddFrames(float[] newPositions, int positionsLength, float[] newRotations, int rotationsLength)
    {
        fixed (float* newPositions_ptr = newPositions)
        {
            this.rawPositions.AddRange(newPositions_ptr, positionsLength);
        }

        fixed (float* newRotations_ptr = newRotations)
        {
            this.rawRotations.AddRange(newRotations_ptr, rotationsLength);
        }
    }

    /// <summary>
    /// Appends the whole of both native arrays. The caller keeps ownership of the inputs.
    /// </summary>
    public void AddFrames(NativeArray<float> newPositions, NativeArray<float> newRotations)
    {
        this.rawPositions.AddRange(newPositions);
        this.rawRotations.AddRange(newRotations);
    }

    /// <summary>
    /// Clears only the raw buffers. The job buffers and bufferFirstFrameTime are left unchanged.
    /// </summary>
    public void ClearFrames()
    {
        this.rawPositions.Clear();
        this.rawRotations.Clear();
    }

    public void ClearJobFrames()
    {
        this.jobPositions.Clear();
        this.jobRotations.Clear();
        // The -1 sentinel lets the next UpdateTime call that sees job data restamp the buffer
        // start.
        this.bufferFirstFrameTime.Value = -1f;
    }

    public void UpdateTime()
    {
        currentFrameTime.Value = PlaybackClock.Time;

        // For example, after ClearJobFrames, frames are added and UpdateTime runs at clock time
        // 12.5. Both times become 12.5, and later calls leave the start fixed at 12.5 until it is
        // reset.
        if (jobPositions.Length > 0 && bufferFirstFrameTime.Value < 0f)
            bufferFirstFrameTime.Value = currentFrameTime.Value;

        blendShapesJobData?.UpdateTime();
    }

    public void ResetTime()
    {
        // Unlike ClearJobFrames, this keeps the buffered frames. Only the start time is
        // re-recorded on the next UpdateTime.
        this.bufferFirstFrameTime.Value = -1f;
    }

    /// <summary>
    /// Sets every weight back to 1. Does nothing if the array was never allocated.
    /// </summary>
    public void ResetBoneWeights()
    {
        if (!boneWeights.IsCreated) return;
        for (int i = 0; i < boneWeights.Length; i++)
            boneWeights[i] = 1f;
    }
}
