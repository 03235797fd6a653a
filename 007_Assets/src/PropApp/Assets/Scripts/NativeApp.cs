/*
 * Bridges the native host app and the Unity scene. Awake registers static callbacks with NativeApi
 * for character loading, animation, speech, cameras, recording, review and audio, and then
 * publishes the component as INSTANCE, through which those static callbacks reach the scene.
 * Before a character load, the launch config is parsed, any running conversation is stopped and
 * the frame handler is detached from the old camera; scene loader events then come back through
 * ISceneLoaderListener and are reported to the host. Video recording and offscreen rendering share
 * one VideoRecordingCamera on the scene's main camera, and its rendered frames are forwarded to
 * the host as native texture pointers. Animation config from the launch configuration is applied
 * to a lazily created generation settings object once the models are loaded.
 */
using System;
using System.Runtime.InteropServices;
using AOT;
using UnityEngine;
using static HostNativeAPI;
using TalkingHead.Plugin;

/// <summary>
/// Static callbacks from the host reach instance state through INSTANCE, so they depend on this
/// component having run Awake.
/// </summary>
public class NativeApp : MonoBehaviour, ISceneLoaderListener
{
    public static NativeApp INSTANCE;
    public AnimationConversationController animationConversationController;
    public SceneLoader sceneLoader;
    /// <summary>
    /// Shared across all calls. It is created on the first successful TryGetGenerationSettings and
    /// kept, so later ApplyAnimationConfig calls edit the same object.
    /// </summary>
    private static AnimationGenerationSettings animationGenerationSettings;

