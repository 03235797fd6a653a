/*
 * Acts as a two-way bridge between this program and a native host, held entirely in static state.
 * In one direction, the Set...Delegate methods store host callbacks in HostDelegates, keyed by
 * each callback's runtime delegate type, so each HostNativeAPI delegate type holds at most one
 * callback and a later set replaces the earlier one. In the other direction, each Send... method
 * passes its own name (via nameof) and its arguments to SendToHost, which raises HostNotified
 * synchronously for whatever subscribers are attached. No call order is enforced: sends made
 * before anyone subscribes are dropped, and delegates can be set at any time.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// All members are static, so every caller in the process shares the same dictionary and event.
/// </summary>
public class NativeApi
{
    // The host's side: the delegates handed to it (by delegate type) and the notifications sent to it
    public static readonly Dictionary<Type, Delegate> HostDelegates = new Dictionary<Type, Delegate>();
    /// <summary>
    /// Subscribers receive the sending method's name and the argument array; value-type arguments
    /// such as float, bool and IntPtr arrive boxed inside that array.
    /// </summary>
    public static event Action<string, object[]> HostNotified;

    /// <summary>
    /// The key is the concrete delegate type from cb.GetType(), so passing a
    /// HostNativeAPI.InterruptDelegate twice keeps only the second. A null cb throws
    /// NullReferenceException before the dictionary is touched.
    /// </summary>
    public static void SetHostDelegate(Delegate cb) { HostDelegates[cb.GetType()] = cb; }

    /// <summary>
    /// With no subscribers, the null-conditional call does nothing, so the message is lost rather
    /// than queued. With no extra arguments, params yields an empty array, not null. Exceptions
    /// thrown by subscribers propagate back to the Send... caller.
    /// </summary>
    public static void SendToHost(string name, params object[] args) { HostNotified?.Invoke(name, args); }

    /// <summary>
    /// The notification name is the method's own name, for example "SendStartSceneLoaded", so
    /// renaming a Send method changes the string that subscribers match on.
    /// </summary>
    public static void SendStartSceneLoaded() { SendToHost(nameof(SendStartSceneLoaded)); }

    public static void SendCharacterLoaded(string id) { SendToHost(nameof(SendCharacterLoaded), id); }

    public static void SendCharacterUnloaded(string id) { SendToHost(nameof(SendCharacterUnloaded), id); }

    /// <summary>
    /// Arguments arrive in declaration order: index 0 is id and index 1 is errorMessage.
    /// </summary>
    public static void SendCharacterLoadingFailed(string id, string errorMessage) { SendToHost(nameof(SendCharacterLoadingFailed), id, errorMessage); }

    public static void SendAnimationIsComplete() { SendToHost(nameof(SendAnimationIsComplete)); }

    public static void SendAudioIsComplete() { SendToHost(nameof(SendAudioIsComplete)); }

    /// <summary>
    /// Completion and interruption both carry a single speechId, so subscribers tell them apart
    /// only by the name string.
    /// </summary>
    public static void SendCharacterSpeechIsCompleted(string speechId) { SendToHost(nameof(SendCharacterSpeechIsCompleted), speechId); }

    public static void SendCharacterSpeechInterrupted(string speechId) { SendToHost(nameof(SendCharacterSpeechInterrupted), speechId); }

    /// <summary>
    /// The texture pointer is forwarded as a plain value; nothing here reads, owns or frees it. dt
    /// arrives boxed as a float at index 1.
    /// </summary>
    public static void SendVideoFrameRendered(IntPtr nativeTexturePtr, float dt) { SendToHost(nameof(SendVideoFrameRendered), nativeTexturePtr, dt); }

    /// <summary>
    /// progress is forwarded unchanged; no range check is made here.
    /// </summary>
    public static void SendReviewProgressUpdated(float progress) { SendToHost(nameof(SendReviewProgressUpdated), progress); }

    public static void SendAnimationEvent(string eventName) { SendToHost(nameof(SendAnimationEvent), eventName); }

    public static void SendBackgroundVisualsChanged() { SendToHost(nameof(SendBackgroundVisualsChanged)); }

    public static void SendGraphicsApi(string api) { SendToHost(nameof(SendGraphicsApi), api); }

    public static void SendSceneVisualStateChanged(string json)
    {
        // The bridge is called first, so it sees the JSON before event subscribers do; if it
        // throws, HostNotified is not raised for this change.
        CharacterVisualStateWindowsBridge.Send(json);
        SendToHost(nameof(SendSceneVisualStateChanged), json);
    }

    // API for Native code to give the control
    public static void SetLoadCharacterDelegate(HostNativeAPI.LoadCharacterDelegate cb) { SetHostDelegate(cb); }

    /// <summary>
    /// Each setter below narrows SetHostDelegate to one HostNativeAPI delegate type, so the stored
    /// key is exactly that type and a lookup of typeof(HostNativeAPI.UnloadCharacterDelegate) in
    /// HostDelegates finds it.
    /// </summary>
    public static void SetUnloadCharacterDelegate(HostNativeAPI.UnloadCharacterDelegate cb) { SetHostDelegate(cb); }

    public static void SetAppendAnimationDataDelegate(HostNativeAPI.AppendAnimationDataDelegate cb) { SetHostDelegate(cb); }

    public static void SetAppendBlendShapesDataDelegate(HostNativeAPI.AppendBlendShapesDataDelegate cb) { SetHostDelegate(cb); }

    public static void SetGetThreeFramesDelegate(HostNativeAPI.GetThreeFramesDelegate cb) { SetHostDelegate(cb); }

    public static void SetGetBindingPoseOffsetsDelegate(HostNativeAPI.GetBindingPoseOffsetsDelegate cb) { SetHostDelegate(cb); }

    public static void SetGetTwoBlendShapesFramesDelegate(HostNativeAPI.GetTwoBlendShapesFramesDelegate cb) { SetHostDelegate(cb); }

    public static void SetPlayCharacterSpeechDelegate(HostNativeAPI.PlayCharacterSpeechDelegate cb) { SetHostDelegate(cb); }

    public static void SetAppendAudioDelegate(HostNativeAPI.AppendAudioDelegate cb) { SetHostDelegate(cb); }

    public static void SetInterruptDelegate(HostNativeAPI.InterruptDelegate cb) { SetHostDelegate(cb); }

    public static void SetInterruptAndAppendDelegate(HostNativeAPI.InterruptAndAppendDelegate cb) { SetHostDelegate(cb); }

    public static void SetChangeActiveCameraDelegate(HostNativeAPI.ChangeActiveCameraDelegate cb) { SetHostDelegate(cb); }

    public static void SetGetCameraPositionDelegate(HostNativeAPI.GetCameraPositionDelegate cb) { SetHostDelegate(cb); }

    public static void SetStartVideoRecordingDelegate(HostNativeAPI.StartVideoRecordingDelegate cb) { SetHostDelegate(cb); }

    public static void SetCancelVideoRecordingDelegate(HostNativeAPI.CancelVideoRecordingDelegate cb) { SetHostDelegate(cb); }

    public static void SetStartOffscreenRenderingDelegate(HostNativeAPI.StartOffscreenRenderingDelegate cb) { SetHostDelegate(cb); }

    public static void SetStopOffscreenRenderingDelegate(HostNativeAPI.StopOffscreenRenderingDelegate cb) { SetHostDelegate(cb); }

    /// <summary>
    /// The doubled Set is part of the name: the stored key is
    /// HostNativeAPI.SetLowPowerModeDelegate.
    /// </summary>
    public static void SetSetLowPowerModeDelegate(HostNativeAPI.SetLowPowerModeDelegate cb) { SetHostDelegate(cb); }

    public static void SetFreeRenderTextureDelegate(HostNativeAPI.FreeRenderTextureDelegate cb) { SetHostDelegate(cb); }

    public static void SetStartReviewDelegate(HostNativeAPI.StartReviewDelegate cb) { SetHostDelegate(cb); }

    public static void SetStopReviewDelegate(HostNativeAPI.StopReviewDelegate cb) { SetHostDelegate(cb); }

    public static void SetSetReviewProgressDelegate(HostNativeAPI.SetReviewProgressDelegate cb) { SetHostDelegate(cb); }

    public static void SetPlayReviewDelegate(HostNativeAPI.PlayReviewDelegate cb) { SetHostDelegate(cb); }

    public static void SetPauseReviewDelegate(HostNativeAPI.PauseReviewDelegate cb) { SetHostDelegate(cb); }

    public static void SetGetReviewAudioSamplesDelegate(HostNativeAPI.GetReviewAudioSamplesDelegate cb) { SetHostDelegate(cb); }

    public static void SetGetReviewAudioSamplesCountDelegate(HostNativeAPI.GetReviewAudioSamplesCountDelegate cb) { SetHostDelegate(cb); }

    public static void SetGetReviewPositionsDelegate(HostNativeAPI.GetReviewPositionsDelegate cb) { SetHostDelegate(cb); }

    public static void SetGetReviewPositionsCountDelegate(HostNativeAPI.GetReviewPositionsCountDelegate cb) { SetHostDelegate(cb); }

    public static void SetGetReviewRotationsDelegate(HostNativeAPI.GetReviewRotationsDelegate cb) { SetHostDelegate(cb); }

    public static void SetGetReviewRotationsCountDelegate(HostNativeAPI.GetReviewRotationsCountDelegate cb) { SetHostDelegate(cb); }

    public static void SetGetReviewProgressDelegate(HostNativeAPI.GetReviewProgressDelegate cb) { SetHostDelegate(cb); }

    public static void SetPlayEffectDelegate(HostNativeAPI.PlayEffectDelegate cb) { SetHostDelegate(cb); }

    public static void SetSetRemoteAssetBundlesURLDelegate(HostNativeAPI.SetRemoteAssetBundlesURLDelegate cb) { SetHostDelegate(cb); }

    public static void SetGetSceneDownloadProgressDelegate(HostNativeAPI.GetSceneDownloadProgressDelegate cb) { SetHostDelegate(cb); }

    public static void SetInterruptAndPlayDelegate(HostNativeAPI.InterruptAndPlayDelegate cb) { SetHostDelegate(cb); }

    public static void SetSwitchLogLevelDelegate(HostNativeAPI.SwitchLogLevelDelegate cb) { SetHostDelegate(cb); }

    public static void SetSetFrameTimeCounterVisibleDelegate(HostNativeAPI.SetFrameTimeCounterVisibleDelegate cb) { SetHostDelegate(cb); }

    public static void SetSetRBFActiveDelegate(HostNativeAPI.SetRBFActiveDelegate cb) { SetHostDelegate(cb); }

    public static void SetAppendInferenceSpeechDelegate(HostNativeAPI.AppendInferenceSpeechDelegate cb) { SetHostDelegate(cb); }

    public static void SetCompleteInferenceSpeechDelegate(HostNativeAPI.CompleteInferenceSpeechDelegate cb) { SetHostDelegate(cb); }

    /// <summary>
    /// The three inference setters store separate entries, because each uses a distinct delegate
    /// type, so setting one never overwrites another.
    /// </summary>
    public static void SetInterruptInferenceDelegate(HostNativeAPI.InterruptInferenceDelegate cb) { SetHostDelegate(cb); }

    // Send batch of audio
    public static void SendInferenceAudioBatch(System.IntPtr audio, int audioLength, bool isFirst) { SendToHost(nameof(SendInferenceAudioBatch), audio, audioLength, isFirst); }

    // Interrupt audio
    public static void SendInferenceAudioInterrupt() { SendToHost(nameof(SendInferenceAudioInterrupt)); }

    public static void SetUpdateAnimationGenerationSettingsDelegate(HostNativeAPI.UpdateAnimationGenerationSettingsDelegate cb) { SetHostDelegate(cb); }

    public static void SetSetDanceModeDelegate(HostNativeAPI.SetDanceModeDelegate cb) { SetHostDelegate(cb); }

    public static void SetSubmitMusicAudioDelegate(HostNativeAPI.SubmitMusicAudioDelegate cb) { SetHostDelegate(cb); }

    /// <summary>
    /// As with every setter here, calling this again replaces the previously stored
    /// SetReducedRenderProfileDelegate, and passing null throws instead of clearing the entry.
    /// </summary>
    public static void SetSetReducedRenderProfileDelegate(HostNativeAPI.SetReducedRenderProfileDelegate cb) { SetHostDelegate(cb); }
}
