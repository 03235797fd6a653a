using System;
using System.Collections;
using Newtonsoft.Json.Linq;
using UI.WebUI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

/// <summary>
/// Windows-only UI controller.
///
/// Manages its own CompactUI + Electron web UI + Pipecat + ScreenCaptureManager lifecycle.
/// </summary>
public class WindowsUIController : MonoBehaviour
{
    public AppData appData;
    public PipecatConversationController pipecatController;

    [SerializeField] private CompactUIController compactUI;
    [SerializeField] private UIImages uiImages;
    [SerializeField] private UIColors uiColors;
    [SerializeField] private ScreenCaptureManager screenCaptureManager;

    // ViewModeController instances (MonoBehaviours)
    private FrostedGlassBackgroundView frostedGlassBg;
    private PiPController pipController;
    private MicModeButtonView micModeButton;

    private ElectronProcessManager electronUI;
    /// <summary>
    /// Seeded with a cast of -1 rather than a named mode, so the first HandleElectronUiMode call
    /// sees a different value and runs taskbar visibility, the view-mode save and the SendUiMode
    /// push once at boot.
    /// </summary>
    private AppData.UIMode prevUIMode = (AppData.UIMode)(-1);

    private bool prevSpeakerOn = true;
    private bool prevWebcamEnabled;
    private bool prevScreenCaptureEnabled;
    private bool webcamPreviewActive;
    private bool displayThumbsActive;
    private float nextDisplayThumbsAt;
    private bool displayThumbsInFlight;
    private CameraPreviewWindow cameraPreviewWindow;
    private const float WebcamStallHeartbeatSecs = 60f;
    // Graduated recovery backoff: the first retries come 5s/10s/30s after the last
    // good frame. Past the table we fall back to the 60s heartbeat.
    private static readonly float[] WebcamStallRetryDelays = { 5f, 10f, 30f };
    private float lastWebcamFrameTime;
    private int webcamStallRecoveryAttempts;
    private bool screenCaptureManagerWasInitialized;
    private bool wasPTTDown;
    private bool prevMicOn;
    private bool hasSentWindowPos;
    private int lastSentWinX;
    private int lastSentWinY;
    private int lastSentWinW;
    private int lastSentWinH;
    private float lastSentWinDpi;
    private const float PTT_HOLD_THRESHOLD = 0.2f; // seconds
    private bool sttSubscribed;

    // How long we wait after PTT release before firing OnUserSpeakUp.
    private const float STOP_SPEAKING_DELAY = 0.2f;

    // PlayerPrefs keys
    private const string KeyPTT = "Settings_PTT";
    private const string KeyPTTModifier = "Settings_PTT_Modifier";
    private const string KeyShowArea = "Settings_ShowArea";
    private const string KeyShowAreaModifier = "Settings_ShowArea_Modifier";
    private const string KeyCamera = "Settings_Camera";
    private const string KeyScreenCapture = "Settings_ScreenCapture";
    private const string KeyScreenCaptureDisplay = "Settings_ScreenCaptureDisplay";
    private const string KeyCameraEnabled = "Settings_CameraEnabled";
    private const string KeyColourfulBackground = "Settings_ColourfulBackground";
    private const string KeyStreamingMode = "Settings_StreamingMode";
    private const string KeyCharacterMusic = "Settings_CharacterMusic";
    private const string KeyContinuousVoice = "Settings_ContinuousVoice";
    private const string KeyStartOnLogin = "Settings_StartOnLogin";
    private const string KeyViewMode = "Settings_ViewMode";
    private const string KeyOutputVolume = "Settings_OutputVolume";
    
    private bool bootViewModeRestored;
    private string progressActiveSceneId;
    private bool progressOverlaySuppressed;
    private float lastProgressSent = -1f;
    private float lastProgressSendTime;

    // The session-volume check runs every Nth Update, not every one.
    private const int SessionVolumeCheckStrideFrames = 60;
    private int sessionVolumeCheckCountdown;

    private AppData.UIMode pendingBootViewMode = AppData.UIMode.Compact;

    private bool wasShowAreaDown;

    // Always-listening input pill: stays open this long after the user stops speaking.
    private const float ContinuousPillLingerSeconds = 1.4f;
    private bool continuousPillOpen;
    private float continuousPillCloseAt = -1f;

    private System.Collections.Generic.IReadOnlyList<AnimationConfigService.CharacterInfo> characterCatalog;
    private string defaultStartSceneId;
    private string defaultCharacterId;
    private bool capturedDefaultCharacter;

    private const int CharacterSwitchFailsafeMs = 120000;
    private bool characterSwitchInFlight;
    private string characterSwitchId;
    private float characterSwitchDeadline = -1f;

    private string cachedBotCharacterId;
    private string cachedBotUsername;

    public ElectronProcessManager ElectronUI => electronUI;

    public event Action OnUserSpeakDown;
    public event Action OnUserSpeakUp;
    public event Action OnAuthTokenRefreshed;

    private void Start()
    {
        BootTrace.Mark("ui-controller start");
        UIImages.SetInstance(uiImages);
        UIColors.SetInstance(uiColors);

        // Settings load first, because the auth branch below and ApplyCaptureState read values
        // they set.
        LoadSettings();
        BootTrace.Mark("settings loaded");
        WindowsAPI.SetForegroundChangedHandler(OnSystemForegroundChanged);
        WindowsSystemEvents.Init();
        CharacterThemeSettings.Changed += OnCharacterThemeChanged;
        CharacterThemeLook.Changed += OnCharacterThemeLookChanged;
        gameObject.AddComponent<UI.WebUI.WebUITestHarness>();

        if (pipecatController != null)
        {
            pipecatController.OnAuthInvalidated += HandleAuthInvalidated;
            pipecatController.OnCharacterSpeakingStateChanged += HandleCharacterSpeakingStateChanged;
            pipecatController.OnOnboardingHighlight += HandleOnboardingHighlight;
            pipecatController.OnOnboardingCard += HandleOnboardingCard;
            pipecatController.OnConversationSessionIdChanged += HandleConversationSessionIdChanged;
            pipecatController.OnBargeIn += HandleBargeIn;
            pipecatController.OnVisionFrameDrop += HandleVisionFrameDrop;
        }

        if (LoginService.HasStoredAuth)
        {
            (string token, string userId) = LoginService.LoadAuth();
            appData.authToken = token;
            appData.authUserId = userId;
            appData.userName = LoginService.LoadUserName();
            appData.userEmail = LoginService.LoadUserEmail();
            if (LoginService.IsOnboardingComplete)
            {
                // The saved view mode is restored later, once the scene is up.
                pendingBootViewMode = LoadSavedViewMode();
                // The boot mode stays Compact until the scene is ready. ApplyPendingBootViewMode
                // then swaps in the saved mode.
                appData.uiMode = AppData.UIMode.Compact;
            }
            else
            {
                // Stay Hidden during onboarding so the first-time flow is the only thing drawing.
                appData.uiMode = AppData.UIMode.Hidden;
            }
            OnAuthTokenRefreshed?.Invoke();
        }
        else
        {
            // Fresh install / cleared auth: stay Hidden so the login window is the only thing drawing.
            appData.uiMode = AppData.UIMode.Hidden;
        }

        BootTrace.Mark("webui init");
        try
        {
            // A web UI failure is logged and boot continues, so the compact UI and tray still come
            // up.
            EnsureElectronUI();
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }
        BootTrace.Mark("webui init done");

        try
        {
            EnsureCompactUI();
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }

        // Wire callbacks
        compactUI?.SetCallbacks(StartSpeaking, StopSpeakingDelayed, EnterPiP);
        compactUI?.SetSettingsCallbacks(
            (key, mod) => SavePTTKey(key, mod),
            (mic) => SaveMicrophone(mic),
            (spk) => SaveSpeaker(spk),
            () => HandleLogout(),
            () => HandleRecharge());

        // Test Speaker plays a short tone on the selected render device.
        appData.onTestSpeaker = PlayTestSpeaker;

        // Instantiate ViewModeController backgrounds (frosted glass + PiP)
        EnsureFrostedGlassBackground();
        EnsurePiPController();

        // Seed change-tracking, then apply the initial capture state.
        prevWebcamEnabled = appData.isWebcamEnabled;
        // Without this seed, the first UpdateData would treat the loaded PlayerPrefs values as a
        // user toggle and persist and re-send them.
        prevScreenCaptureEnabled = appData.isScreenCaptureEnabled;
        ApplyCaptureState();

        LauncherUpdateService.ReportUpdateOverLivePlayerMarker();

        BootTrace.Mark("ui-controller start done");

        if (screenCaptureManager != null)
        {
            // Webcam frames straight into the preview window + preview pipeline.
            screenCaptureManager.OnWebcamFrameReady += ForwardWebcamPreviewFrame;
        }

        pipecatController?.SetWebcamEnabled(appData.isWebcamEnabled);
        pipecatController?.SetScreenCaptureEnabled(appData.isScreenCaptureEnabled);

        // System tray icon
        var trayIcon = gameObject.AddComponent<SystemTrayIcon>();
        trayIcon.appData = appData;
        trayIcon.onStartSpeaking = StartSpeaking;
        trayIcon.onStopSpeaking = StopSpeakingDelayed;
        trayIcon.onOpenSettings = OpenSettingsFromUser;
        trayIcon.onQuit = () => Application.Quit();
        trayIcon.onSubmitText = text => SendText(text, Array.Empty<SubmitAttachment>());
        // The handle is cached before ApplyTaskbarVisibility, which returns early on a zero
        // handle.
        WindowsAPI.EnsureMainHwndCached();
        ApplyTaskbarVisibility();
    }

    // Single place that decides whether the Unity window is hidden, a tray-only overlay,
    // or a taskbar-visible app (streaming mode).
    private void ApplyTaskbarVisibility()
    {
        var mainHwnd = WindowsAPI.MainHwnd;
        if (mainHwnd == IntPtr.Zero)
        {
            Debug.Log("[UIController] ApplyTaskbarVisibility: no cached main hwnd (tray not created yet?)");
            return;
        }
        Debug.Log($"[UIController] ApplyTaskbarVisibility uiMode={appData.uiMode} hwnd={mainHwnd}");
        if (appData.uiMode == AppData.UIMode.Hidden)
        {
            // Window stays alive; just hide it.
            WindowsAPI.HideMainWindow();
            return;
        }
        // Outside streaming mode the window is left off the taskbar and reachable through the
        // tray.
        WindowsAPI.SetHiddenFromTaskbar(mainHwnd, !appData.isStreamingModeEnabled);
        WindowsAPI.ShowMainWindow();
        WindowsAPI.ReassertTopmost(mainHwnd);
        switch (appData.uiMode)
        {
            case AppData.UIMode.OnboardingRight:
                // Follow the login window's current position.
                bool haveSnap = LoginDragShm.TryReadCurrent(out var snap);
                Debug.Log($"[UIController] OnboardingRight snap: TryReadCurrent={haveSnap} " +
                          $"lx={snap.x} ly={snap.y} lw={snap.w} lh={snap.h}");
                if (haveSnap)
                {
                    MoveUnityToFollowLogin(snap.x, snap.y, snap.w, snap.h);
                }

                break;
        }
    }

    // Tray settings menu and the WebUI's settings request share one path: open the
    // settings window, then retry a connection that may have stalled on a usage limit.
    private void OpenSettingsFromUser()
    {
        compactUI?.OpenSettingsWindow(appData);
        pipecatController?.RetryAfterLimit("settings opened");
    }

    private System.Collections.IEnumerator RecycleWebSurfacesNextFrame()
    {
        // One frame, so the showing surface can apply the new strings first.
        yield return null;
        electronUI?.WebUIWindows?.RecycleWebSurfaces();
    }

    private void OnDestroy()
    {
        CharacterThemeSettings.Changed -= OnCharacterThemeChanged;
        CharacterThemeLook.Changed -= OnCharacterThemeLookChanged;
        cameraPreviewWindow?.Destroy();
        cameraPreviewWindow = null;
        WindowsAPI.SetForegroundChangedHandler(null);
        WindowsSystemEvents.Shutdown();
    }

    public void UpdateData()
    {
        // Order matters: the boot view mode is restored before HandleElectronUiMode, so a restored
        // mode is applied, saved and sent in the same call, before the views update.
        WindowsSystemEvents.Poll();
        UpdateConnectionHint();

        // Re-apply the capture state once the capture manager finishes initializing,
        // so a webcam enabled in settings comes up without a manual off/on.
        bool smInitialized = screenCaptureManager != null && screenCaptureManager.IsInitialized;
        // This acts only on the rising edge of IsInitialized, so the capture state is re-applied
        // once per initialization.
        if (smInitialized && !screenCaptureManagerWasInitialized)
        {
            ApplyCaptureState();
        }
        screenCaptureManagerWasInitialized = smInitialized;

        // A default mic/speaker endpoint that changed mid-session — push the new status.
        if (AudioDeviceHealth.TryConsumeChange())
        {
            PushAudioDeviceStatus();
        }

        // Idle-window shortcut hints expire after the timeout.
        if (pttHintDeadline > 0f && Time.unscaledTime >= pttHintDeadline)
        {
            SpendPttHint();
        }

        // Watchdog over the character-switch guard: a switch that never reported back
        // would otherwise leave every later CHARACTER_CHANGED silently ignored.
        if (characterSwitchDeadline > 0f && Time.unscaledTime >= characterSwitchDeadline)
        {
            // CharacterSwitchFailsafeMs / 1000 is integer division, 120000 / 1000 = 120. This
            // deadline and the Task.Delay in FinishCharacterSwitch are two separate releases of
            // the same guard.
            Debug.LogError($"[UIController] Character switch to {characterSwitchId} never finished " +
                           $"({CharacterSwitchFailsafeMs / 1000}s) — releasing the switch guard.");
            SetCharacterSwitchInFlight(false, characterSwitchId);
        }

        // Detect webcam / screen-capture toggles and apply the hardware/pipecat state here.
        if (appData.isWebcamEnabled != prevWebcamEnabled ||
            appData.isScreenCaptureEnabled != prevScreenCaptureEnabled)
        {
            bool webcamTransition  = appData.isWebcamEnabled != prevWebcamEnabled;
            bool screenTransition  = appData.isScreenCaptureEnabled != prevScreenCaptureEnabled;
            // The previous values are updated before anything is applied, so nested code reading
            // the flags sees no pending toggle.
            prevWebcamEnabled = appData.isWebcamEnabled;
            prevScreenCaptureEnabled = appData.isScreenCaptureEnabled;

            // Persist the flips so the state survives a restart.
            PlayerPrefs.SetInt(KeyCameraEnabled, appData.isWebcamEnabled ? 1 : 0);
            PlayerPrefs.SetInt(KeyScreenCapture, appData.isScreenCaptureEnabled ? 1 : 0);
            PlayerPrefs.Save();

            ApplyCaptureState(webcamTransition);
            if (webcamTransition)
            {
                if (electronUI != null && electronUI.IsConnected)
                    electronUI.SendCameraState(appData.isWebcamEnabled);
                pipecatController?.SetWebcamEnabled(appData.isWebcamEnabled);
                if (appData.isWebcamEnabled)
                {
                    pipecatController?.SendCameraFrameOnActivation();

                    // Activating the camera completes the "turn me on" prompt.
                    EndCameraHighlight();
                }
            }
            if (screenTransition)
            {
                pipecatController?.SetScreenCaptureEnabled(appData.isScreenCaptureEnabled);
                if (appData.isScreenCaptureEnabled)
                    pipecatController?.SendScreenshotFrameOnActivation();
            }

            // Echo post-apply state so the panel updates immediately.
            if ((webcamTransition || screenTransition)
                && electronUI != null && electronUI.IsConnected)
            {
                electronUI.SendSettings(
                    (int)appData.pttKey,
                    (int)appData.pttModifier,
                    appData.micData.selectedMicrophone ?? "",
                    appData.micData.selectedMicEndpointId ?? "",
                    appData.selectedSpeakerId ?? "",
                    appData.selectedCamera ?? "",
                    appData.useColourfulBackground,
                    appData.isScreenCaptureEnabled,
                    appData.isWebcamEnabled,
                    appData.isStreamingModeEnabled,
                    appData.isStartOnLoginEnabled,
                    appData.outputVolume,
                    appData.isCharacterMusicEnabled,
                    appData.isContinuousVoiceEnabled);
            }
        }

        if (cameraHighlightActive && Time.unscaledTime >= cameraHighlightDeadline)
            EndCameraHighlight();

        UpdateCameraPreviewWindow();
        UpdateMicModeButton();
        // Keep-it-alive heartbeat: if the user still wants the webcam on, recover a stalled pipeline.
        CheckWebcamStall();
        UpdateMuteState();
        UpdateDisplayThumbs();
        UpdateExternalVolumeChange();

        UpdateSceneLoadProgress();
        HandlePTTInput();
        HandleShowAreaInput();

        ApplyPendingBootViewMode();
        HandleElectronUiMode();
        PollLoginDragShm();

        compactUI?.UpdateView(appData);
        pipController?.UpdateView(appData);
        frostedGlassBg?.UpdateView(appData);
        UpdateElectronState();
    }