    void Awake()
    {
        //frame rate
        Application.targetFrameRate = 30;
        
        PerformanceTracerProvider.Initialize();
        
        // Each delegate is handed to native code. The targets are static methods marked
        // MonoPInvokeCallback so they can be invoked from native code under AOT compilation.
        NativeApi.SetLoadCharacterDelegate(new LoadCharacterDelegate(LoadCharacter));
        NativeApi.SetUnloadCharacterDelegate(new UnloadCharacterDelegate(UnloadCharacter));

        NativeApi.SetAppendAnimationDataDelegate(
            new AppendAnimationDataDelegate(NativeApiDelegateImpl.AppendAnimationData));

        NativeApi.SetAppendBlendShapesDataDelegate(
            new AppendBlendShapesDataDelegate(NativeApiDelegateImpl.AppendBlendShapesData));

        NativeApi.SetPlayCharacterSpeechDelegate(
            new PlayCharacterSpeechDelegate(NativeApiDelegateImpl.PlayCharacterSpeech));

        NativeApi.SetGetThreeFramesDelegate(new GetThreeFramesDelegate(NativeApiDelegateImpl.GetThreeFrames));
        NativeApi.SetGetTwoBlendShapesFramesDelegate(new GetTwoBlendShapesFramesDelegate(
            NativeApiDelegateImpl.GetTwoBlendShapesFrames));
        NativeApi.SetGetBindingPoseOffsetsDelegate(
            new GetBindingPoseOffsetsDelegate(NativeApiDelegateImpl.GetBindingPoseOffsets));
        NativeApi.SetAppendAudioDelegate(new AppendAudioDelegate(NativeApiDelegateImpl.AppendAudio));

        NativeApi.SetInterruptDelegate(new InterruptDelegate(NativeApiDelegateImpl.Interrupt));
        NativeApi.SetInterruptAndAppendDelegate(
            new InterruptAndAppendDelegate(NativeApiDelegateImpl.InterruptAndAppend));
        NativeApi.SetInterruptAndPlayDelegate(new InterruptAndPlayDelegate(NativeApiDelegateImpl.InterruptAndPlay));

        NativeApi.SetGetCameraPositionDelegate(new GetCameraPositionDelegate(NativeApiDelegateImpl.GetGazePos));
        NativeApi.SetChangeActiveCameraDelegate(new ChangeActiveCameraDelegate(NativeApiDelegateImpl.ChangeActiveCamera));
        
        NativeApi.SetStartVideoRecordingDelegate(new StartVideoRecordingDelegate(StartVideoRecording));
        NativeApi.SetCancelVideoRecordingDelegate(new CancelVideoRecordingDelegate(CancelVideoRecording));
        NativeApi.SetStartOffscreenRenderingDelegate(new StartOffscreenRenderingDelegate(StartOffscreenRendering));
        NativeApi.SetStopOffscreenRenderingDelegate(new StopOffscreenRenderingDelegate(StopOffscreenRendering));
        NativeApi.SetFreeRenderTextureDelegate(new FreeRenderTextureDelegate(FreeRenderTexture));
        NativeApi.SetSetLowPowerModeDelegate(new SetLowPowerModeDelegate(NativeApiDelegateImpl.SetLowPowerMode));
        NativeApi.SetSetReducedRenderProfileDelegate(new SetReducedRenderProfileDelegate(NativeApiDelegateImpl.SetReducedRenderProfile));
        NativeApi.SetStartReviewDelegate(new StartReviewDelegate(NativeApiDelegateImpl.StartReview));
        NativeApi.SetStopReviewDelegate(new StopReviewDelegate(NativeApiDelegateImpl.StopReview));
        NativeApi.SetSetReviewProgressDelegate(new SetReviewProgressDelegate(NativeApiDelegateImpl.SetReviewProgress));
        NativeApi.SetPauseReviewDelegate(new PauseReviewDelegate(NativeApiDelegateImpl.PauseReview));
        NativeApi.SetPlayReviewDelegate(new PlayReviewDelegate(NativeApiDelegateImpl.PlayReview));
        NativeApi.SetGetReviewAudioSamplesDelegate(new GetReviewAudioSamplesDelegate(NativeApiDelegateImpl.GetReviewAudioSamples));
        NativeApi.SetGetReviewAudioSamplesCountDelegate(new GetReviewAudioSamplesCountDelegate(NativeApiDelegateImpl.GetReviewAudioSamplesCount));
        NativeApi.SetGetReviewPositionsDelegate(new GetReviewPositionsDelegate(NativeApiDelegateImpl.GetReviewPositions));
        NativeApi.SetGetReviewPositionsCountDelegate(new GetReviewPositionsCountDelegate(NativeApiDelegateImpl.GetReviewPositionsCount));
        NativeApi.SetGetReviewRotationsDelegate(new GetReviewRotationsDelegate(NativeApiDelegateImpl.GetReviewRotations));
        NativeApi.SetGetReviewRotationsCountDelegate(new GetReviewRotationsCountDelegate(NativeApiDelegateImpl.GetReviewRotationsCount));
        NativeApi.SetGetReviewProgressDelegate(new GetReviewProgressDelegate(NativeApiDelegateImpl.GetReviewProgress));
        NativeApi.SetSetRemoteAssetBundlesURLDelegate(new SetRemoteAssetBundlesURLDelegate(AssetBundlesUrlController.SetRemoteAssetBundlesURL));
        NativeApi.SetGetSceneDownloadProgressDelegate(new GetSceneDownloadProgressDelegate(NativeApiDelegateImpl.GetSceneDownloadProgress));
        NativeApi.SetPlayEffectDelegate(new PlayEffectDelegate(NativeApiDelegateImpl.PlayEffect));
        NativeApi.SetSwitchLogLevelDelegate(new SwitchLogLevelDelegate(NativeApiDelegateImpl.SwitchLogLevel));
        NativeApi.SetSetFrameTimeCounterVisibleDelegate(new SetFrameTimeCounterVisibleDelegate(NativeApiDelegateImpl.SetFrameTimeCounterVisible));
        NativeApi.SetSetRBFActiveDelegate(new SetRBFActiveDelegate(NativeApiDelegateImpl.SetRBFActive));
        NativeApi.SetAppendInferenceSpeechDelegate(new AppendInferenceSpeechDelegate(NativeApiDelegateImpl.AppendInferenceSpeech));
        NativeApi.SetCompleteInferenceSpeechDelegate(new CompleteInferenceSpeechDelegate(NativeApiDelegateImpl.CompleteInferenceSpeech));
        NativeApi.SetInterruptInferenceDelegate(new InterruptInferenceDelegate(NativeApiDelegateImpl.InterruptInference));
        NativeApi.SetUpdateAnimationGenerationSettingsDelegate(new UpdateAnimationGenerationSettingsDelegate(NativeApiDelegateImpl.UpdateAnimationGenerationSettings));
        NativeApi.SetSetDanceModeDelegate(new SetDanceModeDelegate(BridgeAudioCaptureSource.SetDanceMode));
        NativeApi.SetSubmitMusicAudioDelegate(new SubmitMusicAudioDelegate(BridgeAudioCaptureSource.SubmitMusicAudio));
        
        AnimateAppConfigurator.ANIMATE_APP_TYPE = AnimateAppConfigurator.AnimateAppType.MOBILE;
        
        // Assigned last, after every delegate has been registered; the static callbacks below
        // dereference it to reach instance members.
        INSTANCE = this;
    }

