#nullable enable
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;
using TalkingHead.Plugin;

public class WindowsAppLoop : MonoBehaviour, ISceneLoaderListener, ISceneEventListener
{
    public SceneLoader? sceneLoader;
    public AnimationConversationController? animationConversationController;
    public PipecatConversationController? pipecatController;
    public ScreenCaptureManager? screenCaptureManager;
    public AppData? appData;
    public WindowsUIController? windowsUIController;
    private readonly MicrophoneController microphoneController = new MicrophoneController();
    // Fetches /api/animation-configurations/active and keeps the server's
    // animationStyle + denoise step counts cached for every character.
    private readonly AnimationConfigService animationConfigService = new AnimationConfigService();
    private string? lastSelectedSpeakerId;

    // True once a Pipecat connection has been started at least once.
    private bool pipecatConnectStarted;

    // UI-mode tracking (onboarding flow). lastObservedUIMode lets the Update loop spot
    // when a new mode arrived without subscribing to events; passedThroughOnboarding
    // ensures the connect-on-entry-to-Compact path only fires once the user has
    // actually been through onboarding.
    private AppData.UIMode lastObservedUIMode = (AppData.UIMode)(-1);
    private bool passedThroughOnboarding;
    private bool onboardingHelloPlayed;

    public static WindowsAppLoop? INSTANCE = null;

    private const float LISTENING_ANIM_DELAY = 0.15f;

    // Character catalog, exposed so the UI bridge can include the display names in
    // the config payload it pushes to the widget UI.
    public System.Collections.Generic.IReadOnlyList<AnimationConfigService.CharacterInfo> CharacterCatalog
    {
        get { return animationConfigService.Characters; }
    }

    // Init
    public async void Awake()
    {
        INSTANCE = this;
        // appData, pipecatController, windowsUIController and animationConversationController must
        // be assigned before Awake; they are dereferenced without checks.
        Application.targetFrameRate = appData!.targetFPS;
        Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.None);
        Application.SetStackTraceLogType(LogType.Warning, StackTraceLogType.None);

        // Suppress the inference logger and Unity's logging in production builds.
        // Editor / non-production builds keep both channels enabled for diagnostics.
        bool verboseLogging = Application.isEditor || !BuildConfig.IsProduction;
        UnityInferenceLogger.Enabled = verboseLogging;
        Debug.unityLogger.logEnabled = verboseLogging;

        BootTrace.Mark("app-loop awake");

        pipecatController!.Init(animationConversationController);
        pipecatController.SetAppData(appData);
        windowsUIController!.OnUserSpeakDown += OnUserSpeakDown;
        windowsUIController.OnUserSpeakUp += OnUserSpeakUp;
        windowsUIController.OnAuthTokenRefreshed += OnAuthTokenRefreshed;
        animationConfigService.OnConfigsAvailable += OnConfigsAvailable;

        // Music bed, driven by the conversation controller's connection and
        // speaking state.
        gameObject.AddComponent<CharacterMusicPlayer>()
                  .Init(appData, () => pipecatController!, animationConfigService);

        // Per-character animation gestures, read from the character catalog of the
        // animation-configuration response.
        gameObject.AddComponent<CharacterThemeLook>()
                  .Init(appData, () => pipecatController!, animationConfigService);

        // Re-run the animation-config fetch whenever the language is switched.
        AppLanguage.Changed += OnAppLanguageChanged;

        // PostHog flag service starts before microphone init so its wait runs in
        // parallel with the rest of startup.
        StartCoroutine(PostHogFeatureFlagService.Run(
            () => appData.authUserId,
            flag =>
            {
                // A flag that arrives after the UI controller or its ElectronUI is gone is dropped
                // by the null-conditional calls.
                windowsUIController?.ElectronUI?.PushSubscriptionsEnabled(
                    flag.enabled, flag.approachingThresholdPercent);
            }
        ));

