using System;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using Plugins.Rendering;

public static class NativeApiDelegateImpl
{
    /// <summary>
    /// Scratch buffer that GetThreeFrames fills and hands to the host. It is allocated on the first
    /// call with room for 5 keyframes of GetAIKeyframeLength floats each and then reused, so every
    /// call overwrites what the previous call returned.
    /// </summary>
    public static float[] GET_START_THREE_FRAMES_BUFFER;

    /// <summary>
    /// Pinned handle for GET_START_THREE_FRAMES_BUFFER; pinning keeps the array at a fixed address
    /// so the pointer from AddrOfPinnedObject does not move under the garbage collector between
    /// calls. FreeGCHangles releases it.
    /// </summary>
    public static GCHandle GET_START_THREE_FRAMES_BUFFER_HANDLE;

    /// <summary>
    /// Output buffer of GetTargetThreeFrames, sized like the start buffer at 5 keyframes, allocated
    /// once and refilled from the idle animation on each call.
    /// </summary>
    public static float[] GET_TARGET_THREE_FRAMES_BUFFER;

    /// <summary>
    /// Pinned handle whose AddrOfPinnedObject address GetTargetThreeFrames returns to the host.
    /// </summary>
    public static GCHandle GET_TARGET_THREE_FRAMES_BUFFER_HANDLE;

    /// <summary>
    /// Output buffer of GetTwoBlendShapesFrames holding 4 * BLEND_SHAPES_COUNT floats; allocated on
    /// first use and overwritten on every call.
    /// </summary>
    public static float[] GET_TWO_BLENDSHAPES_FRAMES_BUFFER;

    /// <summary>
    /// Pinned handle for the blend shapes buffer; it is private, unlike the two frame handles, and
    /// FreeGCHangles releases it.
    /// </summary>
    private static GCHandle GET_TWO_BLENDSHAPES_FRAMES_BUFFER_HANDLE;

    /// <summary>
    /// Starts a new speech: wraps the host's audio, body frames and blend shape weights as
    /// NativeArray views over the host memory and passes them together to
    /// AICharacterController.StartSpeaking in one AISpeechData. An audioLength or
    /// blendShapesFrameCount of 0 gives the EMPTY value for that part, while the body frames are
    /// always wrapped, even at 0 frames.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.PlayCharacterSpeechDelegate))]
    public static void PlayCharacterSpeech(IntPtr audio, int audioLength, int sampleRate, IntPtr positions, IntPtr rotations,
        int framesCount, IntPtr blendShapesWeights, int blendShapesFrameCount, IntPtr emotions, IntPtr emotionActivationTimes,
        int emotionCount)
    {
        try
        {
            NativeApiCommon.CheckInstance();
            CharacterData characterData = SceneLoop.INSTANCE.sceneData.characterData;
            Debug.Log($"Unity: PlayCharacterSpeech audioLength: {audioLength}, sampleRate: {sampleRate}, " +
                      $"framesCount: {framesCount}, blendShapesFrameCount: {blendShapesFrameCount}, emotionCount: {emotionCount}, " +
                      $"current state: {characterData.animationData.bodyBufferState}, " +
                      $"current time: {Time.realtimeSinceStartup:f4}");
            // Resets, rather than adds to, the running duration: 90 frames at an FPS of 30 give 3
            // s. AppendAnimationData later adds to this value and InterruptAndAppend resets it
            // again.
            characterData.totalAnimationDuration = framesCount * 1.0f / CharacterAnimationData.FPS;
            AICharacterController.StartSpeaking(characterData, new AISpeechData
            {
                animationData = CreateAIAnimationData(characterData.animationData, positions, rotations, framesCount),
                blendShapesData = CreateAIBlendShapesData(blendShapesWeights, blendShapesFrameCount),
                audioData = CreateAIAudioData(audio, audioLength, sampleRate)
            });
        }
        catch (Exception e)
        {
            // Logs on the Unity side before rethrowing, so the failure shows in the Unity log as
            // well as reaching the caller.
            Debug.LogException(e);
            throw;
        }
    }