    void OnDestroy()
    {
        // Clears the reference only while it still points to this component, so destroying an
        // older duplicate does not null out a newer INSTANCE.
        if (INSTANCE == this)
        {
            INSTANCE = null;
        }
    }

    [MonoPInvokeCallback(typeof(LoadCharacterDelegate))]
    public static void LoadCharacter(IntPtr characterId, IntPtr config)
    {
        // The config is optional: a zero pointer passes null to Parse. It is parsed before the
        // scene load starts, and OnSceneLoaded later reads LaunchConfiguration.AnimationConfig.
        string configJson = config != IntPtr.Zero ? Marshal.PtrToStringAnsi(config) : null;
        LaunchConfiguration.Parse(configJson);

        // The id is decoded as UTF-8, while the config above is decoded as ANSI.
        var id = Marshal.PtrToStringUTF8(characterId);
        INSTANCE.LoadCharacter(id);
    }

    public void LoadCharacter(string characterId)
    {
        try
        {
            // Both steps look up the current inited scene, so they must run before the new scene
            // load replaces it: the old conversation is interrupted and the frame handler is
            // detached from the old camera.
            StopConversation();
            UnsubscribeFromRecordingCamera();

            Debug.Log("Unity: NativeApp: Load Character");
            // Goes through the static SceneLoader.LoadScene, not the sceneLoader field.
            SceneLoader.LoadScene(characterId);
        }
        catch (Exception e)
        {
            // Exceptions thrown synchronously here are reported to the host as a loading failure
            // for this id instead of propagating back into the native caller.
            Debug.LogError(e);
            NativeApi.SendCharacterLoadingFailed(characterId, e.Message);
        }
    }

    [MonoPInvokeCallback(typeof(UnloadCharacterDelegate))]
    public static void UnloadCharacter()
    {
        try
        {
            // Unlike the instance LoadCharacter, failures here are logged and then rethrown to the
            // caller.
            INSTANCE.UnloadCurrentCharacter();
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            throw;
        }
    }

    public void UnloadCurrentCharacter()
    {
        // Same teardown order as LoadCharacter: the conversation and the frame handler are
        // released while the character scene is still the current inited one.
        StopConversation();
        UnsubscribeFromRecordingCamera();
        sceneLoader.UnloadCharacterScene();
    }
    
    [MonoPInvokeCallback(typeof(StartVideoRecordingDelegate))]
    public static void StartVideoRecording(float duration, int width, int height, int expectedFPS)
    {
        try
        {
            NativeApiCommon.CheckInstance();
            Debug.Log(string.Format("Unity: StartVideoRecording: duration: {0}, width: {1}, height: {2}, expectedFPS: {3}", duration, width, height, expectedFPS));
            
            var recordingCamera = GetRecordingCamera();

			Debug.Log("Unity: StartVideoRecording: recording camera");
            // A finite recording takes the duration. It sets keepRenderingIndefinitely false and
            // adjustTimeScale true, whereas StartOffscreenRendering sets the opposite pair and no
            // duration.
            recordingCamera.videoDuration = duration;
            recordingCamera.videoWidth = width;
            recordingCamera.videoHeight = height;
            recordingCamera.expectedFPS = expectedFPS;
            recordingCamera.keepRenderingIndefinitely = false;
            recordingCamera.adjustTimeScale = true;

            // IsVideoRecording reports this enabled flag, so it also returns true while offscreen
            // rendering is running.
            if (recordingCamera.enabled == false)
            {
                recordingCamera.enabled = true;
            }
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            // Rethrown after logging, whereas the offscreen rendering and FreeRenderTexture
            // callbacks only log.
            throw;
        }
    }
    