    private void HandleElectronUiMode()
    {
        if (appData.uiMode == prevUIMode)
            return;
        prevUIMode = appData.uiMode;
        // Taskbar and save run even when the panel is disconnected. The mode token is sent only
        // while connected, and onReady covers reconnects with a full state sync.
        ApplyTaskbarVisibility();
        SaveViewMode(appData.uiMode);
        if (electronUI == null || !electronUI.IsConnected)
            return;
        electronUI.SendUiMode(ElectronModeToken(appData.uiMode));
    }

    /// <summary>
    /// Compact and any mode not listed map to "transparent", which onSetViewMode maps back to
    /// Compact.
    /// </summary>
    public static string ElectronModeToken(AppData.UIMode mode)
    {
        switch (mode)
        {
            case AppData.UIMode.Hidden:               return "hidden";
            case AppData.UIMode.OnboardingRight:      return "onboarding-right";
            case AppData.UIMode.PictureInPicture:     return "pip";
            case AppData.UIMode.FullScreen:           return "enlarged";
            case AppData.UIMode.CompactWithBackground: return "background";
            case AppData.UIMode.Holographic:          return "holographic";
            default:                                  return "transparent";
        }
    }

    // Forwards the currently-loading scene's download progress; null = nothing in flight.
    private void UpdateSceneLoadProgress()
    {
        string active = SceneLoader.LoadingSceneId;
        if (active == null)
        {
            // The closing (id, 1, false) message goes out only for loads whose overlay was shown.
            // A load suppressed at its first poll sends nothing from start to end.
            if (progressActiveSceneId != null && !progressOverlaySuppressed)
                electronUI?.SendSceneLoadProgress(progressActiveSceneId, 1f, false);
            progressActiveSceneId = null;
            progressOverlaySuppressed = false;
            lastProgressSent = -1f;
            return;
        }

        float raw = SceneLoader.GetSceneDownloadProgress(active);
        float progress = Mathf.Clamp01(raw);
        // The first poll of a new scene id always sends, skipping the 100 ms throttle below.
        // lastProgressSent starts at -1, so no real value matches it.
        bool newLoad = progressActiveSceneId != active;
        if (newLoad)
        {
            progressActiveSceneId = active;
            // A scene that is already complete on the first poll loads instantly —
            // it doesn't get the overlay.
            progressOverlaySuppressed = raw >= 1f;
        }
        if (progressOverlaySuppressed)
            return;
        if (!newLoad)
        {
            // Per-frame values would spam the socket; send at most every 100 ms,
            // and only on a real change.
            if (Time.realtimeSinceStartup - lastProgressSendTime < 0.1f
                || Mathf.Approximately(progress, lastProgressSent))
                return;
        }
        lastProgressSent = progress;
        lastProgressSendTime = Time.realtimeSinceStartup;
        electronUI?.SendSceneLoadProgress(active, progress, true);
    }

    // When another process's window takes the foreground and covers its whole monitor,
    // re-assert the overlay as topmost.
    private void OnSystemForegroundChanged(IntPtr fg)
    {
        // The filters run in order: visible mode, a foreign non-null window, one covering its
        // monitor, and our own window visible.
        if (appData == null || appData.uiMode == AppData.UIMode.Hidden) return;
        if (fg == IntPtr.Zero || WindowsAPI.IsOwnProcessWindow(fg)) return;
        if (!WindowsAPI.CoversItsMonitor(fg)) return;
        if (!WindowsAPI.IsVisible(WindowsAPI.MainHwnd)) return;
        Debug.Log("[UIController] Fullscreen window took foreground — re-pinning topmost");
        WindowsAPI.ReassertTopmost(WindowsAPI.MainHwnd);
    }

    // If the audio session's volume drifted from appData.outputVolume, someone moved the
    // Windows Volume Mixer slider: adopt that value, persist it, and echo it to the panel.
    private void UpdateExternalVolumeChange()
    {
        // The countdown starts at 0, so the first call takes it to -1 and checks at once. After
        // that it is reset to 60, and the check runs again on the 60th following call.
        if (--sessionVolumeCheckCountdown > 0)
        {
            return;
        }
        sessionVolumeCheckCountdown = SessionVolumeCheckStrideFrames;

        if (!NativeAudioRender.IsRendering)
        {
            return;
        }
        if (!NativeAudioRender.TryGetSessionVolume(out float sessionVolume))
        {
            return;
        }

        // Differences under 0.5% are drift, not a move.
        if (Mathf.Abs(sessionVolume - appData.outputVolume) < 0.005f)
        {
            return;
        }

        // Differences under 0.005 are ignored: 0.800 against 0.803 is kept, while 0.800 against
        // 0.810 is adopted.
        appData.outputVolume = sessionVolume;
        PlayerPrefs.SetFloat(KeyOutputVolume, sessionVolume);
        PlayerPrefs.Save();
        EchoSettings();
    }

    // Once per second while the display picker is visible.
    private void UpdateDisplayThumbs()
    {
        if (!displayThumbsActive || electronUI == null || displayThumbsInFlight)
        {
            return;
        }
        if (Time.unscaledTime < nextDisplayThumbsAt)
        {
            return;
        }
        // The next time is set when a capture starts, not when it ends, so polls begin 1 s apart.
        // A capture that runs longer than 1 s just delays the next start through the in-flight
        // flag.
        nextDisplayThumbsAt = Time.unscaledTime + 1f;
        _ = SendDisplayThumbsAsync(appData.screenCaptureDisplayId);
    }