    /// <summary>
    /// Adds more body frames to a speech already started, queued under the AI_ANIMATION buffer
    /// state. The host arrays must hold framesCount times the per-frame position and rotation
    /// lengths, since CreateAIAnimationData sizes its views from those.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.AppendAnimationDataDelegate))]
    public static void AppendAnimationData(IntPtr positions, IntPtr rotations, int framesCount)
    {
        try
        {
            NativeApiCommon.CheckInstance();
            float inputDuration = framesCount * 1.0f / CharacterAnimationData.FPS;
            CharacterData characterData = SceneLoop.INSTANCE.sceneData.characterData;
            Debug.Log($"Unity: AppendAnimationData framesCount: {framesCount}, " +
                      $"duration: {inputDuration:f2} sec, " +
                      $"current state: {characterData.animationData.bodyBufferState}, " +
                      $"current time: {Time.realtimeSinceStartup:f4}");
            // Accumulates across appends: after PlayCharacterSpeech with 90 frames and one append
            // of 30 frames at an FPS of 30, the total is 3 s + 1 s = 4 s.
            characterData.totalAnimationDuration += inputDuration;
            AIAnimationData animationData = CreateAIAnimationData(characterData.animationData, positions, rotations, framesCount);
            AICharacterController.AppendAnimation(characterData, animationData, CharacterAnimationData.CharacterAnimationBufferState.AI_ANIMATION);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            throw;
        }
    }

    /// <summary>
    /// Streams more audio samples into the character's audio player. No sample rate comes with the
    /// call, so the wrapper is built with EXPECTED_AUDIO_SAMPLE_RATE and only its samples are
    /// passed on; an audioLength of 0 or less passes the samples of AIAudioData.EMPTY.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.AppendAudioDelegate))]
    public static void AppendAudio(IntPtr audio, int audioLength)
    {
        try
        {
            NativeApiCommon.CheckInstance();
            Debug.Log($"Unity: AppendAudio audioLength: {audioLength}, current time: {Time.realtimeSinceStartup:f4}");
            SceneLoop.INSTANCE.sceneData.characterData.characterAudioPlayer.AppendSamples(
                CreateAIAudioData(audio, audioLength, CharacterData.EXPECTED_AUDIO_SAMPLE_RATE).audioSamples);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            throw;
        }
    }

    /// <summary>
    /// Adds face frames to the running speech with no audio of their own, hence AIAudioData.EMPTY.
    /// The log reports faceBufferState, not the body state the other callbacks log.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.AppendBlendShapesDataDelegate))]
    public static void AppendBlendShapesData(IntPtr blendShapesWeights, int framesCount)
    {
        try
        {
            NativeApiCommon.CheckInstance();
            CharacterData characterData = SceneLoop.INSTANCE.sceneData.characterData;
            Debug.Log($"Unity: AppendBlendShapesData framesCount: {framesCount}, " +
                      $"current state: {characterData.animationData.faceBufferState}, " +
                      $"current time: {Time.realtimeSinceStartup:f4}");
            AICharacterController.AppendBlendShapesData(characterData, CreateAIBlendShapesData(blendShapesWeights, framesCount), AIAudioData.EMPTY);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            throw;
        }
    }

    /// <summary>
    /// Returns a pointer to frames for starting the next generation, taken from the AI buffer at
    /// delayInSec; the host reads 5 * GetAIKeyframeLength floats there. The memory belongs to this
    /// class and is rewritten on the next call, so the host has to consume or copy it before
    /// calling again.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.GetThreeFramesDelegate))]
    public static IntPtr GetThreeFrames(float delayInSec)
    {
        try
        {
            NativeApiCommon.CheckInstance();
            CharacterData characterData = SceneLoop.INSTANCE.sceneData.characterData;
            Debug.Log($"Unity: GetThreeFrames delayInSec: {delayInSec}, " +
                      $"current state: {characterData.animationData.bodyBufferState}, " +
                      $"current time: {Time.realtimeSinceStartup:f4}");

            int aiKeyFrameLength = AnimationGeneratorDataConverter.GetAIKeyframeLength();
            // Lazy one-time allocation: the size is fixed from the keyframe length seen on the
            // first call and not recomputed afterwards.
            if (GET_START_THREE_FRAMES_BUFFER == null)
            {
                GET_START_THREE_FRAMES_BUFFER = new float[5 * aiKeyFrameLength];
                GET_START_THREE_FRAMES_BUFFER_HANDLE = GCHandle.Alloc(GET_START_THREE_FRAMES_BUFFER, GCHandleType.Pinned);
            }

            AICharacterController.WriteFramesToStartGenerationFromAIBuffer(characterData.animationData, delayInSec, GET_START_THREE_FRAMES_BUFFER, 5);
            return (IntPtr)GET_START_THREE_FRAMES_BUFFER_HANDLE.AddrOfPinnedObject();
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            throw;
        }
    }