    [MonoPInvokeCallback(typeof(CancelVideoRecordingDelegate))]
    public static void CancelVideoRecording()
    {
        try
        {
            Debug.Log("Unity: CancelVideoRecording");
            NativeApiCommon.CheckInstance();

            // Uses FindRecordingCamera rather than GetRecordingCamera, so cancelling never adds
            // the component; when none exists, nothing happens.
            var recordingCamera = FindRecordingCamera();
            if (recordingCamera != null)
            {
                recordingCamera.Cancel();
            }
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            throw;
        }
    }
    
    [MonoPInvokeCallback(typeof(StartOffscreenRenderingDelegate))]
    public static void StartOffscreenRendering(int width, int height, int expectedFPS)
    {
        try
        {
            NativeApiCommon.CheckInstance();
            Debug.Log("Unity: StartOffscreenRendering: width: " + width + ", height: " + height + ", expectedFPS: " + expectedFPS);
            
            var recordingCamera = GetRecordingCamera();
            recordingCamera.videoWidth = width;
            recordingCamera.videoHeight = height;
            recordingCamera.expectedFPS = expectedFPS;
            recordingCamera.keepRenderingIndefinitely = true;
            recordingCamera.adjustTimeScale = false;

            if (recordingCamera.enabled == false)
            {
                recordingCamera.enabled = true;
            }
        }
        catch (Exception e)
        {
            // Exceptions are logged but not rethrown, so the native caller gets no error from this
            // method.
            Debug.LogException(e);
        }
    }
    
