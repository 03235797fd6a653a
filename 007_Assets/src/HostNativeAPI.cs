/*
 * Declares the interface between managed code and the native host. It holds a three-float struct
 * and the delegate signatures for calls across the boundary, covering animation, audio and speech
 * streaming, camera, review playback, rendering, recording and settings. The attribute ties the
 * class to the header name NativeCallProxy.h. Buffers and strings cross as IntPtr, with element or
 * frame counts passed as separate integers. The class has no behavior of its own.
 */
using System;

[NativeApi("NativeCallProxy.h")]
public class HostNativeAPI
{
    /// <summary>
    /// Three public float fields in declaration order, which C# lays out sequentially, matching a C
    /// struct of three floats; GetCameraPositionDelegate returns it by value.
    /// </summary>
    public struct SharedVector3
    {
        public float x;
        public float y;
        public float z;
    }

    /// <summary>
    /// The raw pointers carry no length of their own, so framesCount is the only size information
    /// the receiver gets.
    /// </summary>
    public delegate void AppendAnimationDataDelegate(IntPtr positions, IntPtr rotations, int framesCount);
    public delegate void AppendAudioDelegate(IntPtr audio, int audioLength);
    public delegate void AppendBlendShapesDataDelegate(IntPtr blendShapesWeights, int framesCount);
    public delegate void AppendInferenceSpeechDelegate(IntPtr speechId, IntPtr audio, int audioLength);
    public delegate void CancelVideoRecordingDelegate();
    public delegate void ChangeActiveCameraDelegate(int cameraIndex);
    public delegate void CompleteInferenceSpeechDelegate(IntPtr speechId);
    public delegate void FreeRenderTextureDelegate();
    /// <summary>
    /// Getters return a bare pointer, and several have a separate count getter (review audio
    /// samples, positions, rotations) that must be read to know how much to copy.
    /// </summary>
    public delegate IntPtr GetBindingPoseOffsetsDelegate();
    public delegate SharedVector3 GetCameraPositionDelegate();
    public delegate int GetReviewAudioSamplesCountDelegate();
    public delegate IntPtr GetReviewAudioSamplesDelegate();
    public delegate int GetReviewPositionsCountDelegate();
    public delegate IntPtr GetReviewPositionsDelegate();
    public delegate float GetReviewProgressDelegate();
    public delegate int GetReviewRotationsCountDelegate();
    public delegate IntPtr GetReviewRotationsDelegate();
    /// <summary>
    /// The scene id crosses as a string pointer, and the result is a float progress value.
    /// </summary>
    public delegate float GetSceneDownloadProgressDelegate(IntPtr sceneId);
    public delegate IntPtr GetTargetThreeFramesDelegate();
    public delegate IntPtr GetThreeFramesDelegate(float delayInSec);
    public delegate IntPtr GetTwoBlendShapesFramesDelegate(float delayInSec);
    /// <summary>
    /// Body frames and blend-shape frames have separate counts, so the two streams may differ in
    /// length.
    /// </summary>
    public delegate void InterruptAndAppendDelegate(IntPtr positions, IntPtr rotations, int framesCount, IntPtr blendShapesWeights, int blendShapesFrameCount);
    public delegate void InterruptAndPlayDelegate(int animationId, bool ultimate);
    public delegate void InterruptDelegate();
    public delegate void InterruptInferenceDelegate();
    public delegate void LoadCharacterDelegate(IntPtr id, IntPtr config);
    public delegate void PauseReviewDelegate();
    /// <summary>
    /// One call carries audio with its sample rate, body animation, blend shapes and emotions;
    /// emotions and emotionActivationTimes share the single emotionsCount.
    /// </summary>
    public delegate void PlayCharacterSpeechDelegate(IntPtr audio, int audioLength, int sampleRate, IntPtr positions, IntPtr rotations, int framesCount, IntPtr blendShapesWeights, int blendShapesFrameCount, IntPtr emotions, IntPtr emotionActivationTimes, int emotionsCount);
    public delegate void PlayEffectDelegate(IntPtr id, bool writeToReview);
    public delegate void PlayReviewDelegate();
    public delegate void SetDanceModeDelegate(bool enabled);
    public delegate void SetFrameTimeCounterVisibleDelegate(bool visible);
    /// <summary>
    /// Here the enabled flag is an int rather than a bool, as in SetReducedRenderProfileDelegate,
    /// while the other toggles use bool.
    /// </summary>
    public delegate void SetLowPowerModeDelegate(int enabled, int frameRate);
    public delegate void SetRBFActiveDelegate(bool isActive);
    public delegate void SetReducedRenderProfileDelegate(int enabled, float renderScale, int frameRate);
    public delegate void SetRemoteAssetBundlesURLDelegate(IntPtr url);
    public delegate void SetReviewProgressDelegate(float progress);
    public delegate void StartOffscreenRenderingDelegate(int width, int height, int expectedFPS);
    public delegate void StartReviewDelegate();
    /// <summary>
    /// Recording takes a duration in float seconds along with the output size and expected frame
    /// rate.
    /// </summary>
    public delegate void StartVideoRecordingDelegate(float duration, int width, int height, int expectedFPS);
    public delegate void StopOffscreenRenderingDelegate();
    public delegate void StopReviewDelegate();
    public delegate void SubmitMusicAudioDelegate(IntPtr samples, int samplesLength, int sampleRate);
    public delegate void SwitchLogLevelDelegate(int level);
    public delegate void UnloadCharacterDelegate();
    public delegate void UpdateAnimationGenerationSettingsDelegate(int bodyDenoiseSteps, int faceDenoiseSteps, int animationStyle, int faceAnimationStyle);
}
