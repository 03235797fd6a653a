/*
 * Bridges the app's controller code and an in-process web renderer in both directions. Outbound
 * state is encoded as small JSON strings tagged with a one-byte type and passed through SendJson
 * into WebUIOutbound, which parses each one and turns it into a push, a sticky push or a window
 * action on WebUIWindowManager. Inbound renderer events arrive on WebUIManager delegates, which
 * InitializeWebUI rebinds onto this component's public Action fields, converting attachment JSON
 * into SubmitAttachment arrays on the way. Initialize must run first: until it succeeds, webUI is
 * null, outbound messages are dropped and subscription state is buffered for replay. Three flags
 * record which modal windows are open, and HandleWebUiMode keeps the view-mode state that several
 * callbacks read.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UI.WebUI;

// ---------------------------------------------------------------------------
// ElectronProcessManager — now a thin façade over the in-process WebUI
// (UI/WebUIManager.cs + UI/WebUIWindowManager.cs): same AppWindows.exe
// window system in a Unity-rendered WebView2. Public surface kept stable for
// AppController (On* callbacks, Send*, Initialize, IsUIRunning, ...).
// ---------------------------------------------------------------------------
public class ElectronProcessManager : MonoBehaviour
{
    private WebUIManager webUI;
    private WebUIWindowManager webUIWindows;
    /// <summary>
    /// Both properties are true only after WebUIManager.Initialize has succeeded. InitializeWebUI
    /// sets webUI back to null when boot fails, so a failed boot reads the same as never having
    /// booted.
    /// </summary>
    public bool IsConnected => webUI != null;
    public bool IsUIRunning => webUI != null;
    public WebUIWindowManager WebUIWindows => webUIWindows;
    /// <summary>
    /// True while any one of the three modal flags is set. The context-menu and settings flags are
    /// raised by their Send* methods and lowered only by the window manager's close callbacks wired
    /// in InitializeWebUI.
    /// </summary>
    public bool IsModalOpen => contextMenuOpen || settingsOpen || inputOpen;
    public bool IsSettingsOpen => settingsOpen;

    /// <summary>
    /// Each public Action is a subscriber slot assigned by the owning controller. Every forwarding
    /// lambda invokes it with ?. so an unassigned slot silently drops that renderer event.
    /// </summary>
    public Action onReady;
    public Action onPTTStart;
    public Action onPTTStop;
    public Action<string, SubmitAttachment[]> onSubmitText;
    public Action<SubmitAttachment[]> onPttAttachments;
    public Action<int> onInputAttachmentsState;
    public Action<string> onPostHogSessionId;
    public Action<string> onAppLanguage;
    public Action<bool, long?> onUsageLimit;
    public Action onSubscriptionClosed;
    public Action onToggleMute;
    public Action onEnterPiP;
    public Action onOpenSettings;
    public Action onQuit;
    public Action onFeedbackMail;
    public Action<int, int> onPTTKeyChanged;
    public Action<int, int> onShowAreaKeyChanged;
    public Action<string> onMicChanged;
    public Action<string> onSpeakerChanged;
    public Action<float> onOutputVolumeChanged;
    public Action onReconnectNow;
    public Action onTestSpeaker;
    public Action onToggleCamera;
    public Action onLogout;
    public Action onDeleteAccount;
    public Action onRecharge;
    public Action onLoginGoogle;
    public Action onLoginGuest;
    public Action<string, string, string, string> onSessionToken;
    public Action<bool> onTextInputFocused;
    public Action<bool> onUserTyping;
    public Action onContextMenuClosed;
    public Action onSettingsClosed;
    public Action onDeviceListNeeded;
    public Action onInputClosed;
    public Action<string> onOpenInputRequest;
    public Action onReassertTopmost;
    public Action<string> onSetViewMode;
    public Action onClearOnboardingState;
    public Action onMarkOnboardingComplete;
    public Action onPlayOnboardingNiceToHear;
    public Action<bool> onColourfulBackgroundChanged;
    public Action<bool> onScreenCaptureChanged;
    public Action<bool> onStreamingModeChanged;
    public Action<bool> onCharacterMusicChanged;
    public Action<string, bool> onCharacterThemeChanged;
    public Action<bool> onContinuousVoiceChanged;
    public Action<bool> onStartOnLoginChanged;
    public Action<string> onCameraChanged;
    public Action<bool> onCameraEnabledChanged;
    public Action<bool> onWebcamPreviewChanged;
    public Action<bool> onDisplayThumbsChanged;
    public Action<string> onScreenCaptureDisplaySelected;
    public Action<string> onCharacterChanged;
    public Action<string> onCharacterOutboundEffect;
    public Action<string> onOnboardingHighlightDismissed;
    public Action<string, bool, bool, string> onOnboardingMemoryResult;
    private bool contextMenuOpen;
    private bool settingsOpen;
    private bool inputOpen;
    public Action onResetMemory;
    public Action onMemoryCountRequest;
    public Action onCheckForUpdates;
    public Action onInstallUpdateAndRestart;
    public Action onOpenTelegramChat;
    public Action onContextMenuOpening;

    public void Initialize()
    {
        InitializeWebUI();
    }

    /// <summary>
    /// A buffered subscription state from PushSubscriptionsEnabled. Null means nothing is waiting
    /// to be replayed.
    /// </summary>
    bool? pendingSubscriptionsEnabled;
    int? pendingApproachingThresholdPercent;

    // Boots the in-process WebUI. Same `renderer` dir + `ready` JSON contract
    // as before (AppController.OnUIReady → RefreshAccountSettings). The React
    // renderer is the only UI; if it fails to boot (missing files / WebView2
    // autoload off) IsConnected stays false and the app runs without a UI.
    private void InitializeWebUI()
    {
        // Ensure is handed this component's GameObject and returns the WebUIManager that the rest
        // of this method wires up. Initialize(true) reports whether the renderer booted.
        webUI = WebUIManager.Ensure(gameObject);
        if (!webUI.Initialize(true))
        {
            Debug.LogError("[WebUI] init failed — the app has no UI layer");
            webUI = null;
            return;
        }
        // The window manager is created only after a successful boot. On failure webUIWindows
        // stays null, so every ?.-guarded call on it becomes a no-op.
        webUIWindows = WebUIWindowManager.Ensure(gameObject, webUI);

        // Inbound (renderer → host) messages → the handlers AppController
        // already wired (same delegates, JSON-arrived params).
        webUI.onPTTStart = () => onPTTStart?.Invoke();
        webUI.onPTTStop = () => onPTTStop?.Invoke();
        // Converts the renderer's attachment list into SubmitAttachment values. A null entry or a
        // missing key becomes an empty string rather than throwing. A null or empty list yields
        // the shared empty array, and null text is passed on as "".
        webUI.onSubmitText = (text, attachments) =>
        {
            var parsed = Array.Empty<SubmitAttachment>();
            if (attachments != null && attachments.Count > 0)
            {
                parsed = new SubmitAttachment[attachments.Count];
                for (int i = 0; i < attachments.Count; i++)
                    parsed[i] = new SubmitAttachment
                    {
                        kind = attachments[i]?["kind"]?.ToString() ?? "",
                        mimeType = attachments[i]?["mimeType"]?.ToString() ?? "",
                        dataBase64 = attachments[i]?["dataBase64"]?.ToString() ?? ""
                    };
            }
            onSubmitText?.Invoke(text ?? "", parsed);
        };
        // Uses the same per-entry conversion as the submit-text handler, applied to attachments
        // sent with push-to-talk.
        webUI.onPttAttachments = attachments =>
        {
            var parsed = Array.Empty<SubmitAttachment>();
            if (attachments != null && attachments.Count > 0)
            {
                parsed = new SubmitAttachment[attachments.Count];
                for (int i = 0; i < attachments.Count; i++)
                    parsed[i] = new SubmitAttachment
                    {
                        kind = attachments[i]?["kind"]?.ToString() ?? "",
                        mimeType = attachments[i]?["mimeType"]?.ToString() ?? "",
                        dataBase64 = attachments[i]?["dataBase64"]?.ToString() ?? ""
                    };
            }
            onPttAttachments?.Invoke(parsed);
        };
        webUI.onInputAttachmentsState = count => onInputAttachmentsState?.Invoke(count);
        webUI.onPostHogSessionId = id => onPostHogSessionId?.Invoke(id);
        webUI.onAppLanguage = lang => onAppLanguage?.Invoke(lang);
        webUI.onUsageLimit = (exceeded, resetsAt) => onUsageLimit?.Invoke(exceeded, resetsAt);
        webUI.onToggleMute = () => onToggleMute?.Invoke();
        webUI.onEnterPiP = () => onEnterPiP?.Invoke();
        webUI.onOpenSettings = () => onOpenSettings?.Invoke();
        // Diary requests are not forwarded to a subscriber; they open the diary window directly.
        webUI.onOpenDiary = () => webUIWindows.ShowDiaryWindow();
        webUI.onQuit = () => onQuit?.Invoke();
        webUI.onPTTKeyChanged = (k, m) => onPTTKeyChanged?.Invoke(k, m);
        webUI.onShowAreaKeyChanged = (k, m) => onShowAreaKeyChanged?.Invoke(k, m);
        webUI.onMicChanged = d => onMicChanged?.Invoke(d);
        webUI.onSpeakerChanged = d => onSpeakerChanged?.Invoke(d);
        webUI.onOutputVolumeChanged = v => onOutputVolumeChanged?.Invoke(v);
        webUI.onReconnectNow = () => onReconnectNow?.Invoke();
        webUI.onTestSpeaker = () => onTestSpeaker?.Invoke();
        webUI.onLogout = () => onLogout?.Invoke();
        webUI.onDeleteAccount = () => onDeleteAccount?.Invoke();
        webUI.onRecharge = () => onRecharge?.Invoke();
        webUI.onLoginGoogle = () => onLoginGoogle?.Invoke();
        webUI.onLoginGuest = () => onLoginGuest?.Invoke();
        webUI.onCancelGoogleLogin = () => GoogleSignInService.RequestCancel(); // login screen Cancel → abort the PKCE wait
        webUI.onSessionToken = (t, uid, name, email) => onSessionToken?.Invoke(t, uid, name, email);
        webUI.onTextInputFocused = f => onTextInputFocused?.Invoke(f);
        webUI.onUserTyping = t => onUserTyping?.Invoke(t);
        webUI.onResetMemory = () => onResetMemory?.Invoke();
        webUI.onMemoryCountRequest = () => onMemoryCountRequest?.Invoke();
        webUI.onCheckForUpdates = () => onCheckForUpdates?.Invoke();
        webUI.onInstallUpdateAndRestart = () => onInstallUpdateAndRestart?.Invoke();
        webUI.onToggleCamera = () => onToggleCamera?.Invoke();
        // Remembers any non-empty mode other than "pip" as the mode to return to. It pushes that
        // mode to the windows before notifying subscribers. HandleWebUiMode later reuses
        // lastNonPipViewMode when it pushes view-mode for a non-PiP ui mode.
        webUI.onSetViewMode = mode =>
        {
            if (!string.IsNullOrEmpty(mode) && mode != "pip") lastNonPipViewMode = mode;
            // PiP本体にも現在ビューを教える（ホバー復帰が元モードへ戻るために必要）。
            webUIWindows.PushSticky("view-mode", new JObject { ["mode"] = mode });
            onSetViewMode?.Invoke(mode);
        };
        webUI.onOpenInputRequest = mode => onOpenInputRequest?.Invoke(mode);
        webUI.onClearOnboardingState = () => onClearOnboardingState?.Invoke();
        webUI.onMarkOnboardingComplete = () => onMarkOnboardingComplete?.Invoke();
        webUI.onOpenTelegramChat = () => onOpenTelegramChat?.Invoke();
        webUI.onPlayOnboardingNiceToHear = () => onPlayOnboardingNiceToHear?.Invoke();
        webUI.onColourfulBackgroundChanged = e => onColourfulBackgroundChanged?.Invoke(e);
        webUI.onScreenCaptureChanged = e => onScreenCaptureChanged?.Invoke(e);
        webUI.onStreamingModeChanged = e => onStreamingModeChanged?.Invoke(e);
        webUI.onCharacterMusicChanged = e => onCharacterMusicChanged?.Invoke(e);
        webUI.onCharacterThemeChanged = (id, e) => onCharacterThemeChanged?.Invoke(id, e);
        webUI.onContinuousVoiceChanged = e => onContinuousVoiceChanged?.Invoke(e);
        webUI.onStartOnLoginChanged = e => onStartOnLoginChanged?.Invoke(e);
        webUI.onCameraChanged = d => onCameraChanged?.Invoke(d);
        webUI.onCameraEnabledChanged = e => onCameraEnabledChanged?.Invoke(e);
        webUI.onCharacterChanged = c => onCharacterChanged?.Invoke(c);
        webUI.onCharacterOutboundEffect = id => onCharacterOutboundEffect?.Invoke(id);
        webUI.onOnboardingHighlightDismissed = t => onOnboardingHighlightDismissed?.Invoke(t);
        webUI.onOnboardingMemoryResult = (step, saved, edited, text) =>
            onOnboardingMemoryResult?.Invoke(step, saved, edited, text);
        // The close callbacks clear the matching modal flag before notifying subscribers, so a
        // handler that reads IsModalOpen already sees the window as closed.
        webUIWindows.onContextMenuClosed = () => { SetContextMenuOpen(false); onContextMenuClosed?.Invoke(); };
        webUIWindows.onSettingsClosed = () => { SetSettingsOpen(false); onSettingsClosed?.Invoke(); };
        webUIWindows.onSubscriptionClosed = () => onSubscriptionClosed?.Invoke();
        webUIWindows.onDeviceListNeeded = () => onDeviceListNeeded?.Invoke();
        webUIWindows.onInputClosed = () => { SetInputOpen(false); onInputClosed?.Invoke(); };
        webUIWindows.onQuitRequested = () => onQuit?.Invoke();
        webUIWindows.onFeedbackMailRequested = () => onFeedbackMail?.Invoke();
        // The window manager asks through this delegate at the moment it needs the subscription
        // flag, so it always gets webUI's current value rather than a copy.
        webUIWindows.isSubscriptionsEnabled = () => webUI != null && webUI.SubscriptionsEnabled;
        // Replays the subscription state that arrived before boot, then clears both buffers so it
        // is applied only once.
        if (pendingSubscriptionsEnabled.HasValue)
        {
            webUI.SetSubscriptionsEnabled(pendingSubscriptionsEnabled.Value, pendingApproachingThresholdPercent);
            pendingSubscriptionsEnabled = null;
            pendingApproachingThresholdPercent = null;
        }
        webUIWindows.onCompleteOnboarding = () => onMarkOnboardingComplete?.Invoke();
        webUIWindows.onClearOnboardingState = () => onClearOnboardingState?.Invoke();
        // A window-initiated input request raises inputOpen itself, because it does not pass
        // through SendShowInput.
        webUIWindows.onOpenInputRequested = mode => { SetInputOpen(true); onOpenInputRequest?.Invoke(mode); };
        webUIWindows.onAppleSession = (t, uid, name, email) => onSessionToken?.Invoke(t, uid, name, email);
        webUIWindows.onZStateViewMode = mode => onSetViewMode?.Invoke(mode);  // Z状態オーバーレイ↔モード連動
        webUIWindows.onWebcamPreviewActiveChanged = active => onWebcamPreviewChanged?.Invoke(active);
        webUIWindows.onDisplayThumbsActiveChanged = active => onDisplayThumbsChanged?.Invoke(active);
        webUIWindows.onScreenCaptureDisplaySelected = id => onScreenCaptureDisplaySelected?.Invoke(id);
        // The check runs each time the window manager calls the delegate, so it follows
        // currentRawUiMode as HandleWebUiMode updates it.
        webUIWindows.keepCharacterAboveLogin = () => currentRawUiMode == "onboarding-right";
        // The ready event is deferred here rather than invoked inline; the reason is given on the
        // coroutine below.
        StartCoroutine(FireWebUIReadyNextFrame());
    }

    // bindings are registered in the SAME boot frame; defer the ready
    // one frame so AppController's OnUIReady (state sync) runs with
    // every On* handler already wired
    IEnumerator FireWebUIReadyNextFrame()
    {
        // Yielding null resumes this coroutine on the next frame.
        yield return null;
        Debug.Log("[WebUI] ready — requesting state push");
        onReady?.Invoke();
    }

    private void OnDestroy() => Shutdown();

    private volatile bool disposed;

    public void Shutdown()
    {
        // The disposed flag makes shutdown run once, even when Shutdown is called explicitly and
        // again from OnDestroy.
        if (disposed) return;
        disposed = true;
        CancelInvoke();
        if (webUI != null)
        {
            // Type 0x0C maps to the app-will-quit push in WebUIOutbound. Exceptions are swallowed
            // so that teardown continues even if the renderer side is already gone.
            try { WebUIOutbound(0x0C, "{}"); }
            catch { }
        }
    }

    /// <summary>
    /// Every outbound message goes through here. Nothing is sent before a successful boot. A
    /// malformed payload or a window error is logged with its type in hex (for example 0x0A)
    /// instead of propagating to the caller.
    /// </summary>
    public void SendJson(byte type, string json)
    {
        if (webUI == null) return;
        try { WebUIOutbound(type, json); }
        catch (Exception e) { Debug.LogWarning($"[WebUI] outbound error 0x{type:X2}: {e.Message}"); }
    }

    // WebUIWindowManager → renderer's CHILD webview (main webview reload
    // doesn't touch it)
    public void SendDisplayThumbs(JObject payload) => webUIWindows?.PostDisplayThumbs(payload);

    // Onboarding Memory write finished.
    public void SendOnboardingReplyDone()
    {
        if (webUI == null) return;
        // Sends a bare event with no payload, and only once the WebUI has booted.
        webUIWindows?.Push("onboarding-reply-done");
    }

    public void SendSpectrum(float[] bands)
    {
        if (webUI == null) return;
        webUIWindows?.Push("spectrum", bands);
    }

    /// <summary>
    /// Starts as "transparent". It is updated by renderer view-mode requests and by each
    /// compact-family ui mode, and it supplies the view-mode pushed whenever the ui mode is not
    /// PiP.
    /// </summary>
    private string lastNonPipViewMode = "transparent"; // タスクバーへの縮小で fullscreen に行く前の視覚モード

    // シーンの読み込み進捗をWebUI本体へ。
    public void SendSceneLoadProgress(string sceneId, float progress, bool active)
    {
        if (webUI == null) return;
        // The progress is pushed as a sticky value. The loading overlay is then switched to match
        // the active flag.
        webUIWindows?.PushSticky("scene-load-progress",
            new JObject { ["sceneId"] = sceneId, ["progress"] = progress, ["active"] = active });
        webUIWindows?.SetSceneLoadingOverlay(active);
    }

    public void SendWebcamFrame(byte[] jpeg, int length) // → WebUIWindowManager (child webview)
    {
        if (webUI == null) return;
        webUIWindows?.PostWebcamFrame(jpeg, length);
    }

    // Subscription state can arrive before the WebUI is up. Buffer the latest
    // value and replay it once InitializeWebUI() has run.
    public void PushSubscriptionsEnabled(bool enabled, int? approachingThresholdPercent = null)
    {
        // Before boot only the latest call is kept; each later call overwrites both buffered
        // values. After boot the value is applied immediately.
        if (webUI == null)
        {
            pendingSubscriptionsEnabled = enabled;
            pendingApproachingThresholdPercent = approachingThresholdPercent;
        }
        else webUI.SetSubscriptionsEnabled(enabled, approachingThresholdPercent);
    }


    private void WebUIOutbound(byte type, string json)
    {
        // identical Unity → renderer protocol as the Electron bridge
        // (main/ipc/bridge.js); stickies are re-pushed on every renderer reload
        var d = string.IsNullOrEmpty(json) ? new JObject() : JObject.Parse(json);
        switch (type)
        {
            // The full state sync written by SendStateSync. Its mode runs through HandleWebUiMode
            // first, then account, devices, settings and mute are pushed as sticky values. Mute
            // defaults to false when absent.
            case 0x01: // ready-data: uiMode + account/devices/settings/mute/charId
                HandleWebUiMode(d["mode"]?.ToString());
                webUIWindows.PushSticky("account", d["account"]);
                webUIWindows.PushSticky("devices", d["devices"]);
                webUIWindows.PushSticky("settings", d["settings"]);
                webUIWindows.PushSticky("mute-state", new JObject { ["muted"] = d["muted"] ?? false });
                var characterId = d["characterId"]?.ToString();
                // SendStateSync sends an empty characterId when none is given, so in that case the
                // current character is left unchanged.
                if (!string.IsNullOrEmpty(characterId))
                {
                    webUI.SetCharacterId(characterId);
                    webUIWindows.SetStickySilently("character-id",
                        new JObject { ["characterId"] = characterId });
                }
                break;
            case 0x02: // ui-mode
                HandleWebUiMode(d["mode"]?.ToString());
                break;
            case 0x04: webUIWindows.Push("mic-state", d); break;
            case 0x05: webUIWindows.PushSticky("mute-state", d); break;
            case 0x06: webUIWindows.PushSticky("devices", d); break;
            case 0x07: webUIWindows.PushSticky("settings", d); break;     // settings-updated
            case 0x09: webUIWindows.Push("window-pos", d); break;
            case 0x1F: webUIWindows.PushSticky("conversation-session-id", d); break;
            case 0x20: // analytics-event → agent bridge forwards
                webUIWindows.PostToAgentBridge("analytics-event", d);
                break;
            // A missing or null coordinate becomes 0 through the nullable cast.
            case 0x0A: webUIWindows.ShowContextMenu((int?)d["x"] ?? 0, (int?)d["y"] ?? 0); break;
            case 0x0B: webUIWindows.ShowSettingsWindow(); break;
            // A missing mode opens the text input.
            case 0x10: webUIWindows.ShowInputWindow(d["mode"]?.ToString() ?? "text"); break;
            case 0x11: webUIWindows.DestroyInputWindow(); break;
            case 0x14: webUIWindows.ShowAreaOverlayFlow(); break;
            case 0x0C: webUIWindows.Push("app-will-quit"); break;
            case 0x0D: webUIWindows.Push("reset-memory-result", d); break;
            case 0x0E: webUIWindows.Push("memory-count-result", d); break;
            case 0x21:
                webUIWindows.Push("update-check-result", d);
                break;
            case 0x0F: webUIWindows.Push("stt-partial", d); break;
            case 0x13:
                // camera-state → compact head button + right-panel camera switch.
                webUIWindows.PushSticky("camera-state", d);
                break;
            case 0x1D: webUIWindows.PushSticky("onboarding-highlight", d); break;
            case 0x16: // auth-token
                // A missing onboardingComplete is treated as false. The token and user id are
                // passed through as strings, or null when absent.
                webUI.SetAuthToken(d["token"]?.ToString(), (bool?)d["onboardingComplete"] ?? false,
                    d["userId"]?.ToString());
                // stickyを「保持だけ」する（push しない）。
                webUIWindows.SetStickySilently("auth-token", d);
                break;
            case 0x17: webUIWindows.Push("character-speaking-state", d); break;
            case 0x18:
                webUIWindows.Push("character-transcript", d); break;
            case 0x19:
                webUIWindows.PushSticky("telegram-connected", d); break;
            case 0x1A:
                // The renderer receives only the message string, not the whole object; a missing
                // message becomes "".
                webUIWindows.Push("auth-error",
                    d["message"]?.ToString() ?? "");
                break;
            case 0x1B: webUIWindows.Push("ptt-key-state", d); break;
            case 0x15: break; // hwnd: nothing to forward to the in-process WebUI
            // Any type not listed above is logged and ignored rather than thrown.
            default: Debug.LogWarning($"[WebUI] unmapped outbound message 0x{type:X2}"); break;
        }
    }

    /// <summary>
    /// The raw mode string from the last non-empty mode message. It stays "" until the first one
    /// arrives.
    /// </summary>
    private string currentRawUiMode = "";
    private void HandleWebUiMode(string rawMode)
    {
        // Null or empty modes are ignored, leaving every piece of mode state untouched.
        if (string.IsNullOrEmpty(rawMode)) return;
        var wasOnboardingRight = currentRawUiMode == "onboarding-right";
        currentRawUiMode = rawMode;
        // Collapses raw modes into three legacy modes. "hidden" and "onboarding-right" become
        // "hidden", "pip" stays "pip", and anything else becomes "compact". For example,
        // "transparent" maps to "compact" and also becomes lastNonPipViewMode.
        var legacyMode = rawMode == "hidden" || rawMode == "onboarding-right"
            ? "hidden"
            : rawMode == "pip" ? "pip" : "compact";
        // Comparing against the previous raw mode makes this hook fire only on entry into
        // onboarding-right, not on repeated messages carrying the same mode.
        if (!wasOnboardingRight && rawMode == "onboarding-right")
            webUIWindows.OnEnteredOnboardingRight();
        if (legacyMode == "compact") lastNonPipViewMode = rawMode;
        webUIWindows.PushSticky("ui-mode", new JObject { ["mode"] = legacyMode });
        // In PiP the view-mode is "pip". Otherwise it is the remembered non-PiP mode, so leaving
        // PiP restores the view the user had before.
        webUIWindows.PushSticky("view-mode", new JObject { ["mode"] = legacyMode == "pip" ? "pip" : lastNonPipViewMode });
        // Hidden modes close the compact windows and show login. Every other mode removes login
        // and prepares the context menu, the input window and the agent bridge.
        if (legacyMode == "hidden")
        {
            webUIWindows.CloseCompactFamily();
            webUIWindows.ShowLoginWindow();
        }
        else
        {
            webUIWindows.DestroyLoginWindow();
            webUIWindows.PrewarmContextMenu();
            webUIWindows.PrewarmInput();
            webUIWindows.EnsureAgentBridgeWindow(); // live on the anon teaser path
        }
    }

    /// <summary>
    /// The mode is placed into the JSON unescaped, so it must not contain quotes or backslashes.
    /// </summary>
    public void SendUiMode(string mode) => SendJson(0x02, "{\"mode\":\"" + mode + "\"}");
    public void SendMicState(bool on) => SendJson(0x04, "{\"on\":" + (on ? "true" : "false") + "}");
    public void SendCharacterSpeakingState(bool isSpeaking) => SendJson(0x17, "{\"isSpeaking\":" + (isSpeaking ? "true" : "false") + "}");
    public void SendTelegramConnected(bool connected) => SendJson(0x19, "{\"connected\":" + (connected ? "true" : "false") + "}");
    public void SendAuthError(string message) => SendJson(0x1A, "{\"message\":\"" + EscapeJson(message ?? "") + "\"}");
    public void SendMuteState(bool muted) => SendJson(0x05, "{\"muted\":" + (muted ? "true" : "false") + "}");
    public void SendCameraState(bool on) => SendJson(0x13, "{\"on\":" + (on ? "true" : "false") + "}");
    public void SendOnboardingHighlight(string target, bool active) => SendJson(0x1D, "{\"target\":\"" + EscapeJson(target ?? "") + "\",\"active\":" + (active ? "true" : "false") + "}");
    public void SendPttKeyState(bool isDown) => SendJson(0x1B, "{\"isDown\":" + (isDown ? "true" : "false") + "}");
    /// <summary>
    /// Uses the invariant culture with two decimals, so a dpiScale of 1.25 is sent as 1.25 rather
    /// than 1,25 and the JSON still parses.
    /// </summary>
    public void SendWindowPos(int x, int y, int w, int h, float dpiScale)
        => SendJson(0x09, $"{{\"x\":{x},\"y\":{y},\"w\":{w},\"h\":{h},\"dpiScale\":{dpiScale.ToString("F2", CultureInfo.InvariantCulture)}}}");

    public void SendShowContextMenu(int x, int y)
    {
        // PiP reopen: revive the character window FIRST (in-place first-shown
        // layout restore) so the context menu never stacks on a blank PiP window
        onContextMenuOpening?.Invoke();
        SendJson(0x0A, $"{{\"x\":{x},\"y\":{y}}}");
        SetContextMenuOpen(true);
    }

    public void SendShowSettings()
    {
        SendJson(0x0B, "{}");
        SetSettingsOpen(true);
    }

    public void SendShowInput(string mode)
    {
        // Any mode other than "ptt", including null, is sent as "text".
        bool isPTT = mode == "ptt";
        Debug.Log($"[input-flow] → SendShowInput mode={mode} webUIReady={IsConnected}");
        SendJson(0x10, "{\"mode\":\"" + (isPTT ? "ptt" : "text") + "\"}");
        // The input flag is raised only when connected, because SendJson drops the message
        // otherwise.
        if (IsConnected)
            SetInputOpen(true);
    }

    public void SendShowArea()
    {
        Debug.Log($"[input-flow] → SendShowArea webUIReady={IsConnected}");
        SendJson(0x14, "{}");
        if (IsConnected)
            SetInputOpen(true);
    }

    public void SendHideInput()
    {
        Debug.Log($"[input-flow] → SendHideInput webUIReady={IsConnected}");
        // Does not lower inputOpen; that happens when the window manager reports the input window
        // closed.
        SendJson(0x11, "{}");
    }

    public void SendSttPartial(string text, bool final)
    {
        // The final key is omitted entirely when false rather than sent as false.
        string f = final ? ",\"final\":true" : "";
        SendJson(0x0F, "{\"text\":\"" + EscapeJson(text ?? "") + "\"" + f + "}");
    }

    public void SendCharacterTranscript(string text, bool final, string responseId)
    {
        // MCP speak-subtitle → render a character speech bubble
        string f = final ? ",\"final\":true" : "";
        // The responseId key is included only when a non-empty id is given.
        string r = string.IsNullOrEmpty(responseId) ? "" : ",\"responseId\":\"" + EscapeJson(responseId) + "\"";
        SendJson(0x18, "{\"text\":\"" + EscapeJson(text ?? "") + "\"" + f + r + "}");
    }

    private void SetContextMenuOpen(bool open)
    {
        contextMenuOpen = open;
    }

    private void SetSettingsOpen(bool open)
    {
        settingsOpen = open;
    }

    private void SetInputOpen(bool open)
    {
        // Assigning the same value again returns early.
        if (inputOpen == open) return;
        inputOpen = open;
    }


    public void SendDevices(string[] mics, string[] micIds, AudioEndpoint[] speakers, string[] cameras)
    {
        // Null or empty device lists become [], so each key is always present in the devices
        // object.
        string micsJson = ArrayToJson(mics);
        string micIdsJson = ArrayToJson(micIds);
        // Labels and ids for the speakers are two separate arrays built from the same endpoint
        // list.
        string spkJson = ArrayToJson(AudioEndpoints.Labels(speakers));
        string spkIdsJson = ArrayToJson(AudioEndpoints.Ids(speakers));
        string camsJson = ArrayToJson(cameras);
        SendJson(0x06, "{\"mics\":" + micsJson + ",\"micIds\":" + micIdsJson + ",\"speakers\":" + spkJson + ",\"speakerIds\":" + spkIdsJson + ",\"cameras\":" + camsJson + "}");
    }

    public void SendSettings(int pttKey, int pttModifier, string mic, string micId, string speakerId, string camera, bool colourfulBackground, bool screenCaptureEnabled, bool cameraEnabled, bool streamingMode, bool startOnLoginEnabled, float outputVolume, bool characterMusicEnabled, bool continuousVoice)
    {
        // string.Format needs doubled braces for literal JSON braces. Booleans are written as JSON
        // literals, and outputVolume uses the invariant culture, so 0.75 stays 0.75 under a
        // comma-decimal locale.
        SendJson(0x07, string.Format(
            "{{\"pttKey\":{0},\"pttModifier\":{1},\"keyboardFamily\":\"{2}\",\"mic\":\"{3}\",\"micId\":\"{4}\",\"speakerId\":\"{5}\",\"camera\":\"{6}\",\"colourfulBackground\":{7},\"screenCaptureEnabled\":{8},\"cameraEnabled\":{9},\"streamingMode\":{10},\"startOnLoginEnabled\":{11},\"outputVolume\":{12},\"characterMusicEnabled\":{13},\"continuousVoice\":{14}}}",
            pttKey, pttModifier, PhysicalKeyboardLayout.FamilyId, EscapeJson(mic),
            EscapeJson(micId), EscapeJson(speakerId), EscapeJson(camera),
            colourfulBackground ? "true" : "false", screenCaptureEnabled ? "true" : "false",
            cameraEnabled ? "true" : "false", streamingMode ? "true" : "false",
            startOnLoginEnabled ? "true" : "false", outputVolume.ToString(CultureInfo.InvariantCulture),
            characterMusicEnabled ? "true" : "false", continuousVoice ? "true" : "false"));
    }


    public void SendAuthToken(string token, bool onboardingComplete, string userId)
        => SendJson(0x16, "{\"token\":\"" + EscapeJson(token ?? "") + "\",\"onboardingComplete\":" + (onboardingComplete ? "true" : "false") + ",\"userId\":\"" + EscapeJson(userId ?? "") + "\"}");

    public void SendResetMemoryResult(bool success, string error)
        => SendJson(0x0D, "{\"success\":" + (success ? "true" : "false") + ",\"error\":\"" + EscapeJson(error ?? "") + "\"}");

    public void SendMemoryCountResult(int total, string error)
        => SendJson(0x0E, $"{{\"total\":{total},\"error\":\"{EscapeJson(error ?? "")}\"}}");

    public void SendUpdateCheckResult(string status, string version, string error)
        => SendJson(0x21, "{\"status\":\"" + EscapeJson(status ?? "") + "\",\"version\":\"" + EscapeJson(version ?? "") + "\",\"error\":\"" + EscapeJson(error ?? "") + "\"}");

    // Unity's main HWND.
    public void SendUnityHwnd()
    {
        var hwnd = WindowsAPI.MainHwnd;
        // Nothing is sent while the main window handle is unavailable. Otherwise the handle is
        // sent as an unsigned decimal string, which WebUIOutbound's 0x15 case accepts without
        // forwarding.
        if (hwnd == IntPtr.Zero) return;
        SendJson(0x15, $"{{\"hwnd\":\"{(ulong)hwnd.ToInt64()}\"}}");
    }

    public void SendConversationSessionId(string sessionId)
    {
        // A null or empty id is sent as JSON null rather than as an empty string.
        string data = string.IsNullOrEmpty(sessionId)
            ? "{\"sessionId\":null}"
            : "{\"sessionId\":\"" + EscapeJson(sessionId) + "\"}";
        SendJson(0x1F, data);
    }

    // Unity → agent-bridge (PostHog).
    // props は組み立て済み JSON（{"k":"v"}）。送らない場合は {}.
    public void SendAnalyticsEvent(string eventName, string propsJson = null)
    {
        if (string.IsNullOrEmpty(eventName)) return;
        // propsJson is inserted without escaping, so it must already be a valid JSON object.
        // Otherwise parsing fails in WebUIOutbound and the event is only logged.
        SendJson(0x20, "{\"event\":\"" + EscapeJson(eventName) + "\",\"props\":" + (propsJson ?? "{}") + "}");
    }

    public void SendStateSync(AppData data, string characterId = null)
    {
        // The app's ui mode is converted to the string token that HandleWebUiMode expects.
        string mode = WindowsUIController.ElectronModeToken(data.uiMode);

        string mics = ArrayToJson(data.availableMicrophones);
        string micIds = ArrayToJson(data.availableMicrophoneIds);
        string speakers = ArrayToJson(AudioEndpoints.Labels(data.availableSpeakerEndpoints));
        string speakerIds = ArrayToJson(AudioEndpoints.Ids(data.availableSpeakerEndpoints));
        string cameras = ArrayToJson(data.availableCameras);

        // The verbatim string keeps its newlines and indentation, which JSON parsing ignores.
        // Doubled quotes and braces produce literal ones.
        string json = $@"{{
            ""mode"":""{mode}"",
            ""account"":{{""userName"":""{EscapeJson(data.userName ?? "")}"",""email"":""{EscapeJson(data.userEmail ?? "")}""}},
            ""devices"":{{""mics"":{mics},""micIds"":{micIds},""speakers"":{speakers},""speakerIds"":{speakerIds},""cameras"":{cameras}}},
            ""settings"":{{""pttKey"":{(int)data.pttKey},""pttModifier"":{(int)data.pttModifier},""keyboardFamily"":""{PhysicalKeyboardLayout.FamilyId}"",""mic"":""{EscapeJson(data.micData.selectedMicrophone ?? "")}"",""micId"":""{EscapeJson(data.micData.selectedMicEndpointId ?? "")}"",""speakerId"":""{EscapeJson(data.selectedSpeakerId ?? "")}"",""camera"":""{EscapeJson(data.selectedCamera ?? "")}"",""colourfulBackground"":{(data.useColourfulBackground ? "true" : "false")},""screenCaptureEnabled"":{(data.isScreenCaptureEnabled ? "true" : "false")},""cameraEnabled"":{(data.isWebcamEnabled ? "true" : "false")},""streamingMode"":{(data.isStreamingModeEnabled ? "true" : "false")},""startOnLoginEnabled"":{(data.isStartOnLoginEnabled ? "true" : "false")},""outputVolume"":{data.outputVolume.ToString(CultureInfo.InvariantCulture)},""characterMusicEnabled"":{(data.isCharacterMusicEnabled ? "true" : "false")},""continuousVoice"":{(data.isContinuousVoiceEnabled ? "true" : "false")}}},
            ""muted"":false,
            ""characterId"":""{EscapeJson(characterId ?? "")}""
        }}";

        SendJson(0x01, json);
    }

    /// <summary>
    /// Escapes a string for use inside JSON quotes. Null and empty input both give "". For example,
    /// a"b followed by a newline becomes a\"b\n.
    /// </summary>
    private static string EscapeJson(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length + 2);
        foreach (char c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Builds a JSON string array with each element escaped. For example, {"a","b"} becomes
    /// ["a","b"], a null element becomes "", and a null or empty array becomes [].
    /// </summary>
    private static string ArrayToJson(string[] arr)
    {
        if (arr == null || arr.Length == 0) return "[]";
        var sb = new StringBuilder("[");
        for (int i = 0; i < arr.Length; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append('"').Append(EscapeJson(arr[i])).Append('"');
        }
        sb.Append(']');
        return sb.ToString();
    }
}