    [MonoPInvokeCallback(typeof(StopOffscreenRenderingDelegate))]
    public static void StopOffscreenRendering()
    {
        try
        {
            NativeApiCommon.CheckInstance();
            Debug.Log("Unity: StopOffscreenRendering");
            
            var recordingCamera = FindRecordingCamera();
            if (recordingCamera != null)
            {
                recordingCamera.Cancel();
            }
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }
    
    [MonoPInvokeCallback(typeof(FreeRenderTextureDelegate))]
    public static void FreeRenderTexture()
    {
        try
        {
            NativeApiCommon.CheckInstance();
            FindRecordingCamera().FreeRenderTexture();
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }
    
    /// <summary>
    /// Returns true only when a scene loop exists and its main camera has an enabled
    /// VideoRecordingCamera.
    /// </summary>
    public static bool IsVideoRecording()
    {
        // Checked first because FindRecordingCamera dereferences SceneLoop.INSTANCE without a
        // guard.
        if (SceneLoop.INSTANCE == null)
        {
            return false;
        }
        
        var recordingCamera = FindRecordingCamera();
        
        return recordingCamera != null && recordingCamera.enabled;
    }

    /// <summary>
    /// Interrupts only when a scene is inited and has character data; otherwise it returns without
    /// touching the controller.
    /// </summary>
    private void StopConversation()
    {
        var currentInitedScene = this.sceneLoader.GetCurrentInitedScene();
        if (currentInitedScene == null)
        {
            return;
        }

        if (currentInitedScene.SceneLoop.sceneData.characterData == null)
        {
            return;
        }

        this.animationConversationController.Interrupt(false);
    }
    
    /// <summary>
    /// Returns the component on SceneLoop's main camera, adding it when missing.
    /// SendVideoFrameRendered is subscribed only when the component is added here, so repeated
    /// calls never stack duplicate handlers.
    /// </summary>
    private static VideoRecordingCamera GetRecordingCamera()
    {
        var camera = SceneLoop.INSTANCE.sceneData.mainCamera;
        var recordingCamera = camera.GetComponent<VideoRecordingCamera>();
        if (recordingCamera == null)
        {
            recordingCamera = camera.gameObject.AddComponent<VideoRecordingCamera>();
            recordingCamera.VideoFrameRendered += SendVideoFrameRendered;
        }
        return recordingCamera;
    }
    
    /// <summary>
    /// Finds the camera through the scene loader's current inited scene rather than
    /// SceneLoop.INSTANCE, and returns quietly when there is no scene or no component.
    /// </summary>
    private void UnsubscribeFromRecordingCamera()
    {
        var currentInitedScene = this.sceneLoader.GetCurrentInitedScene();
        if (currentInitedScene == null)
        {
            return;
        }

        var camera = currentInitedScene.SceneLoop.sceneData.mainCamera;
        var recordingCamera = camera.GetComponent<VideoRecordingCamera>();
        if (recordingCamera == null)
        {
            return;
        }

        recordingCamera.VideoFrameRendered -= SendVideoFrameRendered;
    }
    
    private static VideoRecordingCamera FindRecordingCamera()
    {
        return SceneLoop.INSTANCE.sceneData.mainCamera.GetComponent<VideoRecordingCamera>();
    }
    
    /// <summary>
    /// Sends the host the texture's native pointer plus the frame delta time, not pixel data.
    /// </summary>
    private static void SendVideoFrameRendered(RenderTexture renderTexture, float dt)
    {
        NativeApi.SendVideoFrameRendered(renderTexture.GetNativeTexturePtr(), dt);
    }

    /// <summary>
    /// async void: the host is told the start scene has loaded only after the conversation
    /// controller's Init completes.
    /// </summary>
    public async void OnStartSceneInited()
    {
        Debug.Log("Using Unity inference");
        await animationConversationController.Init("");

        NativeApi.SendStartSceneLoaded();
    }

    public void OnSceneLoadingFailed(string id, string errorMessage)
    {
        NativeApi.SendCharacterLoadingFailed(id, errorMessage);
    }

    public void OnSceneLoaded(string id, SceneData sceneData)
    {
        // Animation config is applied only when the controller exists and its models are loaded.
        // An apply error is logged as a warning, and the host is notified of the load either way.
        if (this.animationConversationController != null
            && this.animationConversationController.ModelsLoaded)
        {
            var animationConfig = LaunchConfiguration.AnimationConfig;
            if (animationConfig != null)
            {
                try
                {
                    ApplyAnimationConfig(animationConfig.bodyDenoiseSteps,
                        animationConfig.faceDenoiseSteps,
                        animationConfig.animationStyle,
                        animationConfig.faceAnimationStyle);
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"Unity: ApplyAnimationConfig apply failed, falling back to defaults: {e.Message}");
                }
            }
        }

        NativeApi.SendCharacterLoaded(id);
    }

    public void OnSceneUnloaded(string id)
    {
        NativeApi.SendCharacterUnloaded(id);
    }

    /// <summary>
    /// Configures the animation generation settings from an AnimationConfig; the dominant
    /// style is chosen from the given style weights.
    /// </summary>
    public static void ApplyAnimationConfig(int bodyDenoiseSteps, int faceDenoiseSteps,
        StyleWeight[] animationStyle, StyleWeight[] faceAnimationStyle)
    {
        // Returns without changing anything when NativeApp or its conversation controller is not
        // ready.
        if (!TryGetGenerationSettings(out var modelSettings))
        {
            return;
        }

        modelSettings.bodyDenoiseSteps = bodyDenoiseSteps;
        modelSettings.faceDenoiseSteps = faceDenoiseSteps;

        // A null or empty weight array leaves the body style and body mix untouched.
        if (animationStyle != null && animationStyle.Length > 0)
        {
            // The current style is passed to StyleMix.Dominant along with the weights. The full
            // mix is kept only when there is more than one weight: one weight yields an empty
            // bodyStyleMix, while three weights yield a copy of all three.
            modelSettings.animationStyle = StyleMix.Dominant(modelSettings.animationStyle, animationStyle);
            modelSettings.bodyStyleMix = animationStyle.Length > 1 ? StyleMix.Copy(animationStyle) : Array.Empty<StyleWeight>();
        }

        // The face style follows the same rule, independently of the body.
        if (faceAnimationStyle != null && faceAnimationStyle.Length > 0)
        {
            modelSettings.faceAnimationStyle = StyleMix.Dominant(modelSettings.faceAnimationStyle, faceAnimationStyle);
            modelSettings.faceStyleMix = faceAnimationStyle.Length > 1 ? StyleMix.Copy(faceAnimationStyle) : Array.Empty<StyleWeight>();
        }

        LogApplied(modelSettings);
    }

    /// <summary>
    /// Overload accepting style indices directly.
    /// </summary>
    public static void ApplyAnimationConfig(int bodyDenoiseSteps, int faceDenoiseSteps,
        int animationStyle, int faceAnimationStyle)
    {
        if (!TryGetGenerationSettings(out var modelSettings))
        {
            return;
        }

        modelSettings.bodyDenoiseSteps = bodyDenoiseSteps;
        modelSettings.faceDenoiseSteps = faceDenoiseSteps;

        // Drop a stale composite mix that contradicts the single style being set.
        if (StyleMix.Dominant(animationStyle, modelSettings.bodyStyleMix) != animationStyle)
        {
            modelSettings.bodyStyleMix = Array.Empty<StyleWeight>();
        }
        // The face mix is checked on its own, so a stale face mix can be dropped while the body
        // mix is kept.
        if (StyleMix.Dominant(faceAnimationStyle, modelSettings.faceStyleMix) != faceAnimationStyle)
        {
            modelSettings.faceStyleMix = Array.Empty<StyleWeight>();
        }

        // Unlike the array overload, both styles are always overwritten, even when the existing
        // mixes were kept.
        modelSettings.animationStyle = animationStyle;
        modelSettings.faceAnimationStyle = faceAnimationStyle;

        LogApplied(modelSettings);
    }

    /// <summary>
    /// Reads the mix lengths directly, relying on TryGetGenerationSettings having replaced null
    /// mixes with empty arrays.
    /// </summary>
    private static void LogApplied(AnimationGenerationSettings.ModelGenerationSettings_3_0 modelSettings)
    {
        Debug.Log($"Unity: ApplyAnimationConfig applied " +
                  $"bodyDenoiseSteps={modelSettings.bodyDenoiseSteps}, " +
                  $"faceDenoiseSteps={modelSettings.faceDenoiseSteps}, " +
                  $"animationStyle={modelSettings.animationStyle} (mix {modelSettings.bodyStyleMix.Length}), " +
                  $"faceAnimationStyle={modelSettings.faceAnimationStyle} (mix {modelSettings.faceStyleMix.Length})");
    }

    /// <summary>
    /// Returns the active model generation settings (created on demand and assigned to the
    /// conversation controller). Normalizes null mix arrays to empty.
    /// </summary>
    private static bool TryGetGenerationSettings(
        out AnimationGenerationSettings.ModelGenerationSettings_3_0 modelSettings)
    {
        // modelSettings stays null on every false return.
        modelSettings = null;

        if (INSTANCE == null)
        {
            Debug.LogWarning("Unity: ApplyAnimationConfig called before NativeApp initialized; skipping");
            return false;
        }

        if (INSTANCE.animationConversationController == null)
        {
            Debug.LogWarning("Unity: ApplyAnimationConfig called before animationConversationController initialized; skipping");
            return false;
        }

        // Created once and reused, so edits from earlier calls persist.
        if (animationGenerationSettings == null)
        {
            animationGenerationSettings = ScriptableObject.CreateInstance<AnimationGenerationSettings>();
        }

        modelSettings = animationGenerationSettings.modelSettings_3_0;
        // Normalizing to empty arrays lets both ApplyAnimationConfig overloads and LogApplied read
        // Length and pass the mixes on without null checks.
        if (modelSettings.bodyStyleMix == null)
        {
            modelSettings.bodyStyleMix = Array.Empty<StyleWeight>();
        }
        if (modelSettings.faceStyleMix == null)
        {
            modelSettings.faceStyleMix = Array.Empty<StyleWeight>();
        }

        // Reassigned on each successful call so the controller uses this shared settings object.
        INSTANCE.animationConversationController.generationSettings = animationGenerationSettings;
        return true;
    }
}