        BootTrace.Mark("mic init");
        // Isolate microphone init from the rest of startup. If it throws (e.g. no
        // capture endpoint), the app continues without a mic.
        try
        {
            microphoneController.Init(appData!.micData);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[WindowsAppLoop] Microphone init failed (continuing without capture): {ex.Message}");
        }

        AudioEngineRecovery.Init(this);
        AudioEngineRecovery.Recovered += OnAudioEngineRecovered;

        BootTrace.Mark("animation init");
        // Init the animation
        await animationConversationController!.Init(null);

        // If the models did not load, screen capture is never initialized and boot stops here.
        if (!animationConversationController.ModelsLoaded) {
            return;
        }

        BootTrace.Mark("models loaded");
        screenCaptureManager!.autoStart = false;
        BootTrace.Mark("screen-capture init");
        // The native screen-capture DLL can be missing; skipping it leaves the rest
        // of the pipeline running.
        try
        {
            screenCaptureManager!.Init();
        }
        catch (DllNotFoundException ex)
        {
            Debug.LogWarning($"[WindowsAppLoop] ScreenCaptureManager.Init skipped (native lib missing): {ex.Message}");
        }
        BootTrace.Mark("app-loop awake done");
    }

    // The audio engine was rebuilt, so the NAudio handles from before are dead.
    // Re-init the microphone and the character's NAudio player on the current devices.
    private void OnAudioEngineRecovered()
    {
        try
        {
            // MicrophoneController.Init re-creates the capture on the current device.
            microphoneController.Init(appData!.micData);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[WindowsAppLoop] Microphone re-init after audio recovery failed: {ex.Message}");
        }

        // Only an NAudio player is re-created. In integration-test mode the Unity player is kept,
        // so nothing is rebuilt here.
        var player = SceneLoop.INSTANCE?.sceneData?.characterData?.characterAudioPlayer
            as NAudioCharacterAudioPlayer;
        if (player != null)
        {
            player.deviceId = appData!.selectedSpeakerId ?? "";
            player.Init();
        }
    }

    private void OnDestroy()
    {
        AudioEngineRecovery.Recovered -= OnAudioEngineRecovered;
        if (windowsUIController != null) {
            windowsUIController.OnUserSpeakDown -= OnUserSpeakDown;
            windowsUIController.OnUserSpeakUp -= OnUserSpeakUp;
            windowsUIController.OnAuthTokenRefreshed -= OnAuthTokenRefreshed;
        }
        animationConfigService.OnConfigsAvailable -= OnConfigsAvailable;
        AppLanguage.Changed -= OnAppLanguageChanged;
        microphoneController.Stop(appData!.micData);

        // Flush the IT log buffer to disk on graceful exit.
        if (IntegrationTestLog.IsEnabled)
        {
            IntegrationTestLog.DumpToFile();
        }
    }

    private void Update()
    {
        // The onboarding screen has no AI conversation, so the mic gating ignores
        // the pipecat controller there.
        var pc = appData!.uiMode == AppData.UIMode.OnboardingRight ? null : pipecatController;
        microphoneController.UpdateState(appData!.micData, pc);
        if (windowsUIController != null) {
            windowsUIController.UpdateData();
        }
        pipecatController!.UpdateData(appData!.sceneData!);

        // Onboarding flow: react to UI-mode changes.
        HandleUIModeTransitions();

        // Poll device-list + default-communications topology and push a
        // fresh devices frame iff it changed.
        if ((SpeakerRouting.Tick(appData!) | MicRouting.Tick(appData!)) && windowsUIController != null) {
            // Reached when either Tick reported a change. The condition uses `|` rather than `||`,
            // so MicRouting.Tick still runs on frames where SpeakerRouting.Tick already returned
            // true, and neither poll skips a frame.
            windowsUIController.RefreshAndPushDevices();
        }

        UpdateSpeakerDevice();
    }

    private void HandleUIModeTransitions()
    {
        if (appData == null) return;
        var mode = appData.uiMode;
        // The (-1) starting value of lastObservedUIMode matches no real mode, so the first call
        // always gets past this check, including a boot straight into Compact.
        if (mode == lastObservedUIMode) return;
        lastObservedUIMode = mode;

        // Reaching OnboardingRight gates the Compact-entry connect side effect.
        if (mode == AppData.UIMode.OnboardingRight) passedThroughOnboarding = true;

        // The onboarding greeting plays the first time the user lands on
        // OnboardingRight, once per session.
        if (mode == AppData.UIMode.OnboardingRight && !onboardingHelloPlayed)
        {
            onboardingHelloPlayed = true;
            var yuki = OnboardingYukiAudioPlayer.INSTANCE;
            if (yuki != null)
            {
                yuki.PlayHello();
            }
            else
            {
                Debug.LogWarning("[WindowsAppLoop] OnboardingRight reached but OnboardingYukiAudioPlayer.INSTANCE is null — greeting clip skipped.");
            }
        }

        // Entering Compact after passing through onboarding → connect pipecat.
        if (mode == AppData.UIMode.Compact && passedThroughOnboarding)
        {
            // Cleared so later Compact entries do not connect again. Only another pass through
            // OnboardingRight re-arms this path.
            passedThroughOnboarding = false;
            EnsurePipecatConnected();
        }
    }

    private void UpdateSpeakerDevice()
    {
        // lastSelectedSpeakerId only advances once an NAudio player exists. A speaker chosen
        // before a character loads is applied when one does.
        if (appData!.selectedSpeakerId == lastSelectedSpeakerId) return;
        var characterData = SceneLoop.INSTANCE?.sceneData?.characterData;
        if (characterData == null) return;
        var player = characterData.characterAudioPlayer as NAudioCharacterAudioPlayer;
        if (player == null) return;

        lastSelectedSpeakerId = appData.selectedSpeakerId;
        player.deviceId = appData.selectedSpeakerId ?? "";
        player.Init();
        Debug.Log($"[WindowsAppLoop] Speaker endpoint changed to: {player.deviceId}");
    }

    private void InitCharacter()
    {
        // Init the UI/design data
        var sceneData = appData!.sceneData!;

        // Init the animation settings
        var animationGenerationSettings = sceneData.characterData.animationData.generationSettings;

        if (animationGenerationSettings != null)
        {
            animationConversationController!.generationSettings = animationGenerationSettings;
        }
        else
        {
            animationConversationController!.generationSettings = appData.defaultAnimationGenerationSettings;
        }

        // Layer the server-sourced animation style + denoise steps on top, if the
        // configs have already arrived.
        ApplyAnimationConfigFromServerIfReady();

        // Swap NAudioCharacterAudioPlayer in
        InitAudioPlayer(sceneData.characterData);
    }

    // Called every time an auth token lands in memory (login OR silent refresh).
    // Kicks the animation-config fetch coroutine.
    private void OnAuthTokenRefreshed()
    {
        // Login, silent refresh and language changes all pass this check. With no token, the
        // current generation settings stay in use.
        if (string.IsNullOrEmpty(appData!.authToken))
        {
            Debug.LogWarning("[WindowsAppLoop] Skipping animation config fetch: no auth token. Falling back to DefaultGenerationSettings.asset.");
            return;
        }
        StartCoroutine(animationConfigService.Fetch(LoginService.BaseUrl, appData.authToken!));
    }

    // Re-fetch the animation configs when the user switches language.
    private void OnAppLanguageChanged(string language)
    {
        // The language argument is unused; the refetch goes through the same token check as a
        // login.
        OnAuthTokenRefreshed();
    }

    // Fires after the configs are cached. Re-applies for the currently active
    // character in case the configs arrived after its scene was initialized.
    private void OnConfigsAvailable()
    {
        ApplyAnimationConfigFromServerIfReady();
        // Push the refreshed name catalog to the UI.
        if (windowsUIController != null)
            windowsUIController.PublishCharacterCatalog(animationConfigService.Characters);
    }

    // Reads the cached server config for the character currently in use and writes
    // denoise steps and style mixes into the model generation settings. Fields
    // missing from the server response leave the existing values in place.
    private void ApplyAnimationConfigFromServerIfReady()
    {
        if (pipecatController == null) return;
        if (appData!.sceneData == null || appData.sceneData.characterData == null) return;

        // The config is looked up by pipecatController.characterId, not the scene id.
        // SwitchCharacterInternal updates that id before loading the scene, so InitCharacter
        // applies the incoming character's config.
        var cfg = animationConfigService.GetForCharacter(pipecatController.characterId);
        if (cfg == null) return;

        var ms = animationConversationController!.generationSettings.modelSettings_3_0;
        // Denoise steps apply only when set.
        if (cfg.bodyDenoiseSteps.HasValue) ms.bodyDenoiseSteps = cfg.bodyDenoiseSteps.Value;
        if (cfg.faceDenoiseSteps.HasValue) ms.faceDenoiseSteps = cfg.faceDenoiseSteps.Value;
        // The dominant style is composed from the current one; the full mix is kept
        // when more than one style is given.
        if (cfg.animationStyle != null)
        {
            ms.animationStyle = StyleMix.Dominant(ms.animationStyle, cfg.animationStyle);
            // A single-entry style list leaves an empty mix, so only the dominant style drives
            // generation. Two or more entries are copied in full as the mix.
            ms.bodyStyleMix = cfg.animationStyle.Length > 1 ? StyleMix.Copy(cfg.animationStyle) : Array.Empty<StyleWeight>();
        }
        if (cfg.faceAnimationStyle != null)
        {
            ms.faceAnimationStyle = StyleMix.Dominant(ms.faceAnimationStyle, cfg.faceAnimationStyle);
            ms.faceStyleMix = cfg.faceAnimationStyle.Length > 1 ? StyleMix.Copy(cfg.faceAnimationStyle) : Array.Empty<StyleWeight>();
        }
    }

    /// <summary>
    /// Callers cannot await this; the unload and load finish after it returns.
    /// </summary>
    public async void LoadScene(string id)
    {
        // Stop any in-flight inference + audio playback before swapping characters,
        // so the outgoing character doesn't keep generating frames while its scene
        // tears down.
        animationConversationController!.Interrupt(false);

        // sceneData is cleared before the unload is awaited. While the old scene tears down,
        // UpdateSpeakerDevice, ApplyAnimationConfigFromServerIfReady and the listening-animation
        // code all see no character and do nothing.
        if (appData!.sceneData != null && appData.sceneData.characterData != null)
        {
            appData.sceneData = null;
            await sceneLoader!.UnloadCharacterScene();
        }

        await sceneLoader!.LoadCharacterScene(id);
    }

    // Swap to a different character: point the Pipecat controller at the new
    // character, reload the character scene, and reconnect when a connection was
    // active or being retried. IsSwitchingCharacter is true while a switch runs.
    public bool IsSwitchingCharacter { get; private set; }

    public async Task SwitchCharacter(string sceneId, string pipecatId)
    {
        if (string.IsNullOrEmpty(sceneId) || string.IsNullOrEmpty(pipecatId)) return;
        if (pipecatController != null && pipecatController.characterId == pipecatId)
        {
            // Already on this character — short-circuit so a re-fire of the
            // identical request doesn't tear the renderer down for nothing.
            if (appData!.sceneData?.characterData != null) return;
        }

        // Reset in finally, so a load that throws does not leave IsSwitchingCharacter stuck at
        // true.
        IsSwitchingCharacter = true;
        try
        {
            await SwitchCharacterInternal(sceneId, pipecatId);
        }
        finally
        {
            IsSwitchingCharacter = false;
        }
    }

    private async Task SwitchCharacterInternal(string sceneId, string pipecatId)
    {
        // wasConnected / wasTrying decide whether the connection is bounced around
        // the scene swap: it is only needed when a connection was live, in flight,
        // or being retried.
        bool wasConnected = pipecatController != null && (pipecatController.IsConnected || pipecatController.IsConnecting);
        var curState = appData?.pipecatConnectionState;
        // wasTrying is only considered when not connected. It covers a reconnect in progress and
        // also exhausted retries, so a user whose retries had run out is connected again after the
        // switch if a token is present.
        bool wasTrying = !wasConnected
            && pipecatController != null
            && curState != null
            && (curState.isReconnecting || curState.retriesExhausted);

        // Update the character identity before the disconnect.
        if (pipecatController != null)
        {
            // SetActiveCharacterId also notifies the widget UI.
            if (windowsUIController != null)
                windowsUIController.SetActiveCharacterId(pipecatId);
            else
                pipecatController.characterId = pipecatId;

            // Bounce the Pipecat connection ONLY when one is currently live or
            // being retried.
            if (wasConnected || wasTrying)
            {
                await pipecatController.Disconnect();
            }
        }

        appData.startSceneId = sceneId;

        // Stop the outgoing character's audio + inference mid-generation so the
        // scene swap doesn't leave it producing frames. Same pattern as LoadScene.
        animationConversationController!.Interrupt(false);

        if (appData.sceneData != null && appData.sceneData.characterData != null)
        {
            appData.sceneData = null;
            await sceneLoader!.UnloadCharacterScene();
        }

        await sceneLoader!.LoadCharacterScene(sceneId);

        // Reconnect once the new scene has loaded, whenever the user was connected
        // or reconnecting at switch time. Awaited so the switch only completes once
        // the connection is back.
        if ((wasConnected || wasTrying) && pipecatController != null)
        {
            // Skip when no auth token is in memory yet; the token refresh starts
            // its own connect.
            if (!string.IsNullOrEmpty(appData?.authToken))
            {
                // Token, screen-capture and webcam flags are re-applied before Connect. The
                // EnsurePipecatConnected path only sets the token.
                pipecatController.SetAuthToken(appData!.authToken);
                pipecatController.SetScreenCaptureEnabled(appData.isScreenCaptureEnabled);
                pipecatController.SetWebcamEnabled(appData.isWebcamEnabled);
                // Set before Connect so EnsurePipecatConnected counts this connection as started.
                pipecatConnectStarted = true;
                await pipecatController.Connect();
            }
        }
    }

    public void OnStartSceneInited()
    {
        // Publish the character name catalog to the widget UI before the pipecat
        // connect.
        if (windowsUIController != null && animationConfigService != null)
            windowsUIController.PublishCharacterCatalog(animationConfigService.Characters);

        // The token is pushed even when it is empty. The connect itself still happens only through
        // EnsurePipecatConnected's token check.
        pipecatController!.SetAuthToken(appData!.authToken);
        pipecatController.SetScreenCaptureEnabled(appData.isScreenCaptureEnabled);

        // Start the Pipecat connection only when the app was booted straight into the
        // Compact main widget. On any other surface the connect is deferred until the
        // Compact entry transition in `Update`.
        if (appData != null && appData.uiMode == AppData.UIMode.Compact)
        {
            EnsurePipecatConnected();
        }

        AnimateAppConfigurator.ANIMATE_APP_TYPE = AnimateAppConfigurator.AnimateAppType.DESKTOP;
        if (!string.IsNullOrEmpty(appData!.startSceneId))
        {
            SceneLoader.LoadScene(appData.startSceneId!);
        }
    }

    // Start the Pipecat connection if it isn't connected yet AND an auth token is
    // available in memory. Safe to call from multiple user-action paths; returns
    // silently when a piece is missing so the next user action can retry.
    public void EnsurePipecatConnected()
    {
        if (pipecatController == null) return;
        // Already connected this process — no-op.
        if (pipecatConnectStarted && pipecatController.IsConnected) return;
        // Integration-test opt-out: the test performs its own handshake.
        if (IntegrationTestHooks.SkipPipecatAutoConnect) return;
        // No auth token in memory yet — the next user action will retry.
        if (string.IsNullOrEmpty(appData?.authToken)) return;

        pipecatController.SetAuthToken(appData!.authToken);
        pipecatConnectStarted = true;
        // Arm the Compact-bar first-connect hint cycle.
        windowsUIController?.BeginOnboardingHintSession();
        // The returned task is not awaited, so this returns before the connection completes.
        pipecatController.Connect();
    }

    // ISceneLoaderListener Methods
    public void OnSceneLoadingFailed(string id, string errorMessage)
    {
    }

    public void OnSceneLoaded(string id, SceneData sceneData)
    {
        appData!.sceneData = sceneData;
        sceneData.sceneEventListener = this;

        // Disable HDR on the scene's main camera.
        sceneData.mainCamera.allowHDR = false;

        // InitCharacter reads appData.sceneData, so it has to be assigned first.
        InitCharacter();
    }

    public void OnSceneUnloaded(string id)
    {
    }
    
    private void InitAudioPlayer(CharacterData characterData)
    {
        // Integration-test mode keeps the UnityCharacterAudioPlayer, whose lip-sync
        // output the integration detector verifies.
        if (IntegrationTestHooks.SkipNAudioPlayerSwap) return;

        // Replace UnityCharacterAudioPlayer with NAudioCharacterAudioPlayer
        // so we don't depend on Unity's AudioSource/AudioClip for PCM playback.
        var existingPlayer = characterData.gameObject.GetComponent<UnityCharacterAudioPlayer>();
        if (existingPlayer != null)
        {
            Destroy(existingPlayer);
        }

        var nativePlayer = characterData.gameObject.AddComponent<NAudioCharacterAudioPlayer>();

        // Add NAudioPcmOutput to the child AudioSource GO
        var pcmOutput = characterData.aiAudioSource.gameObject.AddComponent<NAudioPcmOutput>();
        pcmOutput.autoStart = false; // Manually controlled by CharacterAudioPlayer
        nativePlayer.audioOutput = pcmOutput;
        // Later lookups through characterAudioPlayer, such as speaker changes and audio recovery,
        // reach the new NAudio player.
        characterData.characterAudioPlayer = nativePlayer;

        // Apply settings voice state to the new NAudio output — volume and mute.
        pcmOutput.SetVolume(appData.outputVolume);
        pcmOutput.SetMuted(!appData.isSpeakerOn);
        nativePlayer.deviceId = appData.selectedSpeakerId ?? "";
        nativePlayer.Init();
        // Recorded so UpdateSpeakerDevice does not Init the new player a second time on the next
        // frame.
        lastSelectedSpeakerId = appData.selectedSpeakerId;
    }

    private void OnUserSpeakDown()
    {
        // Cancel first so repeated presses never leave two pending animations. The mic starts at
        // once; only the animation waits. For example, a 100 ms tap is released before the 0.15 s
        // delay, so no listening pose is shown.
        CancelInvoke("SetListeningAnim");
        Invoke("SetListeningAnim", LISTENING_ANIM_DELAY);
        appData!.micData.requestedNextMicState = MicRequest.Start;
    }

    private void OnUserSpeakUp()
    {
        CancelInvoke("SetListeningAnim");
        // Also clears the parameter in case the delayed SetListeningAnim has already fired.
        ClearListeningAnim();
        appData!.micData.requestedNextMicState = MicRequest.Stop;
    }

    private void SetListeningAnim()
    {
        var data = appData!.sceneData?.characterData?.animationData.animatorStatesData;
        if (data != null) {
            AnimatorStatesController.ActivateAnimatorParameter(data, AnimatorStatesData.LISTENING_ID);
        }
    }

    private void ClearListeningAnim()
    {
        var data = appData!.sceneData?.characterData?.animationData.animatorStatesData;
        if (data != null) {
            AnimatorStatesController.DeactivateAnimatorParameter(data, AnimatorStatesData.LISTENING_ID);
        }
    }
}
