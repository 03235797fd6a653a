/*
 * Holds the native containers and settings for blendshape playback: queued incoming frames with
 * their audio, played frames, idle and transition data, gaze, head aim and post-processing.
 * PropertyStreamHandle and TransformStreamHandle fields tie it to Unity animation jobs.
 * Main-thread methods queue or replace frames, raise the interrupt flag, publish the playback time
 * and copy gaze results back out. Destroy disposes the containers once playback ends.
 */
using System.Collections.Generic;
using Unity.Burst;
using Unity.Jobs;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Animations;

public class BlendShapesJobData {
    public bool hasBlendShapes;
    public NativeArray<PropertyStreamHandle> handles;
    public NativeArray<int> blendShapeMapping;

    public NativeList<float> weights;
    public NativeList<float> newWeights;
    public NativeList<float> audio;
    public NativeList<float> newAudio;
    public NativeList<float> reviewWeights;
    public NativeList<float> reviewAudio;

    public NativeArray<float> idleBuffer;
    public NativeArray<float> idleAudioBuffer;

    /// <summary>
    /// Set true by both Interrupt overloads; nothing in this class resets it.
    /// </summary>
    public NativeReference<bool> interruptFlag;
    public NativeReference<bool> isIdleState;
    /// <summary>
    /// Written by UpdateTime from PlaybackClock.Time; ResetTime sets it to -1.
    /// </summary>
    public NativeReference<float> currentTime;

    public NativeArray<float> frame;
    public NativeArray<float> nextFrame;
    public NativeArray<float> transitionOffsets;
    public NativeArray<float> transitionVelocityOffsets;

    public NativeReference<bool> gazeEnabled;
    public NativeReference<BlendShapesGazeJobState> gazeState;

    public NativeReference<bool> headAimEnabled;
    public NativeArray<TransformStreamHandle> headAimBoneHandles;
    public NativeArray<float> headAimBoneWeights;
    public NativeArray<float> headAimBoneMinLimits;
    public NativeArray<float> headAimBoneMaxLimits;
    public NativeArray<quaternion> headAimSmoothedDeltaRotations;
    public NativeReference<float> headAimGlobalWeight;
    /// <summary>
    /// The rise and release durations default to 2 seconds each.
    /// </summary>
    public float headAimRiseSeconds = 2f;
    public float headAimReleaseSeconds = 2f;
    public float headAimPhase;
    public Vector3 headAimTrackedTargetPos;
    public float headAimTargetMoveDistance;
    public float headAimTargetMoveHoldSeconds;
    public float headAimHoldUntilTime;

    public NativeReference<bool> postProcessEnabled;
    public NativeArray<PostProcessBlendShapeJobSettings> postProcessSettings;
    public NativeArray<float> postProcessCurveSamples;

    public NativeReference<bool> canLookAtCamera;

    public void UpdateTime() {
        currentTime.Value = PlaybackClock.Time;
    }

    /// <summary>
    /// Copies the gaze state held in native memory into the managed gaze data object; it returns
    /// without changes if the reference was never created.
    /// </summary>
    public void SyncGazeState(GazeData.BlendShapesGazeData data) {
        if (!gazeState.IsCreated) return;
        var state = gazeState.Value;
        data.rightTargetGazePos = state.rightTargetGazePos;
        data.leftTargetGazePos = state.leftTargetGazePos;
        data.rightCurrentGazePos = state.rightCurrentGazePos;
        data.leftCurrentGazePos = state.leftCurrentGazePos;
        data.lookAtCamera = state.lookAtCamera;
        data.endLookAtCameraTime = state.endLookAtCameraTime;
        data.endBreakTime = state.endBreakTime;
    }

    /// <summary>
    /// Raises the interrupt flag and leaves the queued frames as they are.
    /// </summary>
    public void Interrupt() {
        interruptFlag.Value = true;
    }

    /// <summary>
    /// Replaces the queue rather than extending it: both lists are cleared before the new frames
    /// are added, then the interrupt flag is set and idle state is left.
    /// </summary>
    public void Interrupt(NativeArray<float> blendShapes, NativeArray<float> audioData) {
        newWeights.Clear();
        newWeights.AddRange(blendShapes);
        newAudio.Clear();
        newAudio.AddRange(audioData);
        interruptFlag.Value = true;
        isIdleState.Value = false;
    }

    /// <summary>
    /// Extends the queued weights and audio without touching any flag.
    /// </summary>
    public void Append(NativeArray<float> blendShapes, NativeArray<float> audioData) {
        newWeights.AddRange(blendShapes);
        newAudio.AddRange(audioData);
    }
    