    private async System.Threading.Tasks.Task SendDisplayThumbsAsync(string savedId)
    {
        // The flag is set before the first await and cleared in finally, even on exceptions.
        // UpdateDisplayThumbs therefore never starts a second capture while one is running.
        displayThumbsInFlight = true;
        try
        {
            // Enumerating and capturing every display runs off the main thread.
            var payload = await System.Threading.Tasks.Task.Run(() =>
            {
                // The pool-thread lambda reads only the savedId argument and static capture
                // helpers. appData was read by the caller before the hop.
                var displays = UI.WebUI.DisplayCapture.Enumerate();
                var items = new Newtonsoft.Json.Linq.JArray();
                foreach (var d in displays)
                {
                    var bytes = UI.WebUI.DisplayCapture.CaptureJpeg(d.rect, DisplayThumbWidth, DisplayThumbHeight, 70);
                    items.Add(new Newtonsoft.Json.Linq.JObject
                    {
                        ["id"] = d.id,
                        ["primary"] = d.primary,
                        ["width"] = d.rect.width,
                        ["height"] = d.rect.height,
                        ["jpeg"] = bytes != null ? Convert.ToBase64String(bytes) : null,
                    });
                }

                return new Newtonsoft.Json.Linq.JObject
                {
                    ["selectedId"] = EffectiveScreenCaptureDisplayId(displays, savedId),
                    ["displays"] = items,
                };
            });
            // Panel closed (or toggled off) while the shots were in flight — drop the payload.
            if (displayThumbsActive)
            {
                electronUI?.SendDisplayThumbs(payload);
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[UIController] display thumbnails failed: {ex.Message}");
        }
        finally
        {
            displayThumbsInFlight = false;
        }
    }

    // What the panel actually captures: the saved display, else the primary, else the first one.
    private static string EffectiveScreenCaptureDisplayId(
        System.Collections.Generic.List<UI.WebUI.DisplayCapture.Display> displays, string savedId)
    {
        string primaryId = null;
        foreach (var d in displays)
        {
            if (d.id == savedId)
            {
                return d.id;
            }
            if (d.primary)
            {
                primaryId = d.id;
            }
        }
        // A savedId with no match, including the default "", falls to the primary display, then to
        // the first listed one. An empty list gives "".
        return primaryId ?? (displays.Count > 0 ? displays[0].id : "");
    }

    // "" = primary (default).
    private void SaveScreenCaptureDisplay(string id)
    {
        appData.screenCaptureDisplayId = id ?? "";
        PlayerPrefs.SetString(KeyScreenCaptureDisplay, appData.screenCaptureDisplayId);
        PlayerPrefs.Save();
        Debug.Log($"[UIController] screen sharing display → '{appData.screenCaptureDisplayId}'");
        // The active-display marker must follow the click, not the next 1 s poll.
        nextDisplayThumbsAt = 0f;
    }

    private const int SelectedDisplayWidth = 1280;
    private const int SelectedDisplayHeight = 720;

    // Returns null when the selected display is missing or is the primary.
    private System.Threading.Tasks.Task<byte[]> CaptureSelectedDisplayJpegAsync()
    {
        // The display id is read before Task.Run, so the pool thread never reads appData.
        string savedId = appData.screenCaptureDisplayId;
        return System.Threading.Tasks.Task.Run(() =>
        {
            if (!UI.WebUI.DisplayCapture.TryFind(savedId, out var display))
                return null;
            if (display.primary)
                return null;
            return UI.WebUI.DisplayCapture.CaptureJpeg(
                display.rect, SelectedDisplayWidth, SelectedDisplayHeight, 85);
        });
    }

    // Speaker mute uses AudioListener.volume. Character audio runs on its own NAudio output,
    // so also toggle its mute flag.
    private void UpdateMuteState()
    {
        if (appData.isSpeakerOn == prevSpeakerOn)
        {
            return;
        }
        // prevSpeakerOn starts true, so a speaker that is off when this first runs is muted on the
        // first call.
        prevSpeakerOn = appData.isSpeakerOn;
        bool muted = !appData.isSpeakerOn;
        AudioListener.volume = muted ? 0f : 1f;
        ((appData.sceneData?.characterData?.characterAudioPlayer) as NAudioCharacterAudioPlayer)
            ?.audioOutput?.SetMuted(muted);
        // Echo the real mute state to the panels.
        if (electronUI != null && electronUI.IsConnected)
        {
            electronUI.SendMuteState(muted);
        }
    }

    private void UpdateElectronState()
    {
        if (electronUI == null || !electronUI.IsConnected) return;

        if (!sttSubscribed)
        {
            SyncSttSubscriptions();
        }

        UpdateContinuousPill();

        // Mic state → panel (only on change to avoid spam)
        bool micOn = appData.micData.micState == MicData.MicState.USER_SPEAKING;
        if (micOn != prevMicOn)
        {
            prevMicOn = micOn;
            electronUI.SendMicState(micOn);
        }

        // Mic spectrum: forward while the mic is on, plus while the PTT key is held in
        // continuous mode during onboarding.
        bool keepingWarm = appData.micData.continuousMode
                           && appData.isPttKeyDown
                           && !LoginService.IsOnboardingComplete
                           && !string.IsNullOrEmpty(appData.authToken);
        if ((micOn || keepingWarm) && appData.micData.micSpectrum != null)
        {
            electronUI.SendSpectrum(appData.micData.micSpectrum);
        }

        // Window screen position → panel (only on change).
        if (WindowsAPI.TryGetMainWindowHandle(out IntPtr hwnd) &&
            WindowsAPI.TryGetWindowRect(hwnd, out RectInt r))
        {
            // DPI scale is floored at 1.0. A resend needs a rect change or a DPI change of more
            // than 0.01, and hasSentWindowPos forces the first send.
            float dpi = Mathf.Max(WindowsAPI.GetDpiScale(hwnd), 1f);
            if (!hasSentWindowPos ||
                r.x != lastSentWinX || r.y != lastSentWinY ||
                r.width != lastSentWinW || r.height != lastSentWinH ||
                Mathf.Abs(dpi - lastSentWinDpi) > 0.01f)
            {
                lastSentWinX = r.x;
                lastSentWinY = r.y;
                lastSentWinW = r.width;
                lastSentWinH = r.height;
                lastSentWinDpi = dpi;
                hasSentWindowPos = true;
                electronUI.SendWindowPos(r.x, r.y, r.width, r.height, dpi);
            }
        }
    }

    private void EnsureElectronUI()
    {
        if (electronUI != null) return;

        var go = new GameObject("ElectronUI");
        electronUI = go.AddComponent<ElectronProcessManager>();

        // Wire inbound callbacks.
        electronUI.onReady = () =>
        {
            // Order on connect: full state sync first, then camera state, settings, the window
            // handle, and finally the auth token.
            electronUI.SendStateSync(appData, pipecatController != null ? pipecatController.characterId : null);
            WindowsAPI.UpdateTrayCharacterIcon(appData.startSceneId?.ToLowerInvariant());
            electronUI.SendCameraState(appData.isWebcamEnabled);
            EchoSettings();
            electronUI.SendUnityHwnd();
            electronUI.SendAuthToken(appData.authToken, LoginService.IsOnboardingComplete,
                appData.authUserId ?? "");
        };
        electronUI.onPTTStart = () =>
        {
            // Continuous mode: the mic is always live, there's no key turn to start.
            if (appData.micData.continuousMode)
                return;
            StartSpeaking();
        };
        electronUI.onPTTStop = () =>
        {
            if (appData.micData.continuousMode)
                return;
            StopSpeakingDelayed();
            // The panel's PTT stop also ends a toggled recording, just as a key-down does in
            // HandlePTTInput.
            if (pttState == PttState.ToggledRecording)
                ResetPttState();
        };
        electronUI.onSubmitText = (text, attachments) => SendText(text, attachments);
        electronUI.onPttAttachments = atts => pipecatController?.QueueTurnAttachments(atts);
        electronUI.onInputAttachmentsState = count => inputPillAttachmentCount = count;

        // Carry the panel's analytics session id onto the app data.
        electronUI.onPostHogSessionId = id => { if (appData != null) appData.posthogSessionId = id; };

        electronUI.onAppLanguage = lang =>
        {
            if (AppLanguage.Report(lang))
            {
                // Recycle only after the showing surface has had a frame to apply the new strings.
                StartCoroutine(RecycleWebSurfacesNextFrame());
            }
        };

        // Wire panel button actions to Unity state.
        electronUI.onToggleMute = () => appData.isSpeakerOn = !appData.isSpeakerOn;
        electronUI.onToggleCamera = () => appData.isWebcamEnabled = !appData.isWebcamEnabled;

        // Applied by the Update() edge detector, same as the other capture toggles.
        electronUI.onScreenCaptureChanged = enabled => appData.isScreenCaptureEnabled = enabled;
        electronUI.onEnterPiP = () => EnterPiP();
        electronUI.onSetViewMode = mode =>
        {
            // Inverse of ElectronModeToken. Both tables have to change together, or a mode echoed
            // by the panel would map to a different mode or be ignored.
            var target = mode switch
            {
                "hidden"               => AppData.UIMode.Hidden,
                "onboarding-right"     => AppData.UIMode.OnboardingRight,
                "transparent"          => AppData.UIMode.Compact,
                "background"           => AppData.UIMode.CompactWithBackground,
                "enlarged"             => AppData.UIMode.FullScreen,
                "pip"                  => AppData.UIMode.PictureInPicture,
                "holographic"          => AppData.UIMode.Holographic,
                // Unknown token → leave the mode alone.
                _                      => appData.uiMode,
            };
            Debug.Log($"[UIController] onSetViewMode mode=\"{mode}\" target={target} current={appData.uiMode}");
            if (target == appData.uiMode)
                return;

            // From Hidden / OnboardingRight only Hidden, OnboardingRight and Compact are allowed.
            if ((appData.uiMode == AppData.UIMode.Hidden
                 || appData.uiMode == AppData.UIMode.OnboardingRight)
                && target != AppData.UIMode.Hidden
                && target != AppData.UIMode.OnboardingRight
                && target != AppData.UIMode.Compact)
            {
                return;
            }
            appData.uiMode = target;
        };

        electronUI.onOpenSettings = () =>
        {
            OpenSettingsFromUser();
        };

        electronUI.onUsageLimit = (exceeded, resetsAtMs) =>
        {
            var pc = pipecatController;
            if (pc == null) return;
            bool limited = exceeded;
            // resetsAtMs is milliseconds since the Unix epoch, converted to a UTC DateTime. An
            // absent value passes null.
            DateTime? resetsAt = resetsAtMs.HasValue
                ? DateTimeOffset.FromUnixTimeMilliseconds(resetsAtMs.Value).UtcDateTime
                : (DateTime?)null;
            pc.OnUsageLimit(limited, resetsAt);
        };

        // The paywall closed: one idempotent retry in case we are still held on a limit.
        electronUI.onSubscriptionClosed = () =>
            pipecatController?.RetryAfterLimit("paywall closed");

        electronUI.onOpenTelegramChat = () =>
        {
            var characterId = pipecatController != null ? pipecatController.characterId : null;
            if (string.IsNullOrEmpty(characterId))
            {
                Debug.LogWarning("[UIController] OPEN_TELEGRAM_CHAT: no active characterId");
                return;
            }

            // Fast path: we already know this character's bot — deep link straight from cache.
            if (!string.IsNullOrEmpty(cachedBotUsername) &&
                cachedBotCharacterId == characterId)
            {
                // The cache is filled by PollTelegramStatusOnce when the context menu opens. It is
                // tied to a character id, so after a switch this falls to the backend request.
                Application.OpenURL("https://t.me/" + cachedBotUsername);
                return;
            }

            var authVal = LoginService.LoadAuth();
            var token = authVal.token;
            if (string.IsNullOrEmpty(token))
            {
                Debug.LogWarning("[UIController] OPEN_TELEGRAM_CHAT: no stored auth token");
                return;
            }
            // Cold path: ask the backend for the deep link.
            StartCoroutine(TelegramLinkService.Init(
                LoginService.BaseUrl, token, characterId,
                onSuccess: response =>
                {
                    if (!string.IsNullOrEmpty(response.deepLinkUrl))
                        Application.OpenURL(response.deepLinkUrl);
                },
                onError: err => Debug.LogWarning("[UIController] Telegram init failed: " + err),
                onUnauthorized: () => Debug.LogWarning("[UIController] Telegram init: 401 — auth stale")));
        };

        // Bot-connected detection runs when the context menu opens.
        electronUI.onContextMenuOpening = () =>
        {
            appData.contextMenuOpen = true;
            StartCoroutine(PollTelegramStatusOnce());
        };
        electronUI.onQuit = () => Application.Quit();
        electronUI.onFeedbackMail = () => FeedbackMail.Open(
            appData.authUserId, appData.userEmail,
            pipecatController != null ? pipecatController.characterId : null,
            appData.uiMode.ToString());

        // Settings panel — persisted to PlayerPrefs so values survive a Unity restart.
        electronUI.onPTTKeyChanged = (key, mod) => SavePTTKey((KeyCode)key, (KeyCode)mod);
        electronUI.onShowAreaKeyChanged = (key, mod) => SaveShowAreaKey((KeyCode)key, (KeyCode)mod);
        electronUI.onMicChanged = mic => SaveMicrophone(mic);
        electronUI.onSpeakerChanged = spk => SaveSpeaker(spk);
        electronUI.onOutputVolumeChanged = v => SaveOutputVolume(v);
        electronUI.onReconnectNow = () => pipecatController?.RetryConnectionNow();
        electronUI.onCameraChanged = camera => SaveCamera(camera);

        // Update() detects the appData toggle, applies it and echoes back.
        electronUI.onCameraEnabledChanged = enabled => appData.isWebcamEnabled = enabled;

        // Camera preview ON/OFF from the panel — gates forwarding frames to Electron.
        electronUI.onWebcamPreviewChanged = active => webcamPreviewActive = active;

        // Display thumbnails are sent only while the panel asks for them; the poll
        // restarts on the edge so a re-shown picker gets thumbs within a second.
        electronUI.onDisplayThumbsChanged = active =>
        {
            displayThumbsActive = active;
            // Resetting the next time to 0 makes the first thumbnail poll run on the next call.
            nextDisplayThumbsAt = 0f;
        };
        electronUI.onScreenCaptureDisplaySelected = id => SaveScreenCaptureDisplay(id);

        // Screenshot of the selected (non-primary) display for the pipecat side.
        if (pipecatController != null)
        {
            // The pipecat side gets the capture delegate only if the controller is present when
            // the web UI is built.
            pipecatController.captureSelectedDisplay = CaptureSelectedDisplayJpegAsync;
        }

        electronUI.onTestSpeaker = () => PlayTestSpeaker();

        electronUI.onCharacterChanged = characterId => HandleCharacterChanged(characterId);
        electronUI.onCharacterOutboundEffect = PlayCharacterOutboundEffect;
        electronUI.onOnboardingHighlightDismissed = target =>
        {
            if (target == HighlightTargetCamera)
                EndCameraHighlight();
        };
        electronUI.onOnboardingMemoryResult = HandleOnboardingMemoryResult;

        // Account actions from the panel.
        electronUI.onLogout = () => HandleLogout();

        electronUI.onDeleteAccount = () => HandleDeleteAccount();

        electronUI.onRecharge = () => HandleRecharge();

        electronUI.onLoginGoogle = () => StartCoroutine(GoogleSignInAndNotify());

        electronUI.onLoginGuest = () =>
            StartCoroutine(LoginService.SignInAnonymous(
                OnAuthSuccess,
                error => Debug.LogWarning("[UIController] Guest login error: " + error)));

        electronUI.onSessionToken = (token, userId, name, email) =>
        {
            // An empty token is reported to the panel as an auth error and is never saved.
            if (string.IsNullOrEmpty(token))
            {
                OnAuthError("Empty session token from Electron");
                return;
            }
            LoginService.SaveAuth(token, userId, name, email);
            HandleLoginSuccess(token, userId);
        };

        electronUI.onTextInputFocused = focused => appData.isTextInputFocused = focused;
        electronUI.onUserTyping = typing => pipecatController?.SetUserTyping(typing);

        electronUI.onContextMenuClosed = () => appData.contextMenuOpen = false;

        electronUI.onSettingsClosed = () => { };

        electronUI.onDeviceListNeeded = () => RefreshAndPushDevices();

        // Input pill closed. If the user was holding PTT, that ends the turn.
        electronUI.onInputClosed = () =>
        {
            if (pttState == PttState.HoldingPtt)
            {
                StopSpeakingDelayed();
                ResetPttState();
            }

            appData.isTextInputFocused = false;

            pipecatController?.SetUserTyping(false);
        };

        electronUI.onReassertTopmost = () =>
        {
            if (appData.uiMode == AppData.UIMode.OnboardingRight)
            {
                var hwnd = WindowsAPI.MainHwnd;
                if (hwnd != IntPtr.Zero)
                    WindowsAPI.ReassertTopmost(hwnd);
            }
        };

        electronUI.onClearOnboardingState = () =>
        {
            Debug.Log("[UIController] CLEAR_ONBOARDING_STATE — wiping onboarding-complete flag and auth");
            if (pipecatController != null)
            {
                pipecatController.NotifyUserInputReleased();
                pipecatController.MakeSureCharacterInterrupted();
                pipecatController.Disconnect();
            }
            LoginService.ClearOnboardingState();
        };

        electronUI.onMarkOnboardingComplete = () =>
        {
            Debug.Log("[UIController] MARK_ONBOARDING_COMPLETE — flipping PlayerPref + UIMode → Compact");
            LoginService.MarkOnboardingComplete();

            appData.uiMode = AppData.UIMode.Compact;
        };

        // "Nice to hear your voice" — the one-line acknowledgment played during onboarding
        // once the user's voice reaches the mic.
        electronUI.onPlayOnboardingNiceToHear = () =>
        {
            var player = OnboardingYukiAudioPlayer.INSTANCE;
            if (player == null)
            {
                Debug.LogWarning("[UIController] PLAY_ONBOARDING_NICE_TO_HEAR but OnboardingYukiAudioPlayer.INSTANCE is null — clip skipped.");
                return;
            }
            Debug.Log("[UIController] PLAY_ONBOARDING_NICE_TO_HEAR received — dispatching to OnboardingYukiAudioPlayer.PlayNiceToHearYou");
            player.PlayNiceToHearYou(() => electronUI?.SendOnboardingReplyDone());

            // Light up the speaking state while the clip plays.
            var cd = appData.sceneData != null ? appData.sceneData.characterData : null;
            if (cd != null && cd.isSpeaking) electronUI?.SendCharacterSpeakingState(true);

            // The clip is scripted, so send its transcript line ourselves.
            string contextId = "yuki_onboarding_nice_to_hear_transcript_" + Guid.NewGuid().ToString("N");
            // A fresh Guid per playback gives each scripted line its own context id.
            electronUI?.SendCharacterTranscript("Nice to hear your voice!", false, contextId);
        };

        // ========= Memory reset + count =========
        electronUI.onResetMemory = () => HandleResetMemory();
        electronUI.onMemoryCountRequest = () => HandleMemoryCountRequest();

        // ========= Check for updates =========
        electronUI.onCheckForUpdates = () => LauncherUpdateService.CheckForUpdates(
            (status, version, error) => electronUI?.SendUpdateCheckResult(status, version, error));

        electronUI.onInstallUpdateAndRestart = () =>
        {
            if (!LauncherUpdateService.InstallUpdateAndRestart())
            {
                electronUI?.SendUpdateCheckResult("error", "", "Could not start the updater");
            }
        };

        electronUI.onColourfulBackgroundChanged = enabled =>
        {
            appData.useColourfulBackground = enabled;
            PlayerPrefs.SetInt(KeyColourfulBackground, enabled ? 1 : 0);
            PlayerPrefs.Save();
            // The colourful-background flag takes effect at once by re-applying the current mode's
            // default background.
            pipController?.ApplyDefaultBackgroundForMode(appData.uiMode, false);
            electronUI?.SendSettings(
                (int)appData.pttKey, (int)appData.pttModifier,
                appData.micData.selectedMicrophone ?? "", appData.micData.selectedMicEndpointId ?? "",
                appData.selectedSpeakerId ?? "", appData.selectedCamera ?? "",
                appData.useColourfulBackground, appData.isScreenCaptureEnabled,
                appData.isWebcamEnabled, appData.isStreamingModeEnabled,
                appData.isStartOnLoginEnabled, appData.outputVolume,
                appData.isCharacterMusicEnabled, appData.isContinuousVoiceEnabled);
        };
        electronUI.onCharacterMusicChanged = enabled =>
        {
            appData.isCharacterMusicEnabled = enabled;
            PlayerPrefs.SetInt(KeyCharacterMusic, enabled ? 1 : 0);
            PlayerPrefs.Save();
            electronUI?.SendSettings(
                (int)appData.pttKey, (int)appData.pttModifier,
                appData.micData.selectedMicrophone ?? "", appData.micData.selectedMicEndpointId ?? "",
                appData.selectedSpeakerId ?? "", appData.selectedCamera ?? "",
                appData.useColourfulBackground, appData.isScreenCaptureEnabled,
                appData.isWebcamEnabled, appData.isStreamingModeEnabled,
                appData.isStartOnLoginEnabled, appData.outputVolume,
                appData.isCharacterMusicEnabled, appData.isContinuousVoiceEnabled);
        };

        electronUI.onCharacterThemeChanged = (characterId, enabled) =>
        {
            var theme = ThemeOf(characterId);
            if (theme == null)
            {
                Debug.LogWarning($"[UIController] CHARACTER_THEME_CHANGED: '{characterId}' has no theme — ignoring.");
                return;
            }
            CharacterThemeSettings.SetEnabled(theme.kind, characterId, enabled);
        };

        electronUI.onContinuousVoiceChanged = SetContinuousVoiceEnabled;
        electronUI.onStreamingModeChanged = enabled =>
        {
            appData.isStreamingModeEnabled = enabled;
            PlayerPrefs.SetInt(KeyStreamingMode, enabled ? 1 : 0);
            PlayerPrefs.Save();
            ApplyTaskbarVisibility();
            electronUI?.SendSettings(
                (int)appData.pttKey, (int)appData.pttModifier,
                appData.micData.selectedMicrophone ?? "", appData.micData.selectedMicEndpointId ?? "",
                appData.selectedSpeakerId ?? "", appData.selectedCamera ?? "",
                appData.useColourfulBackground, appData.isScreenCaptureEnabled,
                appData.isWebcamEnabled, appData.isStreamingModeEnabled,
                appData.isStartOnLoginEnabled, appData.outputVolume,
                appData.isCharacterMusicEnabled, appData.isContinuousVoiceEnabled);
        };
        electronUI.onStartOnLoginChanged = enabled =>
        {
            // The registry entry is ground truth — read back what actually stuck.
            if (WindowsStartup.IsSupported)
            {
                WindowsStartup.SetEnabled(enabled);
                // The stored value is the registry read-back, not the requested value, so a failed
                // write shows as OFF in the echoed settings.
                appData.isStartOnLoginEnabled = WindowsStartup.IsEnabled();
            }
            else
            {
                // Unsupported platforms just remember the choice.
                appData.isStartOnLoginEnabled = enabled;
            }
            PlayerPrefs.SetInt(KeyStartOnLogin, appData.isStartOnLoginEnabled ? 1 : 0);
            PlayerPrefs.Save();
            electronUI?.SendSettings(
                (int)appData.pttKey, (int)appData.pttModifier,
                appData.micData.selectedMicrophone ?? "", appData.micData.selectedMicEndpointId ?? "",
                appData.selectedSpeakerId ?? "", appData.selectedCamera ?? "",
                appData.useColourfulBackground, appData.isScreenCaptureEnabled,
                appData.isWebcamEnabled, appData.isStreamingModeEnabled,
                appData.isStartOnLoginEnabled, appData.outputVolume,
                appData.isCharacterMusicEnabled, appData.isContinuousVoiceEnabled);
        };

        electronUI.Initialize();

        if (electronUI.WebUIWindows != null)
        {
            electronUI.WebUIWindows.onLoginMovedLogical = (lx, ly, lw, lh) =>
            {
                if (appData.uiMode == AppData.UIMode.OnboardingRight)
                    MoveUnityToFollowLogin(lx, ly, lw, lh);
            };
        }

        Debug.Log("[UIController] ElectronProcessManager initialized.");
    }

    private IEnumerator GoogleSignInAndNotify()
    {
        string idToken = null;
        string oauthError = null;

        yield return GoogleSignInService.SignIn(
            token => idToken = token,
            error => oauthError = error);

        if (!string.IsNullOrEmpty(oauthError))
        {
            OnAuthError(oauthError);
            yield break;
        }

        yield return LoginService.SignInSocial("google", idToken, OnAuthSuccess, OnAuthError);
    }

    private void OnAuthSuccess(LoginService.AuthResponse response)
    {
        // The token falls back to the session's token, and the user id falls back to the session's
        // user id, then to "".
        string token = response.token ?? response.session?.token;
        string userId = response.user?.id ?? response.session?.userId;
        HandleLoginSuccess(token, userId ?? "");
    }

    private void OnAuthError(string error)
    {
        Debug.LogWarning("[UIController] Auth error: " + error);
        electronUI?.SendAuthError(error ?? "Sign-in failed");
    }

    private void PollLoginDragShm()
    {
        // Only during OnboardingRight.
        if (appData.uiMode != AppData.UIMode.OnboardingRight) return;
        if (!LoginDragShm.TryReadNew(out var snap)) return;
        MoveUnityToFollowLogin(snap.x, snap.y, snap.w, snap.h);
    }

    // Move our window so it follows the login window: anchored at login's Y + 300 logical,
    // horizontally offset from login's center, scaled by the window's DPI.
    private void MoveUnityToFollowLogin(int lx, int ly, int lw, int lh)
    {
        var hwnd = WindowsAPI.MainHwnd;
        if (hwnd == IntPtr.Zero)
        {
            Debug.Log("[UIController] MoveUnityToFollowLogin: no cached hwnd");
            return;
        }
        if (!WindowsAPI.TryGetWindowRect(hwnd, out var rect))
        {
            Debug.Log("[UIController] MoveUnityToFollowLogin: TryGetWindowRect failed");
            return;
        }
        float dpi = Mathf.Max(WindowsAPI.GetDpiScale(hwnd), 1f);

        const double dx = 30;
        const double dy = 300;
        // Worked example with lx=100, ly=50, lw=1000, dpi=1.5 and a 400x600 window. headLogicalX =
        // 100 + 280/2 = 240 and the cap Y is 350, so the physical head point is (1440, 525). The
        // target top-left is (1440 - 200 + 45, 525 - 300) = (1285, 225).
        int headLogicalX     = lx + (lw - 720) / 2;
        int headLogicalCapY  = ly + (int)dy;
        int headPhysicalX    = Mathf.RoundToInt((headLogicalX + 720) * dpi);
        int headPhysicalY    = Mathf.RoundToInt(headLogicalCapY * dpi);

        int wantX = headPhysicalX - rect.width / 2 + Mathf.RoundToInt((float)(dx * dpi));
        int wantY = headPhysicalY - rect.height / 2;
        // This is called on every new snapshot and at mode entry, so skipping an unchanged
        // position avoids a SetWindowTopLeft call on each one.
        if (rect.x == wantX && rect.y == wantY) return;
        WindowsAPI.SetWindowTopLeft(hwnd, wantX, wantY);
    }

    /// <summary>
    /// The PTT gesture states.
    /// </summary>
    private enum PttState
    {
        /// <summary>No PTT activity. Initial state and terminal state after any release.</summary>
        Idle,
        /// <summary>
        /// PTT key depressed, hold threshold not yet crossed. If the key is released
        /// while still in this state, it's a <b>tap</b>: open the text input pill.
        /// </summary>
        PendingTap,
        /// <summary>
        /// Hold threshold crossed. StartSpeaking + SHOW_INPUT(ptt) fired. Releasing
        /// the PTT key ends the turn (StopSpeaking + HIDE_INPUT).
        /// </summary>
        HoldingPtt,
        /// <summary>
        /// Entered by a tap while attachments are queued. Recording continues until the
        /// next PTT key-down (or the panel's PTT stop) ends the turn.
        /// </summary>
        ToggledRecording,
    }
    private PttState pttState = PttState.Idle;

    // Time the PTT key was pressed, used to measure the hold threshold.
    private float pttDownTime;

    // Thumbnail size of the display picker.
    private const int DisplayThumbWidth = 320;
    private const int DisplayThumbHeight = 180;

    // Attachment count reported by the input pill; a tap with attachments starts a toggled recording.
    private int inputPillAttachmentCount;

    // Set after a key-down finishes a toggled recording, so the key must be released
    // before a fresh PTT cycle can start.
    private bool suppressPttUntilKeyUp;

    private void ApplyContinuousVoice(bool enabled, bool reconnect)
    {
        appData.micData.continuousMode = enabled;
        // Every apply unmutes the always-listening mic, so switching the mode on or off never
        // leaves it muted from before.
        appData.micData.continuousMicMuted = false;
        pipecatController?.SetContinuousMode(enabled);
        if (!enabled) CloseContinuousPill();
        // Only a live conversation is restarted. A disconnected one picks up the new mode on its
        // next Connect.
        if (reconnect && pipecatController != null && pipecatController.IsConnected)
            ReconnectConversation();
    }

    // ----- Backend STT → Electron subtitle plumbing -----

    private void SyncSttSubscriptions()
    {
        // Subscriptions are made once per instance, on the first connected UpdateElectronState
        // call. They are lambdas and are never removed.
        if (sttSubscribed) return;
        if (pipecatController == null) return;

        pipecatController.OnInputAudioTranscriptionDelta += text => electronUI?.SendSttPartial(text, false);
        pipecatController.OnInputAudioTranscriptionCompleted += text => electronUI?.SendSttPartial(text, true);
        pipecatController.OnCharacterTranscriptDelta += (text, final) =>
            electronUI?.SendCharacterTranscript(text, final, pipecatController.CurrentResponseId);
        pipecatController.OnUserSpeechStarted += OnContinuousSpeechStarted;
        pipecatController.OnUserSpeechEnded += OnContinuousSpeechEnded;
        sttSubscribed = true;
    }

    private async void SendText(string text, SubmitAttachment[] attachments)
    {
        bool hasText = !string.IsNullOrWhiteSpace(text);
        bool hasAttachments = attachments != null && attachments.Length != 0;
        if (!hasText && !hasAttachments) return;
        if (pipecatController == null) return;

        userHasTakenATurn = true;
        SpendPttHint();
        try
        {
            // Text is trimmed. A message with attachments only sends "". The turn and hint flags
            // are set before the await, so they apply even if the send throws.
            await pipecatController.SendUserTextMessage(hasText ? text.Trim() : "", attachments);
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }
    }

    // ----- Always-listening input pill -----

    private void OnContinuousSpeechStarted()
    {
        appData.micData.continuousUserSpeaking = true;
        // Clearing the close time cancels a pending linger close, so a pause shorter than 1.4 s
        // keeps the same pill open.
        continuousPillCloseAt = -1f;
        if (continuousPillOpen) return;
        continuousPillOpen = true;
        electronUI?.SendShowInput("ptt");
    }

    private void OnContinuousSpeechEnded()
    {
        appData.micData.continuousUserSpeaking = false;
        // Speech ending at t=10.0 hides the pill at t=11.4, unless OnContinuousSpeechStarted
        // clears the close time first.
        if (continuousPillOpen)
            continuousPillCloseAt = Time.unscaledTime + ContinuousPillLingerSeconds;
    }

    private void UpdateContinuousPill()
    {
        if (!continuousPillOpen || continuousPillCloseAt < 0f) return;
        if (Time.unscaledTime < continuousPillCloseAt) return;
        continuousPillCloseAt = -1f;
        continuousPillOpen = false;
        electronUI?.SendHideInput();
    }

    private void CloseContinuousPill()
    {
        appData.micData.continuousUserSpeaking = false;
        continuousPillCloseAt = -1f;
        if (!continuousPillOpen) return;
        continuousPillOpen = false;
        electronUI?.SendHideInput();
    }

    // ----- Speaking events -----

    public void StartSpeaking()
    {
        // Cancels a FireOnUserSpeakUp still pending from a release less than 0.2 s ago. Without
        // this, a quick release-then-press would raise a stray speak-up after the new speak-down.
        CancelInvoke(nameof(FireOnUserSpeakUp));
        userHasTakenATurn = true;
        SpendPttHint();
        OnUserSpeakDown?.Invoke();
    }

    public void StopSpeakingDelayed()
    {
        // Uses Invoke with a delay, so StartSpeaking can still cancel it within the 0.2 s window.
        // Each call schedules its own invoke.
        Invoke(nameof(FireOnUserSpeakUp), STOP_SPEAKING_DELAY);
    }

    private void FireOnUserSpeakUp()
    {
        OnUserSpeakUp?.Invoke();
    }

    // ----- Session + connection lifecycle -----

    private void HandleLoginSuccess(string token, string userId)
    {
        // HandleLoginSuccess always refreshes auth and pushes it to the panel. Only a completed
        // onboarding also switches to Compact and reconnects.
        appData.authToken = token;
        appData.authUserId = userId;
        appData.userName = LoginService.LoadUserName();
        appData.userEmail = LoginService.LoadUserEmail();
        if (LoginService.IsOnboardingComplete)
        {
            appData.uiMode = AppData.UIMode.Compact;
            ReconnectConversation();
        }
        else
        {
            Debug.Log("[UIController] login success but onboarding incomplete — staying Hidden, state machine drives visibility");
        }
        electronUI?.SendAuthToken(appData.authToken, LoginService.IsOnboardingComplete, appData.authUserId ?? "");
        electronUI?.SendStateSync(appData, pipecatController != null ? pipecatController.characterId : null);
        OnAuthTokenRefreshed?.Invoke();
        Debug.Log("[UIController] Login success — user " + userId);
    }

    private async void ReconnectConversation()
    {
        if (pipecatController == null) return;
        try
        {
            // Disconnect comes first, then the token and both capture flags are pushed before
            // Connect. That way the new session starts with current settings.
            if (pipecatController.IsConnected)
                await pipecatController.Disconnect();
            pipecatController.SetAuthToken(appData.authToken);
            pipecatController.SetScreenCaptureEnabled(appData.isScreenCaptureEnabled);
            pipecatController.SetWebcamEnabled(appData.isWebcamEnabled);
            await pipecatController.Connect();
            Debug.Log("[UIController] Conversation reconnected with new auth token.");
            // This only takes effect on the first successful reconnect of the process; later calls
            // return through onboardingHintSessionBegun.
            BeginOnboardingHintSession();
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }
    }

    private void HandleLogout()
    {
        // Interrupt the in-flight utterance before disconnecting.
        if (pipecatController != null)
        {
            // Input is released and the character interrupted before Disconnect, which is not
            // awaited here.
            pipecatController.NotifyUserInputReleased();
            pipecatController.MakeSureCharacterInterrupted();
            pipecatController.Disconnect();
        }
        LoginService.ClearAuth();
        PlayerPrefs.DeleteKey(KeyPTT);
        PlayerPrefs.DeleteKey(KeyPTTModifier);
        PlayerPrefs.DeleteKey(KeyShowArea);
        PlayerPrefs.DeleteKey(KeyShowAreaModifier);
        PlayerPrefs.DeleteKey(KeyCamera);
        MicPreference.Clear();
        SpeakerPreference.Clear();
        PlayerPrefs.DeleteKey(KeyScreenCapture);
        PlayerPrefs.DeleteKey(KeyScreenCaptureDisplay);
        PlayerPrefs.DeleteKey(KeyCameraEnabled);
        PlayerPrefs.DeleteKey(KeyColourfulBackground);
        // Retired backend-mode toggle.
        PlayerPrefs.DeleteKey("Settings_UsePipecat");
        PlayerPrefs.Save();
        // LoadSettings runs after the deletes, so the wiped keys come back as their defaults.
        // uiMode and auth are set after it, so LoadSettings cannot override them.
        LoadSettings();
        appData.authToken = null;
        appData.authUserId = null;
        appData.userName = null;
        appData.userEmail = null;
        appData.uiMode = AppData.UIMode.Hidden;
        // Always restore the cold-boot default character on logout. The scene is only
        // reloaded when the active character isn't already the default.
        bool loadNeeded = pipecatController != null
                          && pipecatController.characterId != defaultCharacterId;
        if (!string.IsNullOrEmpty(defaultStartSceneId))
        {
            appData.startSceneId = defaultStartSceneId;
            // loadNeeded is computed above, before this call overwrites
            // pipecatController.characterId. Computed after it, the comparison would always see
            // the default and the scene would never reload.
            SetActiveCharacterId(defaultCharacterId);
            if (loadNeeded)
            {
                WindowsAppLoop.INSTANCE?.LoadScene(defaultStartSceneId);
            }
            WindowsAPI.UpdateTrayCharacterIcon(defaultStartSceneId.ToLowerInvariant());
        }

        electronUI?.SendAuthToken("", LoginService.IsOnboardingComplete, "");
        Debug.Log("[UIController] Logged out — auth + user prefs wiped, settings reloaded.");
    }

    /// <summary>
    /// Publishes the backend character catalog to the Electron character picker, limited
    /// to characters whose scene is built and loadable.
    /// </summary>
    public void PublishCharacterCatalog(
        System.Collections.Generic.IReadOnlyList<AnimationConfigService.CharacterInfo> catalog)
    {
        var loadable = new System.Collections.Generic.List<AnimationConfigService.CharacterInfo>();
        if (catalog != null)
        {
            foreach (var info in catalog)
            {
                // Characters whose scene isn't built are dropped here, so the picker only offers
                // switches that can load.
                if (SceneLoader.IsSceneBuilt(info.sceneId))
                {
                    loadable.Add(info);
                }
            }
        }
        // The filtered catalog is stored even when the web windows are missing, so
        // HandleCharacterChanged can still resolve scene ids.
        characterCatalog = loadable;
        if (electronUI?.WebUIWindows == null)
        {
            return;
        }
        var arr = new Newtonsoft.Json.Linq.JArray();
        foreach (var info in loadable)
        {
            var o = new Newtonsoft.Json.Linq.JObject
            {
                ["id"] = info.id,
                ["title"] = info.title,
                ["sceneId"] = info.sceneId,
            };
            // Optional birthday fields.
            if (!string.IsNullOrEmpty(info.birthdayDate)) o["birthdayDate"] = info.birthdayDate;
            if (!string.IsNullOrEmpty(info.birthdayText)) o["birthdayText"] = info.birthdayText;
            // Optional themed UI look: kind + whether the user has it enabled + cloth.
            if (info.theme != null)
            {
                o["theme"] = new Newtonsoft.Json.Linq.JObject
                {
                    ["kind"]    = info.theme.kind,
                    ["enabled"] = CharacterThemeSettings.IsEnabled(info.theme.kind, info.id),
                    ["cloth"]   = info.theme.cloth,
                };
            }
            arr.Add(o);
        }
        // Sticky: the catalog must survive a panel recycle.
        electronUI.WebUIWindows.PushSticky("characters", arr);
        Debug.Log($"[UIController] Published {loadable.Count} loadable character(s) " +
                    $"(of {catalog?.Count ?? 0} from backend).");
    }

    /// <summary>
    /// Electron told us the user picked a different character. Find the matching
    /// scene by id and switch to it.
    /// </summary>
    private void HandleCharacterChanged(string characterId)
    {
        if (string.IsNullOrEmpty(characterId)) return;
        var currentId = pipecatController != null ? pipecatController.characterId : null;
        if (characterId == currentId) return; // no-op

        // Re-entry guard: a switch already mid-flight is still tearing down / building.
        if (characterSwitchInFlight)
        {
            Debug.LogWarning($"[UIController] CHARACTER_CHANGED to '{characterId}' ignored: a character switch is still in progress.");
            return;
        }

        string sceneId = AnimationConfigService.SceneIdOf(characterCatalog, characterId);
        if (string.IsNullOrEmpty(sceneId))
        {
            Debug.LogWarning($"[UIController] CHARACTER_CHANGED: no scene for id '{characterId}' (catalog not loaded?) — ignoring switch.");
            return;
        }

        // The guard is raised before the pick is saved and before either switch path starts. A
        // second CHARACTER_CHANGED during the frame capture or scene load is then rejected above.
        SetCharacterSwitchInFlight(true, characterId);

        // This is the character a later login should restore.
        LoginService.SaveSelectedCharacter(characterId, sceneId);

        var loop = WindowsAppLoop.INSTANCE;

        // Modes whose window stays up through the switch capture a frame of the old
        // character first and show it while loading.
        if (loop != null && UsesFrameCaptureLoadingBackground(appData.uiMode))
        {
            // This runs on WindowsAppLoop, not on this component, and only modes in
            // UsesFrameCaptureLoadingBackground take this path. The coroutine ends by calling
            // FinishCharacterSwitch, which releases the guard.
            loop.StartCoroutine(SwitchWithFrameCapture(sceneId, characterId));
            return;
        }

        // Non-capture modes publish an empty preview object in place of a captured frame.
        electronUI?.WebUIWindows?.PushSticky("scene-load-preview", new Newtonsoft.Json.Linq.JObject());
        FinishCharacterSwitch(sceneId, characterId);
    }

    /// <summary>Re-applies the mode's default background when the character theme look changes.</summary>
    private void OnCharacterThemeLookChanged()
    {
        pipController?.ApplyDefaultBackgroundForMode(appData.uiMode, false);
    }

    /// <summary>
    /// A theme toggle: republish the catalog so the picker repaints.
    /// </summary>
    private void OnCharacterThemeChanged(string characterId)
    {
        PublishCharacterCatalog(characterCatalog);
    }

    /// <summary>The catalog entry's theme for a character, or null when it has none.</summary>
    private CharacterTheme ThemeOf(string characterId)
    {
        if (characterCatalog == null || string.IsNullOrEmpty(characterId)) return null;
        foreach (var info in characterCatalog)
        {
            if (info.id == characterId) return info.theme;
        }
        return null;
    }

    /// <summary>PiP, FullScreen, Compact+background, and Holographic — the modes that
    /// show a captured frame of the old character while switching.</summary>
    private static bool UsesFrameCaptureLoadingBackground(AppData.UIMode mode)
    {
        return mode == AppData.UIMode.PictureInPicture
               || mode == AppData.UIMode.FullScreen
               || mode == AppData.UIMode.CompactWithBackground
               || mode == AppData.UIMode.Holographic;
    }

    /// <summary>
    /// Captures a one-shot frame of the current character and publishes it as
    /// `scene-load-preview` before the switch starts.
    /// </summary>
    private IEnumerator SwitchWithFrameCapture(string sceneId, string characterId)
    {
        yield return CharacterFrameCapture.Capture(png =>
        {
            // A null capture publishes nothing, and the switch still goes ahead.
            if (png != null && electronUI != null && electronUI.WebUIWindows != null)
            {
                electronUI.WebUIWindows.PushSticky(
                    "scene-load-preview",
                    new Newtonsoft.Json.Linq.JObject
                    {
                        ["pngBase64"] = Convert.ToBase64String(png),
                    });
            }
        });

        FinishCharacterSwitch(sceneId, characterId);
    }

    /// <summary>
    /// Pushes the current mic and speaker device status to the panel.
    /// </summary>
    private void PushAudioDeviceStatus()
    {
        electronUI?.WebUIWindows?.PushSticky(
            "audio-device-status",
            new Newtonsoft.Json.Linq.JObject
            {
                ["mic"] = new Newtonsoft.Json.Linq.JObject
                {
                    ["issue"] = IssueKey(AudioDeviceHealth.MicIssue),
                    ["detail"] = AudioDeviceHealth.MicDetail,
                },
                ["speaker"] = new Newtonsoft.Json.Linq.JObject
                {
                    ["issue"] = IssueKey(AudioDeviceHealth.SpeakerIssue),
                    ["detail"] = AudioDeviceHealth.SpeakerDetail,
                },
            });
    }

    private static string IssueKey(AudioDeviceIssue issue)
    {
        switch (issue)
        {
            case AudioDeviceIssue.AccessDenied:      return "access_denied";
            case AudioDeviceIssue.DeviceInUse:       return "in_use";
            case AudioDeviceIssue.DeviceUnavailable: return "unavailable";
            case AudioDeviceIssue.NoDevice:          return "no_device";
            case AudioDeviceIssue.InitFailed:        return "init_failed";
            case AudioDeviceIssue.EngineDown:        return "engine_down";
            default:                                 return "none";
        }
    }

    /// <summary>
    /// The tail shared by both character-change paths: launches the scene switch and
    /// releases the switch guard when it finishes or times out.
    /// </summary>
    private async void FinishCharacterSwitch(string sceneId, string characterId)
    {
        // switching is null when there is no WindowsAppLoop instance. The try then skips the wait,
        // and finally releases the guard straight away.
        var switching = WindowsAppLoop.INSTANCE?.SwitchCharacter(sceneId, characterId);
        WindowsAPI.UpdateTrayCharacterIcon(sceneId.ToLowerInvariant());
        electronUI?.SendStateSync(appData, characterId);
        Debug.Log($"[UIController] Character switching to {characterId} (scene {sceneId})…");
        try
        {
            if (switching != null)
            {
                // Bounded wait: a wedged switch must not hold the in-flight guard forever.
                var done = await System.Threading.Tasks.Task.WhenAny(
                    switching, System.Threading.Tasks.Task.Delay(CharacterSwitchFailsafeMs));
                // Task.Delay(120000) caps the wait at 120 s. On timeout, the return still goes
                // through finally, which releases the guard; the switch task itself is left
                // running and is no longer awaited.
                if (done != switching)
                {
                    Debug.LogError($"[UIController] Character switch to {characterId} still pending " +
                                   $"after {CharacterSwitchFailsafeMs / 1000}s — releasing the switch guard.");
                    return; // finally releases the guard
                }
                // WhenAny only reports which task finished, so the second await is what surfaces a
                // faulted switch into the catch below.
                await switching;
            }
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }
        finally
        {
            SetCharacterSwitchInFlight(false, characterId);
            Debug.Log($"[UIController] Character switch to {characterId} finished.");
        }
    }

    /// <summary>
    /// Sets the switch guard and its watchdog deadline, and tells the panel.
    /// </summary>
    private void SetCharacterSwitchInFlight(bool switching, string characterId)
    {
        characterSwitchInFlight = switching;
        // 120000 / 1000f gives a deadline 120 s of unscaled time ahead. -1 disarms the UpdateData
        // watchdog, which only fires for deadlines above 0.
        characterSwitchDeadline = switching ? Time.unscaledTime + CharacterSwitchFailsafeMs / 1000f : -1f;
        characterSwitchId = switching ? characterId : null;
        electronUI?.WebUIWindows?.PushSticky(
            "character-switching",
            new Newtonsoft.Json.Linq.JObject
            {
                ["switching"] = switching,
                ["characterId"] = characterId,
            });
    }

    /// <summary>
    /// Keeps the pipecat-side character binding in lockstep with the scene-side one.
    /// </summary>
    public void SetActiveCharacterId(string characterId)
    {
        if (pipecatController != null)
            pipecatController.characterId = characterId;
        electronUI?.SendStateSync(appData, characterId);
    }

    /// <summary>
    /// Plays an effect by id. An id the current scene's effects don't have is a silent no-op.
    /// </summary>
    public void PlayCharacterOutboundEffect(string effectId)
    {
        // Lookup and playback both use the current scene's effects data.
        if (string.IsNullOrEmpty(effectId)) return;

        var effectsData = SceneLoop.INSTANCE?.sceneData?.effectsData;
        if (!SceneEffectsController.HasEffect(effectsData, effectId)) return;

        SceneEffectsController.PlayEffect(effectsData, effectId, isCharacterEffect: true);
    }

    /// <summary>
    /// "Delete Account" from the settings panel. Calls the backend with the cached
    /// auth token; on success — and on any failure — wipes local state via HandleLogout().
    /// </summary>
    private void HandleDeleteAccount()
    {
        // Capture token before HandleLogout() clears it.
        string capturedToken = appData.authToken;
        // The token is read before any HandleLogout call, because logout clears appData.authToken.
        if (string.IsNullOrEmpty(capturedToken))
        {
            Debug.LogWarning("[UIController] DeleteAccount called without an auth token; treating as logout.");
            HandleLogout();
            return;
        }

        if (pipecatController != null)
        {
            pipecatController.NotifyUserInputReleased();
            pipecatController.MakeSureCharacterInterrupted();
        }

        // The server result only changes the log line. Both success and error end in HandleLogout.
        StartCoroutine(AccountService.DeleteAccount(
            capturedToken,
            onSuccess: () =>
            {
                Debug.Log("[UIController] DeleteAccount succeeded on server.");
                HandleLogout();
            },
            onError: error =>
            {
                Debug.LogWarning($"[UIController] DeleteAccount failed: {error}. Logging out locally anyway.");
                HandleLogout();
            }));
    }

    private IEnumerator PollTelegramStatusOnce()
    {
        string userToken = (LoginService.LoadAuth()).token;
        string characterId = pipecatController != null ? pipecatController.characterId : null;
        if (string.IsNullOrEmpty(userToken) || string.IsNullOrEmpty(characterId))
        {
            // No auth → treat as not connected.
            cachedBotCharacterId = null;
            cachedBotUsername = null;
            electronUI?.SendTelegramConnected(false);
            yield break;
        }
        yield return TelegramStatusService.GetBots(LoginService.BaseUrl, userToken,
            onSuccess: bots =>
            {
                TelegramStatusService.Bot active = null;
                if (bots != null)
                {
                    foreach (var b in bots)
                    {
                        if (b == null) continue;
                        if (b.characterId != characterId) continue;
                        // The first bot for this character that is not REVOKED (case-insensitive)
                        // wins. Null entries are skipped.
                        if (string.Equals(b.status, "REVOKED", StringComparison.OrdinalIgnoreCase)) continue;
                        active = b;
                        break;
                    }
                }
                if (active != null)
                {
                    cachedBotCharacterId = characterId;
                    cachedBotUsername = active.botUsername;
                }
                else
                {
                    cachedBotCharacterId = null;
                    cachedBotUsername = null;
                }
                electronUI?.SendTelegramConnected(active != null);
            },
            onError: error => Debug.LogWarning("[UIController] Telegram /status failed: " + error),
            onUnauthorized: () => Debug.LogWarning("[UIController] Telegram /status: 401 — auth stale")
        );
    }

    private void HandleAuthInvalidated()
    {
        Debug.Log("[UIController] Auth token invalidated by pipecat — logging out.");
        HandleLogout();
    }

    // ----- PTT-key idle reminder -----

    // One-time shortcut hint shown at session start, for the first 5 launches,
    // at most once per session: spent on the first turn or on the 30 s timeout.
    private const string KeyLaunchCount = "Onboarding_LaunchCount";
    private const int PttHintLaunches = 5;
    private const float PttHintTimeoutSec = 30f;
    private bool onboardingHintSessionBegun;
    private bool pttHintEligible;   // the launch cap allows a PTT hint this session
    private bool pttHintSpent;      // the once-per-session slot is taken
    private float pttHintDeadline = -1f;

    private bool characterWasSpeaking;
    private bool userHasTakenATurn;

    // ========= Onboarding overlay requests =========

    private const string HighlightTargetCamera = "camera";
    private bool cameraHighlightActive;
    private float cameraHighlightDeadline = -1f;

    private enum ConnectionHint
    {
        None,
        Reconnecting,
        Exhausted,
    }
    private ConnectionHint connectionHintShown;

    private string memoryCardStepId;

    private enum MemoryOp
    {
        None,
        Fetching,
        Resetting,
    }
    private MemoryOp memoryOp;

    // Called once per process after the conversation connects: counts the launch and
    // shows the PTT hint while the launch cap allows it.
    public void BeginOnboardingHintSession()
    {
        if (onboardingHintSessionBegun) return;
        onboardingHintSessionBegun = true;

        // The count is stored before the check. Launches 1 to 5 are eligible and the 6th and later
        // are not. onboardingHintSessionBegun limits this to one count per process, even across
        // reconnects.
        int launches = PlayerPrefs.GetInt(KeyLaunchCount, 0) + 1;
        PlayerPrefs.SetInt(KeyLaunchCount, launches);
        pttHintEligible = launches <= PttHintLaunches;
        pttHintSpent = false;

        if (pttHintEligible) ShowPttHint();
    }

    /// <summary>
    /// Shows the head hint with the current PTT key label and arms its timeout.
    /// </summary>
    private void ShowPttHint()
    {
        if (!pttHintEligible || pttHintSpent) return;
        electronUI?.WebUIWindows?.ShowHeadHint(new Newtonsoft.Json.Linq.JObject
        {
            ["kind"] = "ptt",
            ["keyLabel"] = PttKeyLabel(),
        });
        // Each show re-arms a full 30 s. A hint resumed after the spotlight or a connection hint
        // gets a fresh 30 s, not the remainder.
        pttHintDeadline = Time.unscaledTime + PttHintTimeoutSec;
    }

    /// <summary>
    /// The once-per-session slot is spent (first turn, or the idle timeout). Hides the
    /// hint unless the camera spotlight or a connection hint owns the surface.
    /// </summary>
    private void SpendPttHint()
    {
        // The deadline is cleared even when the slot was already spent, so the UpdateData timeout
        // never calls this twice.
        pttHintDeadline = -1f;
        if (pttHintSpent) return;
        pttHintSpent = true;
        // The head hint has one surface, ranked connection > camera spotlight > PTT hint. Spending
        // the PTT hint only hides the surface when neither higher owner is using it.
        if (!cameraHighlightActive && !ConnectionOwnsHeadHint)
            electronUI?.WebUIWindows?.HideHeadHint();
    }

    /// <summary>
    /// The active PTT key label for the hint, "+"-joined when a modifier is set.
    /// </summary>
    private string PttKeyLabel()
    {
        // PascalCase → spaced words ("PageUp" → "Page Up").
        string pretty(string s) => System.Text.RegularExpressions.Regex.Replace(s, "(?<!^)([A-Z])", " $1");
        // The regex puts a space before each capital except the first: LeftControl with PageUp
        // gives "Left Control + Page Up".
        string key = pretty(appData.pttKey.ToString());
        return appData.pttModifier != KeyCode.None
            ? $"{pretty(appData.pttModifier.ToString())} + {key}"
            : key;
    }

    private void HandleConversationSessionIdChanged(string sessionId)
    {
        electronUI?.SendConversationSessionId(sessionId);
    }

    private void HandleBargeIn()
    {
        var props = new JObject();
        string characterId = pipecatController != null ? pipecatController.characterId : null;
        if (!string.IsNullOrEmpty(characterId))
        {
            props["character_id"] = characterId;
        }
        electronUI?.SendAnalyticsEvent("barge_in", props.ToString(Newtonsoft.Json.Formatting.None));
    }

    private void HandleVisionFrameDrop(string source, string reason)
    {
        var props = new JObject
        {
            ["source"] = source,
            ["reason"] = reason,
        };
        string characterId = pipecatController != null ? pipecatController.characterId : null;
        if (!string.IsNullOrEmpty(characterId))
        {
            props["character_id"] = characterId;
        }
        electronUI?.SendAnalyticsEvent("vision_frame_drop", props.ToString(Newtonsoft.Json.Formatting.None));
    }

    private bool ConnectionOwnsHeadHint => connectionHintShown != ConnectionHint.None;

    /// <summary>
    /// Drives the head-hint pill from the pipecat connection state: reconnecting (after
    /// a previous connection) and retries exhausted.
    /// </summary>
    private void UpdateConnectionHint()
    {
        var cs = appData?.pipecatConnectionState;
        if (cs == null) return;

        bool wantReconnecting = cs.isReconnecting
            && cs.lastConnectedAtUtc != null
            && cs.currentReconnectAttempts >= 1;
        // Priority: exhausted wins over reconnecting. Reconnecting needs an earlier successful
        // connection and at least one attempt, so the very first connect never shows the pill.
        var want = cs.retriesExhausted ? ConnectionHint.Exhausted
                 : wantReconnecting    ? ConnectionHint.Reconnecting
                 : ConnectionHint.None;
        if (want == connectionHintShown) return;
        // Returns before connectionHintShown is recorded, so the wanted hint is applied on the
        // first call after the web windows exist.
        if (electronUI?.WebUIWindows == null) return;
        connectionHintShown = want;
        switch (want)
        {
            case ConnectionHint.Reconnecting:
                electronUI?.WebUIWindows?.ShowHeadHint(
                    new Newtonsoft.Json.Linq.JObject { ["kind"] = "reconnecting" });
                break;
            case ConnectionHint.Exhausted:
                electronUI?.WebUIWindows?.ShowHeadHint(
                    new Newtonsoft.Json.Linq.JObject { ["kind"] = "reconnect-failed" }, interactive: true);
                break;
            default:
                RestoreHeadHintAfterConnection();
                break;
        }
    }

    /// <summary>Connection hint cleared: resume whatever head hint outranked it, or hide.</summary>
    private void RestoreHeadHintAfterConnection()
    {
        // The order matches the head-hint ranking: spotlight first, then an unspent PTT hint,
        // otherwise hide.
        if (cameraHighlightActive)
            electronUI?.WebUIWindows?.ShowHeadHint(
                new Newtonsoft.Json.Linq.JObject { ["kind"] = HighlightTargetCamera });
        else if (pttHintEligible && !pttHintSpent)
            ShowPttHint();
        else
            electronUI?.WebUIWindows?.HideHeadHint();
    }

    /// <summary>
    /// Onboarding highlight request — only target="camera" is handled. Shows the
    /// spotlight over the camera button until the camera is enabled, dismissed, or the TTL lapses.
    /// </summary>
    private void HandleOnboardingHighlight(string target, bool show, int ttlMs)
    {
        if (target != HighlightTargetCamera) return;

        if (!show)
        {
            EndCameraHighlight();
            return;
        }

        // With the webcam already on, the request is dropped without touching any spotlight
        // already showing.
        if (appData.isWebcamEnabled) return;   // already on — nothing to point at

        cameraHighlightActive = true;
        // ttlMs is floored at 1 ms, so 0 or a negative TTL expires on the next check. For example,
        // ttlMs=8000 holds the spotlight for 8 s.
        cameraHighlightDeadline = Time.unscaledTime + Mathf.Max(1, ttlMs) / 1000f;
        if (!ConnectionOwnsHeadHint)
            electronUI?.WebUIWindows?.ShowHeadHint(
                new Newtonsoft.Json.Linq.JObject { ["kind"] = HighlightTargetCamera });
        electronUI?.SendOnboardingHighlight(HighlightTargetCamera, true);

        electronUI?.SendAnalyticsEvent(
            "onboarding_spotlight_shown",
            "{\"nudge_id\":\"camera\",\"placement\":\"character_head\"}");
    }

    /// <summary>Tears the spotlight down — camera activation, panel dismissal, or TTL lapse.</summary>
    private void EndCameraHighlight()
    {
        // Early return keeps repeat callers (camera on, dismissal, TTL) from sending the dismissed
        // analytics event and highlight-off message twice.
        if (!cameraHighlightActive) return;
        cameraHighlightActive = false;
        cameraHighlightDeadline = -1f;
        electronUI?.SendAnalyticsEvent(
            "onboarding_spotlight_dismissed",
            "{\"nudge_id\":\"camera\"}");
        electronUI?.SendOnboardingHighlight(HighlightTargetCamera, false);
        // While a connection hint owns the surface, the PTT hint is not resumed here.
        // RestoreHeadHintAfterConnection picks it up when the connection hint clears.
        if (ConnectionOwnsHeadHint) return;
        electronUI?.WebUIWindows?.HideHeadHint();
        ShowPttHint();   // a PTT reminder parked behind the spotlight resumes
    }

    /// <summary>
    /// Onboarding memory card: a summary plus facts, shown until the user resolves it.
    /// </summary>
    private void HandleOnboardingCard(string stepId, string summary, string[] facts)
    {
        // A card with neither a summary nor facts is not shown. A null facts array becomes an
        // empty JSON array.
        if (string.IsNullOrWhiteSpace(summary) && (facts == null || facts.Length == 0)) return;
        memoryCardStepId = stepId;
        electronUI?.WebUIWindows?.ShowMemoryCard(new Newtonsoft.Json.Linq.JObject
        {
            ["stepId"] = stepId,
            ["summary"] = summary ?? "",
            ["facts"] = new Newtonsoft.Json.Linq.JArray(facts ?? new string[0]),
        });
    }

    /// <summary>
    /// The user's answer to the memory card; a saved card is confirmed to the backend.
    /// </summary>
    private void HandleOnboardingMemoryResult(string stepId, bool saved, bool edited, string text)
    {
        electronUI?.WebUIWindows?.HideMemoryCard();
        if (!saved) return;
        // An empty stepId from the panel falls back to the id stored with the card. The stored id
        // is cleared only on a saved answer, so a dismissed card keeps it.
        string sid = string.IsNullOrEmpty(stepId) ? memoryCardStepId : stepId;
        // Only an edited answer carries its text; an unedited save sends null.
        pipecatController?.SendOnboardingBioConfirm(sid, edited ? text : null);
        memoryCardStepId = null;
    }

    /// <summary>
    /// Relays the character's speaking state to the panel; the end of a reply after the
    /// user has taken a turn spends the PTT hint.
    /// </summary>
    private void HandleCharacterSpeakingStateChanged(bool isSpeaking)
    {
        // The PTT hint is spent only on a speaking→silent edge, and only once the user has taken a
        // turn. A greeting ending before any user input leaves it showing.
        if (characterWasSpeaking && !isSpeaking && userHasTakenATurn)
            SpendPttHint();
        characterWasSpeaking = isSpeaking;
        electronUI?.SendCharacterSpeakingState(isSpeaking);
    }

    /// <summary>
    /// "Recharge" — opens the upgrade page in the default browser.
    /// </summary>
    private void HandleRecharge()
    {
        Application.OpenURL(LoginService.BaseUrl + "/upgrade");
        Debug.Log("[UIController] Opened recharge URL.");
    }

    private void HandleResetMemory()
    {
        // One memory request at a time. A reset or count request arriving while either is running
        // is dropped with no result sent to the panel.
        if (memoryOp != MemoryOp.None) return;
        if (string.IsNullOrEmpty(appData.authToken))
        {
            electronUI?.SendResetMemoryResult(false, "Not signed in");
            return;
        }
        var characterId = pipecatController?.characterId;
        if (string.IsNullOrEmpty(characterId))
        {
            electronUI?.SendResetMemoryResult(false, "No active character");
            return;
        }

        // Interrupt whatever the character is saying/animating before touching the network.
        var cd = appData.sceneData?.characterData;
        if (cd != null)
        {
            // Animation and blendshapes are interrupted before the network call, so the character
            // is already still when the reset result arrives.
            AICharacterController.InterruptAnimation(cd);
            AICharacterController.InterruptBlendshapes(cd);
        }

        memoryOp = MemoryOp.Resetting;
        StartCoroutine(AccountService.ResetMemory(
            appData.authToken,
            characterId,
            onSuccess: () =>
            {
                memoryOp = MemoryOp.None;
                // Fresh session with the same auth + character.
                ReconnectConversation();
                electronUI?.SendResetMemoryResult(true, null);
            },
            onError: err =>
            {
                memoryOp = MemoryOp.None;
                Debug.LogWarning("[UIController] Reset memory failed: " + err);
                electronUI?.SendResetMemoryResult(false, err);
            }));
    }

    /// <summary>
    /// Fetch the user's AI-memory count for the currently active character.
    /// </summary>
    private void HandleMemoryCountRequest()
    {
        if (memoryOp != MemoryOp.None) return;
        if (string.IsNullOrEmpty(appData.authToken))
        {
            electronUI?.SendMemoryCountResult(0, "Not signed in");
            return;
        }
        var characterId = pipecatController?.characterId;
        if (string.IsNullOrEmpty(characterId))
        {
            electronUI?.SendMemoryCountResult(0, "No active character");
            return;
        }

        memoryOp = MemoryOp.Fetching;
        StartCoroutine(AccountService.FetchMemoryCount(
            appData.authToken,
            characterId,
            onSuccess: total =>
            {
                memoryOp = MemoryOp.None;
                electronUI?.SendMemoryCountResult(total, null);
            },
            onError: err =>
            {
                memoryOp = MemoryOp.None;
                Debug.LogWarning("[UIController] Fetch memory count failed: " + err);
                electronUI?.SendMemoryCountResult(0, err);
            }));
    }

    // ----- Compact UI -----

    private void EnsureCompactUI()
    {
        if (compactUI == null)
        {
            Debug.LogError("[UIController] CompactUI not wired in scene.");
            return;
        }

        try
        {
            compactUI.Initialize();
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }
    }

    // ----- ViewModeController management -----

    private void EnsureFrostedGlassBackground()
    {
        if (frostedGlassBg != null) return;

        frostedGlassBg = gameObject.AddComponent<FrostedGlassBackgroundView>();
        // This reads compactUI.resizeCornersOverlay, so compactUI has to be wired before this
        // runs.
        frostedGlassBg.cornerOverlay = compactUI.resizeCornersOverlay;
        frostedGlassBg.InitSync(appData);
        Debug.Log("[UIController] Created FrostedGlassBackgroundView.");
    }

    private void EnsurePiPController()
    {
        if (pipController != null) return;

        var go = new GameObject("PiPController");
        pipController = go.AddComponent<PiPController>();
        // This needs the frosted glass view, so EnsureFrostedGlassBackground runs first in Start.
        pipController.SetFrostedGlass(frostedGlassBg);
        Debug.Log("[UIController] Created PiPController.");
    }

    /// <summary>
    /// Switches to PiP mode, unless the UI is hidden or in onboarding.
    /// </summary>
    public void EnterPiP()
    {
        // Hidden and OnboardingRight are boot/login-owned, so PiP can't be entered from them.
        if (appData.uiMode == AppData.UIMode.Hidden
            || appData.uiMode == AppData.UIMode.OnboardingRight)
        {
            return;
        }
        appData.uiMode = AppData.UIMode.PictureInPicture;
        Debug.Log("[UIController] Entering PiP mode.");
    }

    // ----- Mode persistence -----
    // The saved mode is restored once, after the character's scene finishes initializing.

    private static bool IsUserSelectableViewMode(AppData.UIMode mode)
    {
        switch (mode)
        {
            case AppData.UIMode.Compact:
            case AppData.UIMode.CompactWithBackground:
            case AppData.UIMode.FullScreen:
            case AppData.UIMode.PictureInPicture:
            case AppData.UIMode.Holographic:
                return true;
            default:
                // Hidden and OnboardingRight are boot/login-owned states; never restore them.
                return false;
        }
    }

    private void SaveViewMode(AppData.UIMode mode)
    {
        // Hidden and OnboardingRight are never written, so the stored value always holds the last
        // user-selectable mode.
        if (!IsUserSelectableViewMode(mode))
            return;
        PlayerPrefs.SetInt(KeyViewMode, (int)mode);
        PlayerPrefs.Save();
    }

    private static AppData.UIMode LoadSavedViewMode()
    {
        // A missing key reads as Compact. A stored Hidden or OnboardingRight also maps to Compact,
        // although SaveViewMode never writes those.
        AppData.UIMode saved = (AppData.UIMode)PlayerPrefs.GetInt(KeyViewMode, (int)AppData.UIMode.Compact);
        // Unknown values fall back to Compact.
        return IsUserSelectableViewMode(saved)
            ? saved
            : AppData.UIMode.Compact;
    }

    private void ApplyPendingBootViewMode()
    {
        if (bootViewModeRestored)
            return;
        // Any mode other than Compact before the scene is ready (Hidden during login or
        // onboarding, or a mode the panel chose) ends the restore for good, and the saved
        // preference is discarded.
        if (appData.uiMode != AppData.UIMode.Compact)
        {
            // Something already drove the mode (onboarding UI, logged-out state). That
            // wins over the preference, and is final.
            bootViewModeRestored = true;
            return;
        }
        // Wait for the scene to finish initializing.
        if (appData.sceneData == null || !appData.sceneData.inited)
            return;

        bootViewModeRestored = true;

        // A non-Compact restore only sets uiMode. HandleElectronUiMode, later in the same
        // UpdateData call, applies and saves it.
        if (pendingBootViewMode != AppData.UIMode.Compact)
        {
            appData.uiMode = pendingBootViewMode;
            return;
        }
        // Compact is already the current mode, so no mode change will fire. The default background
        // is applied here instead.
        pipController?.ApplyDefaultBackgroundForMode(AppData.UIMode.Compact, false);
    }

    // ----- Config load (PlayerPrefs) -----

    private void LoadSettings()
    {
        // KeyCode values are stored as ints, and each missing key falls back to the default given
        // here.
        appData.pttKey = (KeyCode)PlayerPrefs.GetInt(KeyPTT, (int)PhysicalKeyboardLayout.DefaultPttKey);
        appData.pttModifier = (KeyCode)PlayerPrefs.GetInt(KeyPTTModifier, (int)KeyCode.None);
        appData.showAreaKey = (KeyCode)PlayerPrefs.GetInt(KeyShowArea, (int)KeyCode.F2);
        appData.showAreaModifier = (KeyCode)PlayerPrefs.GetInt(KeyShowAreaModifier, (int)PhysicalKeyboardLayout.DefaultPttKey);
        appData.selectedCamera = PlayerPrefs.GetString(KeyCamera, "");
        appData.isScreenCaptureEnabled = PlayerPrefs.GetInt(KeyScreenCapture, 0) == 1;
        appData.screenCaptureDisplayId = PlayerPrefs.GetString(KeyScreenCaptureDisplay, "");
        appData.useColourfulBackground = PlayerPrefs.GetInt(KeyColourfulBackground, 1) == 1;
        appData.isWebcamEnabled = PlayerPrefs.GetInt(KeyCameraEnabled, 0) == 1;
        appData.isStreamingModeEnabled = PlayerPrefs.GetInt(KeyStreamingMode, 0) == 1;
        appData.isCharacterMusicEnabled = PlayerPrefs.GetInt(KeyCharacterMusic, 1) == 1;
        appData.outputVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyOutputVolume, 1f));
        appData.isContinuousVoiceEnabled = PlayerPrefs.GetInt(KeyContinuousVoice, 0) == 1;
        // reconnect is false, so loading settings, including the logout reload, never restarts the
        // conversation.
        ApplyContinuousVoice(appData.isContinuousVoiceEnabled, false);
        appData.isStartOnLoginEnabled = ResolveStartOnLoginAtBoot();
        appData.usePipecatBackend = PlayerPrefs.GetInt("Settings_UsePipecat", 0) == 1;

