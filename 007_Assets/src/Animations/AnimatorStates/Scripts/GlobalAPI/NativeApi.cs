using System;

public class NativeApi
{
    public static void SendStartSceneLoaded() {}

    public static void SendCharacterLoaded(string id) {}

    public static void SendCharacterUnloaded(string id) {}

    public static void SendCharacterLoadingFailed(string id, string errorMessage) {}

    public static void SendAnimationIsComplete() {}

    public static void SendAudioIsComplete() {}

    public static void SendCharacterSpeechIsCompleted(string speechId) {}

    public static void SendCharacterSpeechInterrupted(string speechId) {}

    public static void SendVideoFrameRendered(IntPtr nativeTexturePtr, float dt) {}

    public static void SendReviewProgressUpdated(float progress) {}

    public static void SendAnimationEvent(string eventName) {}

    public static void SendBackgroundVisualsChanged() {}

    public static void SendGraphicsApi(string api) {}

    public static void SendSceneVisualStateChanged(string json)
    {
        CharacterVisualStateWindowsBridge.Send(json);
    }

    // API for Native code to give the control
    public static void SetLoadCharacterDelegate(HostNativeAPI.LoadCharacterDelegate cb) {}

    public static void SetUnloadCharacterDelegate(HostNativeAPI.UnloadCharacterDelegate cb) {}

    public static void SetAppendAnimationDataDelegate(HostNativeAPI.AppendAnimationDataDelegate cb) {}

    public static void SetAppendBlendShapesDataDelegate(HostNativeAPI.AppendBlendShapesDataDelegate cb) {}

    public static void SetGetThreeFramesDelegate(HostNativeAPI.GetThreeFramesDelegate cb) {}

    public static void SetGetBindingPoseOffsetsDelegate(HostNativeAPI.GetBindingPoseOffsetsDelegate cb) {}

    public static void SetGetTwoBlendShapesFramesDelegate(HostNativeAPI.GetTwoBlendShapesFramesDelegate cb) {}

    public static void SetPlayCharacterSpeechDelegate(HostNativeAPI.PlayCharacterSpeechDelegate cb) {}

    public static void SetAppendAudioDelegate(HostNativeAPI.AppendAudioDelegate cb) {}

    public static void SetInterruptDelegate(HostNativeAPI.InterruptDelegate cb) {}

    public static void SetInterruptAndAppendDelegate(HostNativeAPI.InterruptAndAppendDelegate cb) {}

    public static void SetChangeActiveCameraDelegate(HostNativeAPI.ChangeActiveCameraDelegate cb) {}

    public static void SetGetCameraPositionDelegate(HostNativeAPI.GetCameraPositionDelegate cb) {}

    public static void SetStartVideoRecordingDelegate(HostNativeAPI.StartVideoRecordingDelegate cb) {}

    public static void SetCancelVideoRecordingDelegate(HostNativeAPI.CancelVideoRecordingDelegate cb) {}

    public static void SetStartOffscreenRenderingDelegate(HostNativeAPI.StartOffscreenRenderingDelegate cb) {}

    public static void SetStopOffscreenRenderingDelegate(HostNativeAPI.StopOffscreenRenderingDelegate cb) {}

    public static void SetSetLowPowerModeDelegate(HostNativeAPI.SetLowPowerModeDelegate cb) {}

    public static void SetFreeRenderTextureDelegate(HostNativeAPI.FreeRenderTextureDelegate cb) {}

    public static void SetStartReviewDelegate(HostNativeAPI.StartReviewDelegate cb) {}

    public static void SetStopReviewDelegate(HostNativeAPI.StopReviewDelegate cb) {}

    public static void SetSetReviewProgressDelegate(HostNativeAPI.SetReviewProgressDelegate cb) {}

    public static void SetPlayReviewDelegate(HostNativeAPI.PlayReviewDelegate cb) {}

    public static void SetPauseReviewDelegate(HostNativeAPI.PauseReviewDelegate cb) {}

    public static void SetGetReviewAudioSamplesDelegate(HostNativeAPI.GetReviewAudioSamplesDelegate cb) {}

    public static void SetGetReviewAudioSamplesCountDelegate(HostNativeAPI.GetReviewAudioSamplesCountDelegate cb) {}

    public static void SetGetReviewPositionsDelegate(HostNativeAPI.GetReviewPositionsDelegate cb) {}

    public static void SetGetReviewPositionsCountDelegate(HostNativeAPI.GetReviewPositionsCountDelegate cb) {}

    public static void SetGetReviewRotationsDelegate(HostNativeAPI.GetReviewRotationsDelegate cb) {}

    public static void SetGetReviewRotationsCountDelegate(HostNativeAPI.GetReviewRotationsCountDelegate cb) {}

    public static void SetGetReviewProgressDelegate(HostNativeAPI.GetReviewProgressDelegate cb) {}

    public static void SetPlayEffectDelegate(HostNativeAPI.PlayEffectDelegate cb) {}

    public static void SetSetRemoteAssetBundlesURLDelegate(HostNativeAPI.SetRemoteAssetBundlesURLDelegate cb) {}

    public static void SetGetSceneDownloadProgressDelegate(HostNativeAPI.GetSceneDownloadProgressDelegate cb) {}

    public static void SetInterruptAndPlayDelegate(HostNativeAPI.InterruptAndPlayDelegate cb) {}

    public static void SetSwitchLogLevelDelegate(HostNativeAPI.SwitchLogLevelDelegate cb) {}

    public static void SetSetFrameTimeCounterVisibleDelegate(HostNativeAPI.SetFrameTimeCounterVisibleDelegate cb) {}

    public static void SetSetRBFActiveDelegate(HostNativeAPI.SetRBFActiveDelegate cb) {}

    public static void SetAppendInferenceSpeechDelegate(HostNativeAPI.AppendInferenceSpeechDelegate cb) {}

    public static void SetCompleteInferenceSpeechDelegate(HostNativeAPI.CompleteInferenceSpeechDelegate cb) {}

    public static void SetInterruptInferenceDelegate(HostNativeAPI.InterruptInferenceDelegate cb) {}

    // Send batch of audio
    public static void SendInferenceAudioBatch(System.IntPtr audio, int audioLength, bool isFirst) {}

    // Interrupt audio
    public static void SendInferenceAudioInterrupt() {}

    public static void SetUpdateAnimationGenerationSettingsDelegate(HostNativeAPI.UpdateAnimationGenerationSettingsDelegate cb) {}

    public static void SetSetDanceModeDelegate(HostNativeAPI.SetDanceModeDelegate cb) {}

    public static void SetSubmitMusicAudioDelegate(HostNativeAPI.SubmitMusicAudioDelegate cb) {}

    public static void SetSetReducedRenderProfileDelegate(HostNativeAPI.SetReducedRenderProfileDelegate cb) {}
}