    /// <summary>
    /// Copies the weights straight from the array and pads audio with silence: frames = data.Length
    /// / BLEND_SHAPES_COUNT, using integer division, times EXPECTED_AUDIO_FRAME_LENGTH zeros. So
    /// data holding 3 full frames of weights adds 3 frames of silent audio.
    /// </summary>
    public unsafe void Append(float[] data) {
        int blendshapeCount = CharacterAnimationData.BLEND_SHAPES_COUNT;
        int audioSamples = CharacterData.EXPECTED_AUDIO_FRAME_LENGTH;
        
        // fixed pins the managed array so the pointer stays valid during the copy.
        fixed (float* dataPointer = data) {
            newWeights.AddRange(dataPointer, data.Length);
        }
        int expectedInputCount = data.Length / blendshapeCount;
        for (int i = 0; i < expectedInputCount * audioSamples; i++) {
            newAudio.Add(0f);
        }
    }

    /// <summary>
    /// Empties both played and queued frames and zeroes the transition offsets; review lists and
    /// idle buffers are left untouched. transitionVelocityOffsets must be at least as long as
    /// transitionOffsets.
    /// </summary>
    public void ClearFrames() {
        weights.Clear();
        audio.Clear();
        newWeights.Clear();
        newAudio.Clear();
        for (int i = 0; i < transitionOffsets.Length; i++) {
            transitionOffsets[i] = 0f;
            transitionVelocityOffsets[i] = 0f;
        }
    }

    /// <summary>
    /// -1 stands apart from any playback time that PlaybackClock reports.
    /// </summary>
    public void ResetTime() {
        currentTime.Value = -1f;
    }

    /// <summary>
    /// Each container is disposed only if IsCreated, so containers that were never allocated are
    /// skipped.
    /// </summary>
    public void Destroy() {
        if (handles.IsCreated) {
            handles.Dispose();
        }

        if (blendShapeMapping.IsCreated) {
            blendShapeMapping.Dispose();
        }

        if (weights.IsCreated) {
            weights.Dispose();
        }

        if (newWeights.IsCreated) {
            newWeights.Dispose();
        }
        
        if (audio.IsCreated) {
            audio.Dispose();
        }
        
        if (newAudio.IsCreated) {
            newAudio.Dispose();
        }
        
        if (reviewWeights.IsCreated) {
            reviewWeights.Dispose();
        }
        
        if (reviewAudio.IsCreated) {
            reviewAudio.Dispose();
        }
        
        if (idleAudioBuffer.IsCreated) {
            idleAudioBuffer.Dispose();
        }

        if (interruptFlag.IsCreated) {
            interruptFlag.Dispose();
        }

        if (isIdleState.IsCreated) {
            isIdleState.Dispose();
        }

        if (currentTime.IsCreated) {
            currentTime.Dispose();
        }
        
        if (frame.IsCreated) {
            frame.Dispose();
        }
        
        if (nextFrame.IsCreated) {
            nextFrame.Dispose();
        }
        
        if (transitionOffsets.IsCreated) {
            transitionOffsets.Dispose();
        }

        if (transitionVelocityOffsets.IsCreated) {
            transitionVelocityOffsets.Dispose();
        }

        if (gazeEnabled.IsCreated) {
            gazeEnabled.Dispose();
        }

        if (gazeState.IsCreated) {
            gazeState.Dispose();
        }

        if (postProcessEnabled.IsCreated) {
            postProcessEnabled.Dispose();
        }

        if (postProcessSettings.IsCreated) {
            postProcessSettings.Dispose();
        }

        if (postProcessCurveSamples.IsCreated) {
            postProcessCurveSamples.Dispose();
        }

        if (headAimEnabled.IsCreated) {
            headAimEnabled.Dispose();
        }

        if (headAimBoneHandles.IsCreated) {
            headAimBoneHandles.Dispose();
        }

        if (headAimBoneWeights.IsCreated) {
            headAimBoneWeights.Dispose();
        }

        if (headAimBoneMinLimits.IsCreated) {
            headAimBoneMinLimits.Dispose();
        }

        if (headAimBoneMaxLimits.IsCreated) {
            headAimBoneMaxLimits.Dispose();
        }

        if (headAimSmoothedDeltaRotations.IsCreated) {
            headAimSmoothedDeltaRotations.Dispose();
        }

        if (headAimGlobalWeight.IsCreated) {
            headAimGlobalWeight.Dispose();
        }

        if (canLookAtCamera.IsCreated) {
            canLookAtCamera.Dispose();
        }
    }
}