        // Capture the cold-boot defaults once; logout switches back to them.
        if (!capturedDefaultCharacter)
        {
            // This runs before the restored selection below overwrites startSceneId and the
            // character id. That way the captured values stay the cold-boot defaults that
            // HandleLogout switches back to, not the user's last pick.
            defaultStartSceneId = appData.startSceneId;
            defaultCharacterId = pipecatController != null ? pipecatController.characterId : null;
            capturedDefaultCharacter = true;
        }

        // Re-apply the user's last character selection before any scene load kicks off.
        string restoredCharacterId = LoginService.LoadSelectedCharacter();
        string restoredSceneId = LoginService.LoadSelectedSceneId();
        if (!string.IsNullOrEmpty(restoredCharacterId)
            && !string.IsNullOrEmpty(restoredSceneId))
        {
            appData.startSceneId = restoredSceneId;
            SetActiveCharacterId(restoredCharacterId);
        }

        // Seed audio endpoint lists
        appData.availableSpeakerEndpoints = AudioEndpoints.GetRenderEndpoints();
        // The speaker selection is resolved against the live endpoint list, not read raw from
        // PlayerPrefs.
        appData.selectedSpeakerId = SpeakerPreference.Resolve(appData.availableSpeakerEndpoints);

        // Seed camera from WebCamTexture.devices
        if (string.IsNullOrEmpty(appData.selectedCamera))
        {
            var cams = WebCamTexture.devices;
            // With no saved camera, the first listed device is used; with none attached, it stays
            // "".
            if (cams.Length > 0) appData.selectedCamera = cams[0].name;
        }