    /// <summary>
    /// Returns a pointer to 5 keyframes of target frames written from the idle animation by
    /// WriteTargetFramesFromIdle. The same ownership rule as GetThreeFrames applies: one reused
    /// buffer, overwritten on each call.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.GetTargetThreeFramesDelegate))]
    public static IntPtr GetTargetThreeFrames()
    {
        try
        {
            NativeApiCommon.CheckInstance();
            CharacterData characterData = SceneLoop.INSTANCE.sceneData.characterData;
            Debug.Log($"Unity: GetTargetThreeFrames " +
                      $" current time: {Time.realtimeSinceStartup:f4}");
            CharacterAnimationData animationData = characterData.animationData;
            int aiKeyFrameLength = AnimationGeneratorDataConverter.GetAIKeyframeLength();
            if (GET_TARGET_THREE_FRAMES_BUFFER == null)
            {
                GET_TARGET_THREE_FRAMES_BUFFER = new float[5 * aiKeyFrameLength];
                GET_TARGET_THREE_FRAMES_BUFFER_HANDLE = GCHandle.Alloc(GET_TARGET_THREE_FRAMES_BUFFER, GCHandleType.Pinned);
            }

            AICharacterController.WriteTargetFramesFromIdle(animationData, GET_TARGET_THREE_FRAMES_BUFFER, 5, 0);
            return (IntPtr)GET_TARGET_THREE_FRAMES_BUFFER_HANDLE.AddrOfPinnedObject();
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            throw;
        }
    }

    /// <summary>
    /// Returns a pointer to 4 * BLEND_SHAPES_COUNT floats of face weights written for starting
    /// generation at delayInSec; the buffer is reused and overwritten on each call.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.GetTwoBlendShapesFramesDelegate))]
    public static IntPtr GetTwoBlendShapesFrames(float delayInSec)
    {
        try
        {
            NativeApiCommon.CheckInstance();
            CharacterData characterData = SceneLoop.INSTANCE.sceneData.characterData;
            Debug.Log($"Unity: GetTwoBlendShapesFrames delayInSec: {delayInSec}, " +
                      $"current state: {characterData.animationData.bodyBufferState}, " +
                      $"current time: {Time.realtimeSinceStartup:f4}");
            int blendShapesCount = CharacterAnimationData.BLEND_SHAPES_COUNT;
            if (GET_TWO_BLENDSHAPES_FRAMES_BUFFER == null)
            {
                GET_TWO_BLENDSHAPES_FRAMES_BUFFER = new float[4 * blendShapesCount];
                GET_TWO_BLENDSHAPES_FRAMES_BUFFER_HANDLE = GCHandle.Alloc(GET_TWO_BLENDSHAPES_FRAMES_BUFFER, GCHandleType.Pinned);
            }

            AICharacterController.WriteTwoBlendshapesFrameToStartGeneration(characterData.animationData, delayInSec, GET_TWO_BLENDSHAPES_FRAMES_BUFFER);
            return (IntPtr)GET_TWO_BLENDSHAPES_FRAMES_BUFFER_HANDLE.AddrOfPinnedObject();
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            throw;
        }
    }

    /// <summary>
    /// Hands the host the address of the first element of the character's bindingPoseOffsets array.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.GetBindingPoseOffsetsDelegate))]
    public static unsafe IntPtr GetBindingPoseOffsets()
    {
        try
        {
            NativeApiCommon.CheckInstance();
            float[] bindingPoseOffsets = SceneLoop.INSTANCE.sceneData.characterData.animationData.bindingPoseOffsets;
            fixed (float* ptr = bindingPoseOffsets)
            {
                return (IntPtr)ptr;
            }
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            throw;
        }
    }

    /// <summary>
    /// Stops the current body and face animation unless the body is in COMMAND_ANIMATION_ULTIMATE.
    /// That single body-state check also keeps the face blend shapes from being interrupted, since
    /// both calls sit behind it.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.InterruptDelegate))]
    public static void Interrupt()
    {
        try
        {
            NativeApiCommon.CheckInstance();
            CharacterData characterData = SceneLoop.INSTANCE.sceneData.characterData;
            Debug.Log($"Unity: Interrupt, current state: {characterData.animationData.bodyBufferState}, " +
                      $"current time: {Time.realtimeSinceStartup:f4}");

            if (characterData.animationData.bodyBufferState != CharacterAnimationData.CharacterAnimationBufferState.COMMAND_ANIMATION_ULTIMATE)
            {
                AICharacterController.InterruptAnimation(characterData);
                AICharacterController.InterruptBlendshapes(characterData);
            }
            else
            {
                Debug.Log($"Unity: Body animation interrupt cancelled because character is in state {characterData.animationData.bodyBufferState}");
            }
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            throw;
        }
    }

    /// <summary>
    /// Sets or clears the LISTENING_ID animator parameter. A character without animatorStatesData
    /// makes the call a no-op rather than an error.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.SetFrameTimeCounterVisibleDelegate))]
    public static void SetListening(bool enabled)
    {
        try
        {
            NativeApiCommon.CheckInstance();
            AnimatorStatesData animatorStatesData = SceneLoop.INSTANCE.sceneData.characterData.animationData.animatorStatesData;
            if (animatorStatesData != null)
            {
                if (enabled)
                {
                    AnimatorStatesController.ActivateAnimatorParameter(animatorStatesData, AnimatorStatesData.LISTENING_ID);
                }
                else
                {
                    AnimatorStatesController.DeactivateAnimatorParameter(animatorStatesData, AnimatorStatesData.LISTENING_ID);
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            throw;
        }
    }

    /// <summary>
    /// Replaces the current animation with new body and face frames in one call. The whole call is
    /// skipped, face included, while the body state is COMMAND_ANIMATION_ULTIMATE.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.InterruptAndAppendDelegate))]
    public static void InterruptAndAppend(IntPtr positions, IntPtr rotations, int framesCount, IntPtr blendShapesWeights, int blendShapesFrameCount)
    {
        try
        {
            NativeApiCommon.CheckInstance();
            CharacterData characterData = SceneLoop.INSTANCE.sceneData.characterData;
            Debug.Log($"Unity: InterruptAndAppend framesCount: {framesCount}, blendShapesFrameCount: {blendShapesFrameCount}, " +
                      $"current state: {characterData.animationData.bodyBufferState}, " +
                      $"current time: {Time.realtimeSinceStartup:f4}");
            if (characterData.animationData.bodyBufferState == CharacterAnimationData.CharacterAnimationBufferState.COMMAND_ANIMATION_ULTIMATE)
            {
                Debug.Log($"Unity: Body animation interrupt cancelled because character is in state {characterData.animationData.bodyBufferState}");
                return;
            }

            // Reset like in PlayCharacterSpeech, since these frames start a new running total that
            // later AppendAnimationData calls add to.
            characterData.totalAnimationDuration = framesCount * 1.0f / CharacterAnimationData.FPS;
            AICharacterController.InterruptAnimation(characterData, CreateAIAnimationData(characterData.animationData, positions, rotations, framesCount));
            AICharacterController.InterruptBlendshapes(characterData, CreateAIBlendShapesData(blendShapesWeights, blendShapesFrameCount));
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            throw;
        }
    }

    /// <summary>
    /// Interrupts and plays the command animation id. ultimate true selects
    /// COMMAND_ANIMATION_ULTIMATE, after which this method, Interrupt and InterruptAndAppend all
    /// return early until the body state leaves it; false selects COMMAND_ANIMATION_MIXED_FACE,
    /// which later interrupts can still override.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.InterruptAndPlayDelegate))]
    public static void InterruptAndPlay(int id, bool ultimate)
    {
        try
        {
            NativeApiCommon.CheckInstance();
            CharacterData characterData = SceneLoop.INSTANCE.sceneData.characterData;
            Debug.Log($"Unity: InterruptAndPlay: {id}, ultimate: {ultimate}, " +
                      $"current state: {characterData.animationData.bodyBufferState}, " +
                      $"current time: {Time.realtimeSinceStartup:f4}");
            if (characterData.animationData.bodyBufferState == CharacterAnimationData.CharacterAnimationBufferState.COMMAND_ANIMATION_ULTIMATE)
            {
                Debug.Log($"Unity: Cancelled run command {id} because character is in state {characterData.animationData.bodyBufferState}");
                return;
            }

            AICharacterController.InterruptAndPlay(characterData, id, ultimate
                ? CharacterAnimationData.CharacterAnimationBufferState.COMMAND_ANIMATION_ULTIMATE
                : CharacterAnimationData.CharacterAnimationBufferState.COMMAND_ANIMATION_MIXED_FACE);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            throw;
        }
    }

    /// <summary>
    /// Releases the pins of the start-frames and blend shapes buffers. Free zeroes the stored
    /// handle, so IsAllocated is false afterwards and a second call, or a call before either buffer
    /// was created, does nothing.
    /// </summary>
    public static void FreeGCHangles()
    {
        if (GET_START_THREE_FRAMES_BUFFER_HANDLE.IsAllocated)
        {
            GET_START_THREE_FRAMES_BUFFER_HANDLE.Free();
        }

        if (GET_TWO_BLENDSHAPES_FRAMES_BUFFER_HANDLE.IsAllocated)
        {
            GET_TWO_BLENDSHAPES_FRAMES_BUFFER_HANDLE.Free();
        }
    }

    /// <summary>
    /// Returns starting frame (inclusive) of the idle backward cycle delayed by delayInSec.
    /// </summary>
    public static int GetIdleFrameIndex(float delayInSec, int idleBufferLength, int jobIdleBufferLength, int frameLength)
    {
        // Buffer lengths are counted in floats, so dividing by frameLength * FPS gives seconds:
        // with idleBufferLength 900, frameLength 3 and FPS taken as 30, the idle cycle lasts 900 /
        // 90 = 10 s.
        float idleBufferDuration = idleBufferLength / (1f * frameLength * CharacterAnimationData.FPS);
        // Wraps the delay into one cycle, so 12 s becomes 2 s; for non-negative delays this keeps
        // the offset added below under one buffer length.
        delayInSec = delayInSec % idleBufferDuration;
        // Starts jobIdleBufferLength floats before the buffer end, moves forward by the delay
        // converted to floats and wraps: with jobIdleBufferLength 90, (900 - 90 + 2 * 30 * 3) %
        // 900 = 990 % 900 = 90. The int cast truncates any fractional position.
        return (int) ((idleBufferLength - jobIdleBufferLength +  delayInSec * CharacterAnimationData.FPS * frameLength) % idleBufferLength);
    }

    /// <summary>
    /// Views the host's samples in place: ConvertExistingDataToNativeArray copies nothing and
    /// Allocator.None means the array neither owns nor frees the memory, so anything keeping the
    /// samples past this call relies on the host buffer staying alive. An audioLength of 0 or less
    /// returns AIAudioData.EMPTY without touching the pointer.
    /// </summary>
    private static unsafe AIAudioData CreateAIAudioData(IntPtr audio, int audioLength, int sampleRate)
    {
        if (audioLength > 0)
        {
            NativeArray<float> audioSamples = NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<float>(audio.ToPointer(), audioLength, Allocator.None);
            return new AIAudioData
            {
                audioSamples = audioSamples,
                sampleRate = sampleRate
            };
        }

        return AIAudioData.EMPTY;
    }

    /// <summary>
    /// Same in-place view for face weights, laid out as framesCount rows of BLEND_SHAPES_COUNT
    /// floats, so 10 frames cover 10 * BLEND_SHAPES_COUNT floats. framesCount of 0 or less returns
    /// AIBlendShapesData.EMPTY.
    /// </summary>
    private static unsafe AIBlendShapesData CreateAIBlendShapesData(IntPtr blendShapesWeigths, int framesCount)
    {
        if (framesCount > 0)
        {
            NativeArray<float> animationWeights =
                NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<float>(blendShapesWeigths.ToPointer(), framesCount * CharacterAnimationData.BLEND_SHAPES_COUNT,
                    Allocator.None);
            return new AIBlendShapesData
            {
                weights = animationWeights,
                frameCount = framesCount
            };
        }

        return AIBlendShapesData.EMPTY;
    }

    /// <summary>
    /// Wraps the body frames as two in-place views sized from the character's per-frame lengths:
    /// framesCount * PositionsFrameLength floats of positions and framesCount *
    /// RotationsFrameLength floats of rotations. framesCount 0 yields two zero-length views.
    /// </summary>
    private static unsafe AIAnimationData CreateAIAnimationData(CharacterAnimationData characterAnimationData, IntPtr positions, IntPtr rotations,
        int framesCount)
    {
        int positionsLength = framesCount * characterAnimationData.PositionsFrameLength;
        int rotationsLength = framesCount * characterAnimationData.RotationsFrameLength;

        NativeArray<float> animationBonePositions = NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<float>(
            positions.ToPointer(), positionsLength, Allocator.None);
        NativeArray<float> animationBoneRotations = NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<float>(
            rotations.ToPointer(), rotationsLength, Allocator.None);

        return new AIAnimationData
        {
            positions = animationBonePositions,
            rotations = animationBoneRotations,
            framesCount = framesCount,
        };
    }

    /// <summary>
    /// Computes where the character should look: a point one scaled step from the head towards the
    /// camera, flattened onto the horizontal plane and converted to AI space. A missing main camera
    /// throws, which is logged and rethrown.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.GetCameraPositionDelegate))]
    public static HostNativeAPI.SharedVector3 GetGazePos()
    {
        try
        {
            NativeApiCommon.CheckInstance();
            SceneData sceneData = SceneLoop.INSTANCE.sceneData;
            Camera mainCamera = sceneData.mainCamera;
            if (mainCamera == null)
            {
                throw new Exception("GetCameraPosition failed. Camera is null");
            }

            CharacterAnimationData animationData = sceneData.characterData.animationData;
            Transform mainCameraTransform = mainCamera.transform;
            Vector3 cameraForward = mainCameraTransform.forward;
            cameraForward = new Vector3(cameraForward.x, 0, cameraForward.z);
            cameraForward = cameraForward.normalized;
            // targetBones[0] is taken as the head position.
            Vector3 actualHeadPos = animationData.bonesMapping.targetBones[0].position;
            // Heights are dropped from both head and camera, so the gaze offset is purely
            // horizontal.
            actualHeadPos = new Vector3(actualHeadPos.x, 0, actualHeadPos.z);
            Vector3 cameraPos = mainCameraTransform.position;
            cameraPos = new Vector3(cameraPos.x, 0, cameraPos.z);
            // Points from the camera to the head; if both share the same x and z, normalized
            // returns the zero vector and the gaze point falls on the head itself.
            Vector3 directionToCamera = (actualHeadPos - cameraPos).normalized;
            Vector3 aiHeadPos = actualHeadPos;
            // Component-wise scale by positionScale, so the step length follows the character's
            // scale on each axis.
            directionToCamera.Scale(animationData.positionScale);
            // Subtracting moves from the head towards the camera: head (0, 0, 2), camera (0, 0, 0)
            // and unit scale give direction (0, 0, 1) and a world gaze point of (0, 0, 1) before
            // conversion.
            Vector3 gazePos = AICharacterController.WorldPosToAISpacePos(aiHeadPos - directionToCamera, animationData);
            HostNativeAPI.SharedVector3 sharedGazePos =  new HostNativeAPI.SharedVector3
            {
                x = gazePos.x,
                y = gazePos.y,
                z = gazePos.z
            };
            return sharedGazePos;
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            throw;
        }
    }

    /// <summary>
    /// Switches the active camera; unlike most scene callbacks it swallows exceptions, so a failure
    /// is only logged and the host gets no exception.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.ChangeActiveCameraDelegate))]
    public static void ChangeActiveCamera(int cameraIndex)
    {
        try
        {
            NativeApiCommon.CheckInstance();
            SceneLoop.ChangeActiveCamera(SceneLoop.INSTANCE.sceneData, cameraIndex, false);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    /// <summary>
    /// Applies a reduced render profile, enabled when the int flag is nonzero. It skips the
    /// CheckInstance call the scene callbacks make.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.SetReducedRenderProfileDelegate))]
    public static void SetReducedRenderProfile(int enabled, float renderScale, int frameRate)
    {
        try
        {
            RenderProfileController.SetReduced(enabled != 0, renderScale, frameRate);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    /// <summary>
    /// Treats any nonzero int as true, like SetReducedRenderProfile; errors are logged and
    /// swallowed.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.SetLowPowerModeDelegate))]
    public static void SetLowPowerMode(int enabled, int frameRate)
    {
        try
        {
            NativeApiCommon.CheckInstance();
            PowerModeController.SetLowPowerMode(enabled != 0, frameRate);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    
    /// <summary>
    /// Hands the character to AICharacterController.StartReviewPlayback; StopReview below mirrors
    /// it with StopReviewPlayback.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.StartReviewDelegate))]
    public static void StartReview()
    {
        try
        {
            NativeApiCommon.CheckInstance();
            Debug.Log("Unity: Start review");
            AICharacterController.StartReviewPlayback(SceneLoop.INSTANCE.sceneData.characterData);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            throw;
        }
    }
    
    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.StopReviewDelegate))]
    public static void StopReview()
    {
        try
        {
            NativeApiCommon.CheckInstance();
            Debug.Log("Unity: Stop review");
            AICharacterController.StopReviewPlayback(SceneLoop.INSTANCE.sceneData.characterData);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            throw;
        }
    }
    
    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.SetReviewProgressDelegate))] 
    public static void SetReviewProgress(float progress)
    {
        try
        {
            NativeApiCommon.CheckInstance();
            SceneData sceneData = SceneLoop.INSTANCE.sceneData;
            sceneData.reviewModeData.reviewPlaybackProgress = progress;
            sceneData.reviewModeData.reviewPlaybackPaused = true; // pause while setting user progress
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            throw;
        }
    }
    
    /// <summary>
    /// Clears the pause flag that SetReviewProgress and PauseReview set.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.PlayReviewDelegate))]
    public static void PlayReview()
    {
        try
        {
            NativeApiCommon.CheckInstance();
            SceneData sceneData = SceneLoop.INSTANCE.sceneData;
            sceneData.reviewModeData.reviewPlaybackPaused = false;
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            throw;
        }
    }
    
    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.PauseReviewDelegate))]
    public static void PauseReview()
    {
        try
        {
            NativeApiCommon.CheckInstance();
            SceneData sceneData = SceneLoop.INSTANCE.sceneData;
            sceneData.reviewModeData.reviewPlaybackPaused = true;
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            throw;
        }
    }

    /// <summary>
    /// Returns a read-only pointer into the reviewAudio list's own storage, to be read together
    /// with GetReviewAudioSamplesCount for its length. Because nothing is copied, the pointer goes
    /// stale if the list is resized or disposed before the host reads it.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.GetReviewAudioSamplesDelegate))]
    public static unsafe IntPtr GetReviewAudioSamples()
    {
        try
        {
            NativeApiCommon.CheckInstance();
            NativeList<float> audioSamples = SceneLoop.INSTANCE.sceneData.characterData.animationData.aiJobData.blendShapesJobData.reviewAudio;
            // Guards the empty list so the log line does not index past the end.
            float lastSample = audioSamples.Length > 0 ? audioSamples[audioSamples.Length - 1] : 0f;
            Debug.Log($"Unity: GetReviewAudioSamples: samplesCount: {audioSamples.Length}, last: {lastSample}");
            return (IntPtr)NativeListUnsafeUtility.GetUnsafeReadOnlyPtr(audioSamples);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            throw;
        }
    }

    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.GetReviewAudioSamplesCountDelegate))]
    public static int GetReviewAudioSamplesCount()
    {
        try
        {
            NativeApiCommon.CheckInstance();
            return SceneLoop.INSTANCE.sceneData.characterData.animationData.aiJobData.blendShapesJobData.reviewAudio.Length;
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            throw;
        }
    }

    /// <summary>
    /// Same pointer-and-count pattern as the audio samples, here for reviewPositions; pair it with
    /// GetReviewPositionsCount.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.GetReviewPositionsDelegate))]
    public static unsafe IntPtr GetReviewPositions()
    {
        try
        {
            NativeApiCommon.CheckInstance();
            CharacterData characterData = SceneLoop.INSTANCE.sceneData.characterData;
            NativeList<float> positions = characterData.animationData.aiJobData.reviewPositions;
            Debug.Log($"Unity: GetReviewPositions: count: {positions.Length}");
            return (IntPtr)NativeListUnsafeUtility.GetUnsafeReadOnlyPtr(positions);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            throw;
        }
    }

    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.GetReviewPositionsCountDelegate))]
    public static int GetReviewPositionsCount()
    {
        try
        {
            NativeApiCommon.CheckInstance();
            return SceneLoop.INSTANCE.sceneData.characterData.animationData.aiJobData.reviewPositions.Length;
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            throw;
        }
    }

    /// <summary>
    /// Same pattern for reviewRotations; pair it with GetReviewRotationsCount.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.GetReviewRotationsDelegate))]
    public static unsafe IntPtr GetReviewRotations()
    {
        try
        {
            NativeApiCommon.CheckInstance();
            CharacterData characterData = SceneLoop.INSTANCE.sceneData.characterData;
            NativeList<float> rotations = characterData.animationData.aiJobData.reviewRotations;
            Debug.Log($"Unity: GetReviewRotations: samplesCount: {rotations.Length}");
            return (IntPtr)NativeListUnsafeUtility.GetUnsafeReadOnlyPtr(rotations);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            throw;
        }
    }

    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.GetReviewRotationsCountDelegate))]
    public static int GetReviewRotationsCount()
    {
        try
        {
            NativeApiCommon.CheckInstance();
            return SceneLoop.INSTANCE.sceneData.characterData.animationData.aiJobData.reviewRotations.Length;
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            throw;
        }
    }
    
    /// <summary>
    /// Returns reviewPlaybackProgress as currently stored in the scene's reviewModeData, including
    /// a value just set by SetReviewProgress.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.GetReviewProgressDelegate))]
    public static float GetReviewProgress()
    {
        try
        {
            NativeApiCommon.CheckInstance();
            SceneData sceneData = SceneLoop.INSTANCE.sceneData;
            return sceneData.reviewModeData.reviewPlaybackProgress;
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            throw;
        }
    }

    /// <summary>
    /// Reads the effect id as an ANSI C string and plays it, passing writeForReviewMode through to
    /// SceneEffectsController. Exceptions are logged and swallowed.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.PlayEffectDelegate))]
    public static void PlayEffect(IntPtr idPtr, bool writeForReviewMode)
    {
        try
        {
            NativeApiCommon.CheckInstance();
            string id = Marshal.PtrToStringAnsi(idPtr);
            Debug.Log($"Unity: PlayEffect '{id}', writeForReviewMode: {writeForReviewMode}");
            SceneEffectsController.PlayEffect(SceneLoop.INSTANCE.sceneData.effectsData, id, writeForReviewMode);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    /// <summary>
    /// Reads the scene id as UTF-8, unlike the ANSI ids of PlayEffect and the inference calls, and
    /// runs without CheckInstance. Any exception returns -1 instead of a progress value.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.GetSceneDownloadProgressDelegate))]
    public static float GetSceneDownloadProgress(IntPtr sceneIdPtr)
    {
        try
        {
            string sceneId = Marshal.PtrToStringUTF8(sceneIdPtr);
            return SceneLoader.GetSceneDownloadProgress(sceneId);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            return -1;
        }
    }

    /// <summary>
    /// Any level above 0 turns all Unity logging on and 0 or below turns it off; there are no finer
    /// levels, and there is no try block.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.SwitchLogLevelDelegate))]
    public static void SwitchLogLevel(int level)
    {
        Debug.unityLogger.logEnabled = level > 0;
    }

    /// <summary>
    /// Shows or hides the frame time counter's GameObject; if no counter is found the call does
    /// nothing.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.SetFrameTimeCounterVisibleDelegate))]
    public static void SetFrameTimeCounterVisible(bool visible)
    {
        try
        {
            FrameTimeCounter frameTimeCounter = FrameTimeCounter.Instance;
            if (frameTimeCounter == null)
            {
                // FindObjectsInactive.Include lets the search find a counter whose GameObject is
                // inactive, as it is after this method has hidden it.
                frameTimeCounter = UnityEngine.Object.FindAnyObjectByType<FrameTimeCounter>(FindObjectsInactive.Include);
            }

            if (frameTimeCounter != null)
            {
                frameTimeCounter.gameObject.SetActive(visible);
            }
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.SetRBFActiveDelegate))]
    public static void SetRBFActive(bool isActive)
    {
        try
        {
            NativeApiCommon.CheckInstance();
            Debug.Log($"Unity: SetRBFActive {isActive}");
            SceneLoop.INSTANCE.sceneData.characterData.animationData.applyRBF = isActive;
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    /// <summary>
    /// Forwards a chunk of streamed speech audio to the animation conversation controller under its
    /// speech id. It checks NativeApp.INSTANCE and its controller instead of calling CheckInstance,
    /// and returns with an error log when either is null.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.AppendInferenceSpeechDelegate))]
    public static unsafe void AppendInferenceSpeech(IntPtr speechIdPtr, IntPtr audioPtr, int audioLength)
    {
        try
        {
            string speechId = Marshal.PtrToStringAnsi(speechIdPtr);
            Debug.Log($"Unity: AppendInferenceSpeech speechId={speechId}, audioLength={audioLength}");

            if (NativeApp.INSTANCE == null)
            {
                Debug.LogError("Unity: NativeApp is not initialized");
                return;
            }

            if (NativeApp.INSTANCE.animationConversationController == null)
            {
                Debug.LogError("Unity: AnimationConversationController is not initialized");
                return;
            }
            
            // ToArray copies the samples into a managed array, so unlike the NativeArray views
            // built elsewhere here, the host may release audioPtr as soon as this returns.
            float[] audioData = NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<float>(
                audioPtr.ToPointer(),
                audioLength,
                Allocator.None).ToArray();

            NativeApp.INSTANCE.animationConversationController.OnRealtimeAudioDelta(speechId, audioData);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    /// <summary>
    /// Marks the stream for speechId as finished; it pairs with the AppendInferenceSpeech chunks
    /// sent under the same id.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.CompleteInferenceSpeechDelegate))]
    public static void CompleteInferenceSpeech(IntPtr speechIdPtr)
    {
        try
        {
            string speechId = Marshal.PtrToStringAnsi(speechIdPtr);
            Debug.Log($"Unity: CompleteInferenceSpeech speechId={speechId}");

            if (NativeApp.INSTANCE == null)
            {
                Debug.LogError("Unity: NativeApp is not initialized");
                return;
            }

            NativeApp.INSTANCE.animationConversationController.OnRealtimeAudioDone(speechId);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    /// <summary>
    /// Interrupts the conversation controller, passing true; exceptions are logged and swallowed.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.InterruptInferenceDelegate))]
    public static void InterruptInference()
    {
        try
        {
            Debug.Log($"Unity: InterruptInference");

            if (NativeApp.INSTANCE == null)
            {
                Debug.LogError("Unity: NativeApp is not initialized");
                return;
            }

            NativeApp.INSTANCE.animationConversationController.Interrupt(true);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    /// <summary>
    /// Logs the four generation settings and passes them unchanged to
    /// NativeApp.ApplyAnimationConfig.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.UpdateAnimationGenerationSettingsDelegate))]
    public static void UpdateAnimationGenerationSettings(int bodyDenoiseSteps, int faceDenoiseSteps, int animationStyle, int faceAnimationStyle)
    {
        try
        {
            Debug.Log($"Unity: UpdateAnimationGenerationSettings " +
                      $"bodyDenoiseSteps: {bodyDenoiseSteps}, " +
                      $"faceDenoiseSteps: {faceDenoiseSteps}, " +
                      $"animationStyle: {animationStyle}, " +
                      $"faceAnimationStyle: {faceAnimationStyle}");
            NativeApp.ApplyAnimationConfig(bodyDenoiseSteps, faceDenoiseSteps, animationStyle, faceAnimationStyle);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }
}