        if (NativeAudioMic.TryGetEndpoints(out var micIds, out var micEps))
        {
            appData.availableMicrophoneIds = micIds;
            appData.availableMicrophones = micEps;
            appData.micData.selectedMicEndpointId = MicPreference.Resolve(micIds, micEps);
            appData.micData.selectedMicrophone =
                MicPreference.LabelFor(micIds, micEps, appData.micData.selectedMicEndpointId);
            Debug.Log($"[MicPreference] Boot selection: '{appData.micData.selectedMicEndpointId}' " +
                      $"({appData.micData.selectedMicrophone}) out of {micIds.Length} endpoint(s)");
        }

        RefreshDeviceLists();
    }

    // The pref is only a cache of the Windows registry entry.
    private bool ResolveStartOnLoginAtBoot()
    {
        if (!WindowsStartup.IsSupported)
        {
            return PlayerPrefs.GetInt(KeyStartOnLogin, 1) == 1;
        }
        bool regEnabled = WindowsStartup.IsEnabled();
        // First run: SetEnabled(true) is called only when the registry has no entry yet. The
        // stored pref is what that call reports.
        if (!PlayerPrefs.HasKey(KeyStartOnLogin))
        {
            // First in-app run: default ON.
            bool enabled = regEnabled || WindowsStartup.SetEnabled(true);
            PlayerPrefs.SetInt(KeyStartOnLogin, enabled ? 1 : 0);
            PlayerPrefs.Save();
            Debug.Log($"[UIController] Start-on-login first run — default ON, registered={enabled}");
            return enabled;
        }
        bool pref = PlayerPrefs.GetInt(KeyStartOnLogin, 1) == 1;
        // When pref and registry agree on ON, the entry is rewritten each boot. When they
        // disagree, the registry wins and the pref is updated to match.
        if (pref == regEnabled)
        {
            if (pref)
            {
                // Keep the registry pointed at the binary we're actually running.
                WindowsStartup.SetEnabled(true);
            }
            return pref;
        }
        // The registry moved outside the app — adopt it.
        Debug.Log($"[UIController] Start-on-login changed outside the app (pref={pref}, registry={regEnabled}) — adopting the registry.");
        PlayerPrefs.SetInt(KeyStartOnLogin, regEnabled ? 1 : 0);
        PlayerPrefs.Save();
        return regEnabled;
    }

    // ----- Device lists + hardware control -----

    /// <summary>
    /// Refresh the device lists AppData exposes to Electron. Safe to call repeatedly.
    /// </summary>
    private void RefreshDeviceLists()
    {
        if (NativeAudioMic.TryGetEndpoints(out var micIds, out var micLabels))
        {
            appData.availableMicrophoneIds = micIds;
            appData.availableMicrophones = micLabels;
        }
        else
        {
            // An endpoint query failure empties the mic lists, so the panel never shows a stale
            // list.
            appData.availableMicrophoneIds = Array.Empty<string>();
            appData.availableMicrophones = Array.Empty<string>();
        }

        var devices = WebCamTexture.devices;
        var cams = new string[devices.Length];
        for (int i = 0; i < devices.Length; i++)
        {
            cams[i] = devices[i].name;
        }
        appData.availableCameras = cams;

        appData.availableSpeakerEndpoints = AudioEndpoints.GetRenderEndpoints();
    }

    /// <summary>
    /// Refresh the device lists and push them to Electron so the open panel can populate its selects.
    /// </summary>
    public void RefreshAndPushDevices()
    {
        RefreshDeviceLists();
        if (electronUI != null && electronUI.IsConnected)
        {
            electronUI.SendDevices(
                appData.availableMicrophones,
                appData.availableMicrophoneIds,
                appData.availableSpeakerEndpoints,
                appData.availableCameras);
            EchoSettings();
        }
    }

    // ----- Settings persistence -----

    private void SavePTTKey(KeyCode key, KeyCode modifier)
    {
        appData.pttKey = key;
        appData.pttModifier = modifier;
        PlayerPrefs.SetInt(KeyPTT, (int)key);
        PlayerPrefs.SetInt(KeyPTTModifier, (int)modifier);
        PlayerPrefs.Save();
        // The key arguments are echoed directly. They are also stored in appData above.
        electronUI?.SendSettings(
            (int)key,
            (int)modifier,
            appData.micData.selectedMicrophone ?? "",
            appData.micData.selectedMicEndpointId ?? "",
            appData.selectedSpeakerId ?? "",
            appData.selectedCamera ?? "",
            appData.useColourfulBackground,
            appData.isScreenCaptureEnabled,
            appData.isWebcamEnabled,
            appData.isStreamingModeEnabled,
            appData.isStartOnLoginEnabled,
            appData.outputVolume,
            appData.isCharacterMusicEnabled,
            appData.isContinuousVoiceEnabled);
    }

    private void SaveShowAreaKey(KeyCode key, KeyCode modifier)
    {
        appData.showAreaKey = key;
        appData.showAreaModifier = modifier;
        PlayerPrefs.SetInt(KeyShowArea, (int)key);
        PlayerPrefs.SetInt(KeyShowAreaModifier, (int)modifier);
        PlayerPrefs.Save();
    }

    /// <summary>Echo the current global settings to the panels.</summary>
    private void EchoSettings()
    {
        electronUI?.SendSettings(
            (int)appData.pttKey,
            (int)appData.pttModifier,
            appData.micData.selectedMicrophone ?? "",
            appData.micData.selectedMicEndpointId ?? "",
            appData.selectedSpeakerId ?? "",
            appData.selectedCamera ?? "",
            appData.useColourfulBackground,
            appData.isScreenCaptureEnabled,
            appData.isWebcamEnabled,
            appData.isStreamingModeEnabled,
            appData.isStartOnLoginEnabled,
            appData.outputVolume,
            appData.isCharacterMusicEnabled,
            appData.isContinuousVoiceEnabled);
    }

    private void SaveMicrophone(string endpointId)
    {
        // An empty id changes nothing, not even the echo.
        if (string.IsNullOrEmpty(endpointId))
        {
            Debug.LogWarning("[WindowsUIController] MIC_CHANGED without an endpoint ID — ignoring");
            return;
        }
        appData.micData.selectedMicEndpointId = endpointId;
        MicPreference.Save(appData.micData.selectedMicEndpointId);
        appData.micData.selectedMicrophone = MicPreference.LabelFor(
            appData.availableMicrophoneIds,
            appData.availableMicrophones,
            appData.micData.selectedMicEndpointId);
        EchoSettings();
    }

    private void SaveSpeaker(string endpointId)
    {
        // null → empty default.
        appData.selectedSpeakerId = endpointId ?? "";
        SpeakerPreference.Save(appData.selectedSpeakerId);
        EchoSettings();
    }

    // Continuous microphone-mode switch.
    private void SetContinuousVoiceEnabled(bool enabled)
    {
        bool changed = appData.isContinuousVoiceEnabled != enabled;
        appData.isContinuousVoiceEnabled = enabled;
        if (changed)
        {
            PlayerPrefs.SetInt(KeyContinuousVoice, enabled ? 1 : 0);
            PlayerPrefs.Save();
        }
        // changed is also the reconnect flag, so re-sending the current value persists nothing and
        // restarts nothing. The settings echo still goes out.
        ApplyContinuousVoice(enabled, changed);
        electronUI?.SendSettings(
            (int)appData.pttKey, (int)appData.pttModifier,
            appData.micData.selectedMicrophone ?? "", appData.micData.selectedMicEndpointId ?? "",
            appData.selectedSpeakerId ?? "", appData.selectedCamera ?? "",
            appData.useColourfulBackground, appData.isScreenCaptureEnabled,
            appData.isWebcamEnabled, appData.isStreamingModeEnabled,
            appData.isStartOnLoginEnabled, appData.outputVolume,
            appData.isCharacterMusicEnabled, appData.isContinuousVoiceEnabled);
    }

    private void SaveOutputVolume(float volume)
    {
        // Volume is clamped to 0..1 before being stored and applied to the live character output.
        appData.outputVolume = Mathf.Clamp01(volume);
        PlayerPrefs.SetFloat(KeyOutputVolume, appData.outputVolume);
        PlayerPrefs.Save();
        ((appData.sceneData?.characterData?.characterAudioPlayer) as NAudioCharacterAudioPlayer)
            ?.audioOutput?.SetVolume(appData.outputVolume);
        EchoSettings();
    }

    private void SaveCamera(string camera)
    {
        appData.selectedCamera = camera;
        PlayerPrefs.SetString(KeyCamera, camera);
        PlayerPrefs.Save();
        EchoSettings();
        // Retargets the live pipeline to the new device.
        ApplyCaptureState();
    }

    // Restarts a stalled webcam pipeline: no frame within the retry delay while the
    // webcam is enabled means the capture is re-applied or reinitialized.
    private void CheckWebcamStall()
    {
        if (!appData.isWebcamEnabled)
        {
            // Turning the webcam off clears both the clock and the attempt count, so re-enabling
            // starts again at the 5 s step.
            webcamStallRecoveryAttempts = 0;
            lastWebcamFrameTime = 0f;
            return;
        }
        if (screenCaptureManager == null || !screenCaptureManager.IsInitialized)
        {
            return;
        }
        // 0 marks "no clock yet". The clock also stays unstarted while the capture manager is
        // uninitialized, so that time is not counted as a stall.
        if (lastWebcamFrameTime <= 0f)
        {
            // Webcam just (re)enabled — start the clock at "now".
            lastWebcamFrameTime = Time.unscaledTime;
            return;
        }

        // Backoff is indexed by attempts made. With no frames and the clock started at t=100,
        // recovery runs at 105, 115 and 145, and then every 60 s (205, 265, ...). Any frame resets
        // attempts to 0 in ForwardWebcamPreviewFrame.
        float delay = webcamStallRecoveryAttempts < WebcamStallRetryDelays.Length
            ? WebcamStallRetryDelays[webcamStallRecoveryAttempts]
            : WebcamStallHeartbeatSecs;
        if (Time.unscaledTime - lastWebcamFrameTime < delay)
        {
            return;
        }
        // The clock restarts at each attempt, so every delay in the table is measured from the
        // previous attempt, not from the last real frame.
        lastWebcamFrameTime = Time.unscaledTime;
        webcamStallRecoveryAttempts++;

        bool captureCapturing = screenCaptureManager.IsCapturing;
        if (!captureCapturing)
        {
            Debug.LogWarning($"[UIController] Webcam enabled but capture not running for {delay:F0}s — " +
                             $"re-applying capture state (attempt {webcamStallRecoveryAttempts})");
            ApplyCaptureState();
        }
        else
        {
            Debug.LogWarning($"[UIController] Webcam frames stalled for {delay:F0}s with capture running — " +
                             $"reinitializing native pipeline (attempt {webcamStallRecoveryAttempts})");
            screenCaptureManager.ForceReinitialize();
            ApplyCaptureState();
        }

        // The JSON is built by hand, so the bool is written as the literal true/false. C#
        // bool.ToString() would give "True"/"False", which is not valid JSON.
        electronUI?.SendAnalyticsEvent(
            "webcam_stall_recovery",
            $"{{\"attempt\":{webcamStallRecoveryAttempts},\"capture_running\":{(captureCapturing ? "true" : "false")}}}");
    }

    // Native camera preview window: visible while the camera is on in a visible mode.
    private void UpdateCameraPreviewWindow()
    {
        bool canShowPreview = appData.uiMode == AppData.UIMode.CompactWithBackground
                              || appData.uiMode == AppData.UIMode.PictureInPicture;
        bool canShowCompactPreview = appData.uiMode == AppData.UIMode.Compact
                                   || appData.uiMode == AppData.UIMode.FullScreen;
        bool wantVisible = appData.isWebcamEnabled
                           && (canShowPreview || canShowCompactPreview)
                           && WindowsAPI.MainHwnd != IntPtr.Zero;

        if (cameraPreviewWindow == null)
        {
            // The preview window is created the first time it is wanted. After that, Tick runs on
            // every call and handles hiding.
            if (!wantVisible) return; // nothing to show, nothing to create
            cameraPreviewWindow = new CameraPreviewWindow();
            // ✕ on the preview turns the camera off — same toggle as the settings switch.
            cameraPreviewWindow.onCloseRequested = () => appData.isWebcamEnabled = false;
        }
        // The second argument separates the background/PiP modes from Compact/FullScreen. Both
        // groups allow the preview.
        cameraPreviewWindow.Tick(wantVisible, canShowPreview);
    }

    // Mic mute button for always-listening mode, shown in the visible modes.
    private void UpdateMicModeButton()
    {
        bool visible = appData.isContinuousVoiceEnabled
                       && appData.uiMode != AppData.UIMode.Hidden
                       && appData.uiMode != AppData.UIMode.OnboardingRight;

        if (micModeButton == null)
        {
            // Created lazily, the same way as the preview window. Once it exists it is toggled
            // with SetActive, not destroyed.
            if (!visible) return;
            var go = new GameObject("MicModeButton", typeof(RectTransform));
            micModeButton = go.AddComponent<MicModeButtonView>();
            micModeButton.Initialize(() =>
                appData.micData.continuousMicMuted = !appData.micData.continuousMicMuted);
        }

        micModeButton.gameObject.SetActive(visible);
        if (!visible) return;

        bool docked = appData.uiMode == AppData.UIMode.CompactWithBackground
                      || appData.uiMode == AppData.UIMode.PictureInPicture;
        micModeButton.SetDockedPlacement(docked);
        micModeButton.SetMicOn(!appData.micData.continuousMicMuted);
    }

    private void PlayTestSpeaker()
    {
        SpeakerTestTone.Play(appData.selectedSpeakerId, appData.outputVolume);
    }

    public void SetCaptureRate(int delayMs)
    {
        if (screenCaptureManager != null)
        {
            screenCaptureManager.SetDelay(delayMs);
        }
    }

    // ----- Screen capture → PipecatConversationController bridge -----

    /// <summary>
    /// isWebcamEnabled/isScreenCaptureEnabled → ScreenCaptureManager. webcamTransition
    /// forces a native reinit when the webcam was just turned off.
    /// </summary>
    private void ApplyCaptureState(bool webcamTransition = false)
    {
        // Returns before the capture manager is initialized. UpdateData calls this again on the
        // initialization edge.
        if (screenCaptureManager == null || !screenCaptureManager.IsInitialized) return;

        if (!string.IsNullOrEmpty(appData.selectedCamera))
        {
            screenCaptureManager.SetWebcamDevice(appData.selectedCamera);
        }

        // 1000 ms between screen frames, and 33 ms between webcam frames (about 30 fps).
        screenCaptureManager.SetDelay(1000);
        screenCaptureManager.SetWebcamDelay(33);

        CaptureMode desired;
        // With the webcam off, the mode is ScreenOnly whether or not screen capture is enabled. A
        // capture session is started here only for the webcam.
        if (appData.isScreenCaptureEnabled && appData.isWebcamEnabled)
            desired = CaptureMode.Both;
        else if (appData.isWebcamEnabled)
            desired = CaptureMode.WebcamOnly;
        else
            desired = CaptureMode.ScreenOnly;
        screenCaptureManager.CaptureMode = desired;

        // With the webcam on, make sure the capture session is running.
        if (appData.isWebcamEnabled && !screenCaptureManager.IsCapturing)
        {
            screenCaptureManager.StartCapture();
        }
        else if (!appData.isWebcamEnabled && webcamTransition && screenCaptureManager.IsCapturing)
        {
            // Webcam just turned OFF while the capture session is up.
            screenCaptureManager.ForceReinitialize();
        }
    }

    /// <summary>
    /// Forward each webcam JPEG frame to the native preview window and, while the panel's
    /// preview is active, to Electron unmodified.
    /// </summary>
    private void ForwardWebcamPreviewFrame(byte[] jpeg)
    {
        lastWebcamFrameTime = Time.unscaledTime;
        // The first frame after any recovery attempt drops the backoff back to the start of the
        // table.
        if (webcamStallRecoveryAttempts > 0)
        {
            Debug.Log("[UIController] Webcam frames resumed after stall recovery");
            webcamStallRecoveryAttempts = 0; // recovered — drop back to the steady heartbeat
        }

        cameraPreviewWindow?.SubmitFrame(jpeg);

        // Frames always reach the native preview window. The Electron copy is gated by the panel's
        // preview flag.
        if (!webcamPreviewActive || electronUI == null)
            return;

        electronUI.SendWebcamFrame(jpeg, jpeg.Length);
    }

    // ========= PTT input =========

    private void HandlePTTInput()
    {
        // Signed-out users get no PTT.
        if (string.IsNullOrEmpty(appData.authToken)) return;

        if (IntegrationTestHooks.SuppressPttKeyListening) return;

        bool textFocused = appData.isTextInputFocused;
        bool keyDown = IsPTTKeyDown();
        appData.isPttKeyDown = keyDown;

        bool inOnboarding = !LoginService.IsOnboardingComplete && !string.IsNullOrEmpty(appData.authToken);

        // Continuous voice: the mic is always live, so the key only opens the text pill on release.
        if (appData.isContinuousVoiceEnabled)
        {
            // Switching to continuous voice mid-gesture releases a running recording. A PendingTap
            // is simply reset.
            if (pttState != PttState.Idle)
            {
                // The setting flipped to continuous mid-gesture: end any recording.
                if (pttState == PttState.HoldingPtt || pttState == PttState.ToggledRecording)
                {
                    pipecatController?.NotifyUserInputReleased();
                    StopSpeakingDelayed();
                }
                ResetPttState();
            }

            // In continuous mode only the key-up edge matters. It opens the text pill unless a
            // text field has focus or onboarding is running.
            if (!keyDown && wasPTTDown && !textFocused && !inOnboarding)
            {
                Debug.Log("[input-flow] PTT key-UP in always-listening → SendShowInput(text)");
                electronUI?.SendShowInput("text");
            }

            // Raw key state reaches the panel only during onboarding or while settings are open.
            if (inOnboarding || (electronUI?.IsSettingsOpen ?? false))
            {
                if (keyDown != wasPTTDown)
                    electronUI?.SendPttKeyState(keyDown);
            }
            wasPTTDown = keyDown;
            return;
        }

        // In ToggledRecording, a key-down ends the turn.
        if (keyDown && !wasPTTDown && pttState == PttState.ToggledRecording)
        {
            Debug.Log($"[input-flow] PTT key-DOWN while ToggledRecording → finish turn t={Time.unscaledTime:F3}");
            pipecatController?.NotifyUserInputReleased();
            StopSpeakingDelayed();
            electronUI?.SendHideInput();
            ResetPttState();
            // The key is still down; a fresh PTT cycle requires a release first.
            suppressPttUntilKeyUp = true;
        }
        // Checked after the ToggledRecording branch so the key-down that just ended the turn is
        // swallowed in the same call. The flag clears only on a call where the key reads up, and
        // that call does nothing else.
        if (suppressPttUntilKeyUp)
        {
            if (!keyDown) suppressPttUntilKeyUp = false;
            wasPTTDown = keyDown;
            return;
        }

        if (keyDown && !wasPTTDown)
        {
            // The pill opens as "ptt" on key-down, before the hold threshold. A tap then switches
            // it to "text" on release.
            pttState = PttState.PendingTap;
            pttDownTime = Time.unscaledTime;
            Debug.Log($"[input-flow] PTT key-DOWN → PendingTap t={Time.unscaledTime:F3} " +
                      $"textFocused={textFocused} inOnboarding={inOnboarding} " +
                      $"willShowPill={!textFocused && !inOnboarding}");

            if (!textFocused && !inOnboarding)
            {
                electronUI?.SendShowInput("ptt");
            }
            if (inOnboarding || (electronUI?.IsSettingsOpen ?? false))
            {
                electronUI?.SendPttKeyState(true);
            }
        }

        // Hold threshold crossed while key still down: promote PendingTap → HoldingPtt
        // and start recording.
        if (keyDown && pttState == PttState.PendingTap
            && Time.unscaledTime - pttDownTime >= PTT_HOLD_THRESHOLD)
        {
            // A key pressed at t=3.00 is promoted on the first call with t ≥ 3.20. A release
            // before that is handled as a tap.
            pttState = PttState.HoldingPtt;
            Debug.Log($"[input-flow] PTT hold-threshold crossed → HoldingPtt t={Time.unscaledTime:F3} " +
                      $"held={Time.unscaledTime - pttDownTime:F3}s → StartSpeaking + " +
                      "SendShowInput(ptt)" + (inOnboarding ? " [SHOW suppressed: onboarding]" : ""));
            pipecatController?.NotifyUserInputActive();
            StartSpeaking();
            if (!inOnboarding)
            {
                electronUI?.SendShowInput("ptt");
            }
        }

        if (!keyDown && wasPTTDown)
        {
            Debug.Log($"[input-flow] PTT key-UP t={Time.unscaledTime:F3} state={pttState} → " +
                      (pttState == PttState.PendingTap ? "TAP (SendShowInput text)"
                       : pttState == PttState.HoldingPtt ? "HOLD-end (StopSpeaking + SendHideInput)"
                       : "no-op (Idle)"));
            if (inOnboarding || (electronUI?.IsSettingsOpen ?? false))
            {
                electronUI?.SendPttKeyState(false);
            }

            if (pttState == PttState.PendingTap)
            {
                // Tap with attachments queued: start a toggled recording.
                if (inputPillAttachmentCount > 0 && !inOnboarding)
                {
                    Debug.Log($"[input-flow] PTT tap with {inputPillAttachmentCount} attachment(s) → ToggledRecording");
                    pipecatController?.NotifyUserInputActive();
                    StartSpeaking();
                    electronUI?.SendShowInput("ptt");
                    pttState = PttState.ToggledRecording;
                    // wasPTTDown is updated before the early return, so the same release edge is
                    // not seen again. The state stays ToggledRecording instead of going through
                    // ResetPttState.
                    wasPTTDown = keyDown;
                    return;
                }
                // Plain tap: open the text input pill.
                if (!textFocused && !inOnboarding)
                {
                    electronUI?.SendShowInput("text");
                }
            }
            else if (pttState == PttState.HoldingPtt)
            {
                // Hold mode: releasing the key ends the turn.
                pipecatController?.NotifyUserInputReleased();
                StopSpeakingDelayed();
                if (!inOnboarding)
                {
                    electronUI?.SendHideInput();
                }
            }

            // Every release ends in Idle, except the toggled-recording tap, which returned above.
            ResetPttState();
        }

        // Each path through this method ends by recording the key state, so edges are measured
        // against the previous call. The signed-out and test-hook returns above leave it
        // unchanged.
        wasPTTDown = keyDown;
    }

    private bool IsPTTKeyDown()
    {
        // PTT = optional modifier + main key. KeyCode.None falls back to the layout default.
        KeyCode k = appData.pttKey    != KeyCode.None ? appData.pttKey    : PhysicalKeyboardLayout.DefaultPttKey;
        KeyCode m = appData.pttModifier;

        bool down = false;
        int kVk = WindowsAPI.KeyCodeToVk(k);
        if (kVk > 0)
        {
            // The main key also matches its Hanja alias. The JIS right-Alt alias counts only when
            // no modifier is set.
            down = WindowsAPI.IsVkDown(kVk)
                   || PhysicalKeyboardLayout.IsHanjaAliasDown(k)
                   || (m == KeyCode.None && PhysicalKeyboardLayout.IsJisRightAltAliasDown(k));
            // The modifier is tested only once the main key is down. A modifier with no
            // virtual-key mapping makes the combination never match.
            if (down && m != KeyCode.None)
            {
                int mVk = WindowsAPI.KeyCodeToVk(m);
                down = mVk > 0 && (WindowsAPI.IsVkDown(mVk)
                    || PhysicalKeyboardLayout.IsHanjaAliasDown(m));
            }
        }

        // F13–F23 (VK 124–134) also count as the PTT key.
        for (int vk = 124; vk <= 134 && !down; vk++)
        {
            if (WindowsAPI.IsVkDown(vk)) down = true;
        }
        // The F13–F23 scan ignores both the configured key and the modifier, so any of those keys
        // alone counts as PTT.
        return down;
    }

    private void ResetPttState()
    {
        pttState = PttState.Idle;
        pttDownTime = 0f;
    }

    private void HandleShowAreaInput()
    {
        if (appData.uiMode == AppData.UIMode.Hidden
            || appData.uiMode == AppData.UIMode.OnboardingRight)
        {
            return;
        }
        // Ignore while the user is typing in a text field.
        if (appData.isTextInputFocused)
        {
            return;
        }
        bool keyDown = IsShowAreaKeyDown();

        if (keyDown && !wasShowAreaDown)
        {
            // Show-Area aborts a pending/active PTT hold, so the next PTT cycle starts clean.
            if (pttState != PttState.Idle)
            {
                // Only a crossed hold is recording, so only HoldingPtt releases input. A
                // PendingTap is just dropped.
                Debug.Log($"[input-flow] SHOW_AREA detected while pttState={pttState} → cancel PTT");
                if (pttState == PttState.HoldingPtt)
                {
                    pipecatController?.NotifyUserInputReleased();
                    StopSpeakingDelayed();
                }
                ResetPttState();
            }
            electronUI?.SendShowArea();
        }

        // The early returns above leave wasShowAreaDown untouched. A key already held when the
        // mode becomes visible, or when text focus ends, counts as a fresh press.
        wasShowAreaDown = keyDown;
    }

    private bool IsShowAreaKeyDown()
    {
        // Unlike PTT, a missing key falls back to F2 and there is no extra key range. The modifier
        // also accepts the JIS right-Alt alias.
        KeyCode k = appData.showAreaKey != KeyCode.None ? appData.showAreaKey : KeyCode.F2;
        KeyCode m = appData.showAreaModifier;
        int kVk = WindowsAPI.KeyCodeToVk(k);
        if (kVk <= 0) return false;
        bool keyState = WindowsAPI.IsVkDown(kVk);
        if (keyState && m != KeyCode.None)
        {
            int mVk = WindowsAPI.KeyCodeToVk(m);
            keyState = mVk > 0 && (WindowsAPI.IsVkDown(mVk)
                || PhysicalKeyboardLayout.IsHanjaAliasDown(m)
                || PhysicalKeyboardLayout.IsJisRightAltAliasDown(m));
        }
        return keyState;
    }
}
