using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using UnityEngine;
using Newtonsoft.Json.Linq;
using Application = UnityEngine.Application;
using Debug = UnityEngine.Debug;

namespace UI.WebUI
{
    /// <summary>
    /// Declarative multi-window layer: composes the web surfaces (context menu,
    /// popups, settings, diary, login) on top of WebUIManager, which only creates
    /// and destroys raw windows. Platform-specific window operations go
    /// through WindowsAPI.
    ///
    /// This component owns a surface's lifecycle AND its behavior across condition
    /// transitions (style reassert on (re)entering Unity, native-command logic).
    /// Differing requirements are declared as flags on one surface, not parallel
    /// implementations.
    /// </summary>
    public class WebUIWindowManager : MonoBehaviour
    {
        WebUIWindow diaryWin;

        // Diary is non-critical: the Unity process can grow to ~2GB during 3D scene
        // loading/rendering, which causes the diary WebView2 process to crash or go
        // blank. Recycle it on suspend and reopen it after resume.
        bool diaryRecyclePending;
        bool diaryRecycleHaveRect;
        RectInt diaryRecycleRect;

        const int DiaryWidth = 860;
        const int DiaryHeight = 660;

        public bool DiaryOpen => diaryWin != null && !diaryWin.IsDestroyed;

        public void ShowDiaryWindow()
        {
            WebUIProfiler.Trigger("diary");
            if (DiaryOpen)
            {
                diaryWin.Show();
                diaryWin.Focus();
                WebUIProfiler.Mark("diary", "reused-shown");
                return;
            }

            var b = CenteredWindowBounds(DiaryWidth, DiaryHeight);
            diaryWin = ui.CreateWindow(new WebUIWindowOptions
            {
                page = "diary",
                x = b.x, y = b.y, width = b.width, height = b.height,
                showOnReady = true,
            });
            if (diaryWin == null) return;

            var win = diaryWin;
            win.Ready += () =>
            {
                WebUIProfiler.Mark("diary", "controller-ready");
                win.Focus();
            };
            win.Closed += () =>
            {
                // A replacement window may already be assigned by the time the old one closes, so
                // the field is only cleared when it still holds this window.
                if (diaryWin == win) diaryWin = null;
            };
        }

        public void DestroyDiaryWindow()
        {
            if (diaryWin == null) return;
            // The field is cleared before DestroyWindow so that the Closed handler's identity
            // check makes no further change. The same pattern is used for the other single-window
            // fields.
            var w = diaryWin;
            diaryWin = null;
            ui.DestroyWindow(w);
        }

        RectInt CenteredWindowBounds(int wLogical, int hLogical)
        {
            // When holographic, the main window spans the whole virtual desktop and
            // UnityEngine.Screen is meaningless, so placing a new window from it lands far off-screen.
            // Center on work area 0 at that monitor's DPI instead.
            int w, h;
            RectInt wa;
            int x, y;
            if (IsHolographicMode() && WindowsAPI.TryGetMonitorWorkArea(Vector2Int.zero, out var zeroWa))
            {
                // Sizes use the DPI at the center of the monitor holding (0,0). For example,
                // 860×660 at 1.5 becomes 1290×990.
                var holoScale = WindowsAPI.GetDpiScaleForPoint(new Vector2Int(zeroWa.x + zeroWa.width / 2, zeroWa.y + zeroWa.height / 2));
                w = Mathf.RoundToInt(wLogical * holoScale);
                h = Mathf.RoundToInt(hLogical * holoScale);
                wa = zeroWa;
                x = zeroWa.x + (zeroWa.width - w) / 2;
                y = zeroWa.y + (zeroWa.height - h) / 2;
            }
            else
            {
                w = L2P(wLogical);
                h = L2P(hLogical);
                wa = WorkArea();
                if (TryGetUnityRect(out var ur))
                {
                    x = ur.x + (ur.width - w) / 2;
                    y = ur.y + (ur.height - h) / 2;
                }
                else
                {
                    x = wa.x + (wa.width - w) / 2;
                    y = wa.y + (wa.height - h) / 2;
                }
            }
            // The clamp keeps the window inside the work area chosen above, even when it was
            // centered on a Unity window that sits partly off it.
            var clamped = ClampToRect(wa, x, y, w, h);
            return new RectInt(clamped.x, clamped.y, w, h);
        }

        bool CaptureDiaryForRecycle()
        {
            diaryRecyclePending = DiaryOpen;
            // The rect is only read when the diary is open, so diaryRecycleRect is not used when
            // diaryRecycleHaveRect is false.
            diaryRecycleHaveRect = diaryRecyclePending && WindowsAPI.TryGetWindowRect(diaryWin.Hwnd, out diaryRecycleRect);
            if (diaryRecyclePending) DestroyDiaryWindow();
            return diaryRecyclePending;
        }

        void ReopenDiaryAfterRecycle()
        {
            // The flag is cleared before ShowDiaryWindow runs, so a failed create or a second call
            // never reopens the diary twice.
            if (!diaryRecyclePending) return;
            diaryRecyclePending = false;
            ShowDiaryWindow();
            if (diaryRecycleHaveRect && diaryWin != null && !diaryWin.IsDestroyed)
                diaryWin.SetBounds(diaryRecycleRect.x, diaryRecycleRect.y, diaryRecycleRect.width, diaryRecycleRect.height);
        }

        // ---------- state ----------
        WebUIManager ui;
        WebUIWindow ctxWin, inputWin, settingsWin, subscriptionWin;
        WebUIWindow loginWin;            // onboarding login surface (second process)
        bool loginIgnoreMouse;           // WS_EX_TRANSPARENT applied (native), tracked to avoid re-setting each frame
        WebUIWindow agentBridgeWin;      // invisible renderer host for NativeBridge.Agent
        bool captureInFlight;            // prevents overlapping screenshot flow
        int ctxPopupCount;               // popups owned by the context menu
        readonly List<WebUIWindow> areaOverlays = new List<WebUIWindow>();
        // Snapshot of the overlayed monitors' rects/DPI, captured when the choice was
        // made, so the result is still interpreted against what the overlay covered
        // even if the monitor topology changes while the user is defining a region.
        readonly List<(RectInt rect, float dpi)> overlayMonitors = new List<(RectInt, float)>();
        readonly Dictionary<string, WebUIWindow> popups = new Dictionary<string, WebUIWindow>();
        // Compact + optional flip so short menus keep the Unity-rendered coordinates.
        struct PopupAnchor
        {
            public int Y;                 // preferred: above ? bottom edge : top edge (physical)
            public int? FlipY;            // preferred||flip: above?top edge:bottom edge
            public bool Above;
            public RectInt Area;          // work area the placement was computed against
        }
        readonly Dictionary<string, PopupAnchor> popupAnchors = new Dictionary<string, PopupAnchor>();
        readonly Dictionary<string, string> popupCallbackChannels = new Dictionary<string, string>();
        readonly Dictionary<string, WebUIWindow> popupParents = new Dictionary<string, WebUIWindow>();
        bool viewModePopupKeepCtx;
        string lastInputMode = "text";
        bool inputHasDraft;              // input window has showed recording / transcribing / error
        int inputBlurSuppress;           // >0 while overlay/dropdown owns the input window
        bool inputShown;
        bool inputPendingReveal;         // native WebView hidden until renderer signals ready
        bool inputRecycledForThisOpen;
        float inputBlurDeadline = -1f;   // unscaled time; blur close gets a debounce window
        float inputRevealDeadline = -1f; // fallback if renderer never reports ready
        Vector2Int inputDesiredPos;
        int inputCorrectAtFrame = -1;    // frame at which to verify + correct DPI-first-frame error
        const float InputRevealFallbackSec = 1f;  // outlasts background Close + pillRevealing toggle off

        WebUIWindow hintWin;
        bool hintShown;
        RectInt hintAnchorRect;
        bool hintAnchorPip;
        JObject hintPayload;             // last onboarding-hint, replayed on renderer-ready
        bool hintInteractive;

        WebUIWindow memoryWin;
        bool memoryShown;
        RectInt memoryAnchorRect;
        bool memoryMoved;                // user dragged the window; keep their placement
        JObject memoryPayload;           // last onboarding-memory, replayed on renderer-ready
        int memoryHeightLogical = Mathf.RoundToInt(MemoryMinHeight);

        float inputPillBoxLogical = InputBaseHeight; // elastic height of the pill sub-box
        float inputNudgeHeightLogical;   // extra room the memory-save nudge needs, under the pill
        float inputShownAt = -1f;        // unscaled time the pill was last shown, for the nudge's 5s timer
        bool inputNudgeTail;             // remainder still on screen while the pill is already gone
        float inputNudgeFadeAt = -1f;    // when the tail starts fading
        float inputNudgeGoneAt = -1f;    // when the tail window hides entirely (fade over)
        const float NudgeLifeSec = 5f;   // how long the nudge lives, measured from when it appeared
        const float NudgeMinTailSec = 0.5f;
        const float NudgeFadeSec = 0.5f;

        bool ctxShown;
        bool ctxPendingReveal;
        int ctxCorrectAtFrame = -1;
        bool ctxRecycledForThisOpen;
        float ctxBlurDeadline = -1f;     // unscaled time; see FakePopupMenu.cs scheduleCloseMenu rationale
        float ctxRevealDeadline = -1f;   // fallback if renderer never reports ready-to-show
        Vector2Int ctxDesiredPos;
        int ctxMox, ctxPox;
        const float CtxRevealFallbackSec = 1f;
        float ctxDesignH = 380f; // latest page-reported menu height, for parked off-screen sizing
        float ctxMenuH = 380f;

        // Channels whose most recent broadcast should be replayed to a window that
        // (re)opens later. Unity window popups are independent, so the persistent
        // owners declare which channels a child should be hydrated with.
        readonly Dictionary<string, object[]> sticky = new Dictionary<string, object[]>();
        readonly HashSet<WebUIWindow> webcamSubscribers = new HashSet<WebUIWindow>();
        readonly HashSet<WebUIWindow> displayThumbSubscribers = new HashSet<WebUIWindow>();
        public System.Func<bool> keepCharacterAboveLogin = () => false;
        public System.Func<bool> isSubscriptionsEnabled = () => true;
        // Suspend recycles these surfaces; the accompanying WM_ACTIVATEAPP/deactivation
        // fires a little later, so a time guard stops it tearing down the freshly
        // rebuilt, still-hidden windows.
        const float ResumeRecycleCooldownSec = 2f;
        float lastResumeRecycleAt = -999f;

        // Where the input pill was last left, in logical px. Loaded once at app start
        // and updated whenever the user drags it. Read by ShowInputWindow so the pill
        // appears at the user's chosen position; absent on first run so the centered-
        // over-Unity default applies.
        Vector2? inputUserPosLogical;
        const string KeyInputPosX = "Settings_InputPillPosX";
        const string KeyInputPosY = "Settings_InputPillPosY";
        Vector2Int inputDragStartPos;
        bool inputDragging;

        bool showAreaPending;            // show-area requested before the input renderer was ready
        bool inputRendererReady;

        const int CtxWidth = 410, CtxMinHeight = 380;
        const int InputWidth = 480, InputBaseHeight = 96, InputMaxHeight = 248; // width/height logical; height = pill + nudge room
        const int SettingsWidth = 814, SettingsHeight = 660;
        const int SubscriptionWidth = 720, SubscriptionHeight = 554, SubscriptionShadowPad = 28;
        const int ViewModePopupWidth = 198, ViewModePopupHeight = 231;
        const int DropdownWidth = 220;
        const int AccountPopupWidth = 200;
        const int HintWidth = 320, HintHeight = 40, HintOffsetY = 96;
        const int HintPipGap = 8; // PiP-mode hint sits just above the coordinator
        const int MemoryShadowRoom = 24;
        const int MemoryWidth = 326, MemoryMinHeight = 204, MemoryOffsetX = 124, MemoryOffsetY = 76;

        // Callbacks for state the manager itself can't reach (settings teardown).
        public Action<int, int, int, int> onLoginMovedLogical;   // x,y,w,h in logical (Unity) px
        public Action onContextMenuClosed;                        // destroyed by anyone (Escape, outside click)
        public Action onSettingsClosed;
        public Action onSubscriptionClosed;
        public Action onDeviceListNeeded;   // settings renderer came up; push device list from C#
        public Action onInputClosed;        // destroyed by anyone (X, Escape, outside click)
        public Action onRequestShowArea;    // overlay flow started; page needs startShowAreaSelection
        public Action<string> onOpenInputRequested; // Unity owns CaptureIntent mode choice
        public Action<string, string, string, string> onAppleSession; // token|uid|name|email → second agent login
        public Action<string> onZStateViewMode; // Z_STATE_CHANGED motion current: compact/background/enlarged/pip
        string lastZViewMode;
        bool webcamPreviewActiveSent;
        public Action<bool> onWebcamPreviewActiveChanged;
        bool displayThumbsActiveSent;
        public Action<bool> onDisplayThumbsActiveChanged;
        public Action<string> onScreenCaptureDisplaySelected;
        public Action onQuitRequested;         // onboarding close button
        public Action onFeedbackMailRequested; // subscription page needs C# shell.openExternal
        public Action onCompleteOnboarding;    // destroy login window after script onboarding.completed
        public Action onClearOnboardingState;

        // Overlay shown while a 3D scene swaps in. Created on first use and
        // hidden/shown thereafter so the window stays warm across loads.
        WebUIWindow loadingWin;
        bool loadingShown;
        RectInt loadingAnchorRect;

        /// <summary>
        /// The active flag is only reported on a change, so repeated subscribe calls or closes do
        /// not send duplicate notifications.
        /// </summary>
        void SyncWebcamPreviewActive()
        {
            webcamSubscribers.RemoveWhere(w => w.IsDestroyed);
            var active = webcamSubscribers.Count > 0;
            // A change is only sent on a transition between none and some subscribers.
            if (active == webcamPreviewActiveSent) return;
            webcamPreviewActiveSent = active;
            onWebcamPreviewActiveChanged?.Invoke(active);
        }

        public void PostWebcamFrame(byte[] jpeg, int length)
        {
            // The frame is base64-encoded at most once, and only when there is a live subscriber.
            // All subscribers share the same string.
            if (webcamSubscribers.Count == 0) return;

            var removed = false;
            string dataBase64 = null;
            foreach (var subscriber in webcamSubscribers)
            {
                if (subscriber.IsDestroyed)
                {
                    removed = true;
                    continue;
                }
                dataBase64 ??= Convert.ToBase64String(jpeg, 0, length);
                subscriber.Post("webcam-frame", dataBase64);
            }

            // Destroyed subscribers are skipped during the loop and pruned afterwards, because the
            // set cannot change while it is being iterated.
            if (removed) SyncWebcamPreviewActive();
        }

        void SyncDisplayThumbsActive()
        {
            displayThumbSubscribers.RemoveWhere(w => w.IsDestroyed);
            var active = displayThumbSubscribers.Count > 0;
            if (active == displayThumbsActiveSent) return;
            displayThumbsActiveSent = active;
            onDisplayThumbsActiveChanged?.Invoke(active);
        }

        public void PostDisplayThumbs(JObject payload)
        {
            if (displayThumbSubscribers.Count == 0) return;
            var removed = false;
            foreach (var subscriber in displayThumbSubscribers)
            {
                if (subscriber.IsDestroyed) { removed = true; continue; }
                subscriber.Post("display-thumbs", payload);
            }
            if (removed) SyncDisplayThumbsActive();
        }

        // ---------- public surface API ----------
        public bool ContextMenuOpen => ctxWin != null && !ctxWin.IsDestroyed && ctxShown;
        public bool SettingsOpen => settingsWin != null && !settingsWin.IsDestroyed;
        // InputOpen = renderer-side visibility (showInput/inputHide). Separate from the
        // native inputWin.Visible, because the window stays visible during the pill-out
        // Motion animation after the JS has requested closure.
        public bool InputOpen => inputWin != null && !inputWin.IsDestroyed && inputShown;
        public bool LoginOpen => loginWin != null && !loginWin.IsDestroyed;

        /// <summary>
        /// Called from the Unity onboarding C# host after the page signals 'entered-onboarding-right'.
        /// Reports the login window's bounds and reasserts the character window above it.
        /// </summary>
        public void OnEnteredOnboardingRight()
        {
            NotifyLoginMoved();
            StartCoroutine(ReassertCharacterSoon());
        }

        IEnumerator ReassertCharacterSoon()
        {
            // Wait until window activities (memory dialog contraction, login focus, etc.) have completed
            // to fix the relative Z order of the Unity window and login window.
            yield return null;
            // Two frames pass before the z-order is reasserted, so focus and resize activity
            // started this frame finishes first.
            yield return null;
            if (keepCharacterAboveLogin()) WindowsAPI.ReassertTopmost(WindowsAPI.MainHwnd);
        }

        public static WebUIWindowManager Ensure(GameObject host, WebUIManager manager)
        {
            var mgr = host.GetComponent<WebUIWindowManager>();
            if (mgr == null) mgr = host.AddComponent<WebUIWindowManager>();
            mgr.Bind(manager);
            return mgr;
        }

        void Bind(WebUIManager manager)
        {
            // Binding the same manager again is a no-op, so repeated Ensure calls do not subscribe
            // the system events twice.
            if (ui == manager) return;
            ui = manager;
            // The channel hook is replaced rather than added to, so this component is the only
            // handler for renderer channels of this manager.
            ui.onWindowChannel = HandleChannel;
            WindowsSystemEvents.SessionUnlocked += RecycleWebSurfaces;
            WindowsSystemEvents.DisplayLayoutChanged += RecycleWebSurfaces;
        }

        void Awake()
        {
            inputUserPosLogical = LoadInputPos();
        }

        void OnDestroy()
        {
            WindowsSystemEvents.SessionUnlocked -= RecycleWebSurfaces;
            WindowsSystemEvents.DisplayLayoutChanged -= RecycleWebSurfaces;
        }

        /// <summary>
        /// Recreate renderers that carry only local, replayable UI state. The ambient
        /// character HTML is deliberately left alive.
        /// </summary>
        public void RecycleWebSurfaces()
        {
            if (ui == null || !ui.IsInitialized) return;
            // SessionUnlocked, DisplayLayoutChanged and explicit calls can arrive in a burst.
            // Within 2 s of the last recycle every further request is dropped, so freshly rebuilt
            // hidden windows are not torn down again.
            if (Time.unscaledTime - lastResumeRecycleAt < ResumeRecycleCooldownSec) return;
            lastResumeRecycleAt = Time.unscaledTime;

            var sw = Stopwatch.StartNew();

            DestroyPopup("dropdown");
            DestroyPopup("account-popup");
            DestroyPopup("view-mode-popup");
            DestroyPopup("plus-menu");

            if (ctxWin != null && !ctxWin.IsDestroyed)
            {
                if (ctxShown) DestroyContextMenu();
                RecycleContextMenu();
            }

            if (inputWin != null && !inputWin.IsDestroyed)
            {
                if (inputShown) DestroyInputWindow();
                RecycleInputWindow();
            }

            var hadSettings = SettingsOpen;
            var settingsRect = default(RectInt);
            // The rect has to be read before destruction; ShowSettingsWindow would otherwise place
            // the rebuilt window at its centered default.
            var haveSettingsRect = hadSettings && WindowsAPI.TryGetWindowRect(settingsWin.Hwnd, out settingsRect);
            if (hadSettings) DestroySettingsWindow();

            var hadSubscription = subscriptionWin != null && !subscriptionWin.IsDestroyed;
            var subscriptionRect = default(RectInt);
            var haveSubscriptionRect = hadSubscription && WindowsAPI.TryGetWindowRect(subscriptionWin.Hwnd, out subscriptionRect);
            if (hadSubscription) ui.DestroyWindow(subscriptionWin);

            var hadLogin = LoginOpen;
            if (hadLogin) DestroyLoginWindow();

            // The diary's rect is captured before it is destroyed, and it is reopened later by
            // ReopenSurfacesAfterRecycle.
            var hadDiary = CaptureDiaryForRecycle();

            var hadAgentBridge = agentBridgeWin != null && !agentBridgeWin.IsDestroyed;
            if (hadAgentBridge) DestroyAgentBridgeWindow();

            // The reopen coroutine only starts when at least one of these surfaces existed.
            // Context menu and input are rebuilt inline because they are kept parked rather than
            // reopened.
            if (hadSettings || hadSubscription || hadLogin || hadDiary || hadAgentBridge)
                StartCoroutine(ReopenSurfacesAfterRecycle(hadSettings, haveSettingsRect, settingsRect,
                    hadSubscription, haveSubscriptionRect, subscriptionRect, hadLogin, hadAgentBridge));

            BootTrace.Mark($"recycle-web-surfaces {sw.ElapsedMilliseconds}ms");
        }

        /// <summary>
        /// Only surfaces that were open before the recycle are reopened, and saved bounds are
        /// applied after each Show so a user-moved window returns to its place.
        /// </summary>
        IEnumerator ReopenSurfacesAfterRecycle(bool settings, bool haveSettingsRect, RectInt settingsRect,
            bool subscription, bool haveSubscriptionRect, RectInt subscriptionRect, bool login, bool agentBridge)
        {
            // Give foreground/WebView2 a frame to settle before creating children again.
            yield return null;
            yield return null;

            var sw = Stopwatch.StartNew();
            if (agentBridge) EnsureAgentBridgeWindow();
            if (settings)
            {
                ShowSettingsWindow();
                if (haveSettingsRect && settingsWin != null && !settingsWin.IsDestroyed)
                    settingsWin.SetBounds(settingsRect.x, settingsRect.y, settingsRect.width, settingsRect.height);
            }
            if (subscription)
            {
                ShowSubscriptionWindow();
                if (haveSubscriptionRect && subscriptionWin != null && !subscriptionWin.IsDestroyed)
                    subscriptionWin.SetBounds(subscriptionRect.x, subscriptionRect.y, subscriptionRect.width, subscriptionRect.height);
            }
            if (login) ShowLoginWindow();
            ReopenDiaryAfterRecycle();
            BootTrace.Mark($"recycle-web-surfaces reopen {sw.ElapsedMilliseconds}ms");
        }

        void Update()
        {
            // While the character is kept above the login window, report the login
            // window's bounds every frame.
            if (LoginOpen && keepCharacterAboveLogin()) NotifyLoginMoved();

            // Cursor passthrough for onboarding: the character window underneath login catches the
            // cursor otherwise. Only forward when cursor is actually over login.
            if (LoginOpen && loginIgnoreMouse && WindowsAPI.TryGetCursorScreenPos(out var cur) &&
                WindowsAPI.TryGetWindowRect(loginWin.Hwnd, out var loginRect) && loginRect.Contains(cur))
                loginWin.ForwardMouseMove(cur.x - loginRect.x, cur.y - loginRect.y);

            // Deferred close so the main view's pointerdown can cancel it when the click
            // was a Menu button toggle (= followed immediately by View>Close).
            if (ctxBlurDeadline >= 0f && Time.unscaledTime >= ctxBlurDeadline)
            {
                ctxBlurDeadline = -1f;
                // An open popup of the menu (a dropdown or the view-mode submenu) holds focus on
                // purpose, so an expired blur deadline does not close the menu while one exists.
                if (ctxPopupCount == 0) DestroyContextMenu();
            }

            if (ctxPendingReveal && ctxRevealDeadline >= 0f && Time.unscaledTime >= ctxRevealDeadline)
                Debug.LogWarning("[CtxMenu] reveal fallback fired (no ready-to-show within timeout)");

            // Fallback for the reveal hand-off: if the page's reveal signal was lost
            // between Unity and the renderer, recycle the page once; a later fallback
            // only reveals the already-pending window.
            if (ctxPendingReveal && ctxRevealDeadline >= 0f && Time.unscaledTime >= ctxRevealDeadline)
            {
                ui.NotifyRevealTimeout("context-menu");
                // A reveal timeout gets one recycle per open. If the fresh renderer also misses
                // the deadline, the pending window is revealed as it is, so the menu is never
                // stuck hidden.
                if (!ctxRecycledForThisOpen)
                {
                    ctxRecycledForThisOpen = true;
                    RecycleContextMenu();
                }
                else
                {
                    RevealCtxIfPending();
                }
            }

            if (inputBlurDeadline >= 0f && Time.unscaledTime >= inputBlurDeadline)
            {
                inputBlurDeadline = -1f;
                // An expired blur only closes the pill when nothing suppresses it and it holds no
                // draft. A recording, transcription or error state keeps it open.
                if (inputBlurSuppress == 0 && !inputHasDraft) DestroyInputWindow();
            }

            if (inputPendingReveal && inputRevealDeadline >= 0f && Time.unscaledTime >= inputRevealDeadline)
                Debug.LogWarning("[Input] reveal fallback fired (no ready-to-show within timeout)");

            // Input keeps the same recycle-once semantics.
            if (inputPendingReveal && inputRevealDeadline >= 0f && Time.unscaledTime >= inputRevealDeadline)
            {
                ui.NotifyRevealTimeout("input");
                // ShowInputWindow clears inputRecycledForThisOpen, so each new open allows one
                // recycle again.
                if (!inputRecycledForThisOpen)
                {
                    inputRecycledForThisOpen = true;
                    RecycleInputWindow();
                }
                else
                {
                    RevealInputIfPending();
                }
            }

            if (inputCorrectAtFrame > 0 && Time.frameCount >= inputCorrectAtFrame)
            {
                inputCorrectAtFrame = -1;
                CorrectInputSizeForMonitor();
            }

            TrackInputDrag();
            PositionHint();
            PositionMemory();
            PositionLoading();

            if (inputNudgeTail)
            {
                var now = Time.unscaledTime;
                if (inputNudgeFadeAt >= 0f && now >= inputNudgeFadeAt)
                {
                    inputNudgeFadeAt = -1f;
                    // Fading leads into hiding. After the fade message is posted, the window is
                    // hidden NudgeMinTailSec later by EndNudgeTail(true).
                    inputNudgeGoneAt = now + NudgeMinTailSec;
                    if (inputWin != null && !inputWin.IsDestroyed)
                        inputWin.Post("nudge-fade");
                }
                else if (inputNudgeGoneAt >= 0f && now >= inputNudgeGoneAt)
                {
                    EndNudgeTail(true);
                }
            }

            if (ctxCorrectAtFrame > 0 && Time.frameCount >= ctxCorrectAtFrame)
            {
                ctxCorrectAtFrame = -1;
                if (ctxShown && ctxWin != null && !ctxWin.IsDestroyed)
                {
                    var expected = ComputeCtxBounds();
                    if (WindowsAPI.TryGetWindowRect(ctxWin.Hwnd, out var actual))
                    {
                        if (actual.width != expected.width || actual.height != expected.height ||
                            actual.x != expected.x || actual.y != expected.y)
                        {
                            ctxWin.SetBounds(expected.x, expected.y, expected.width, expected.height);
                        }
                    }
                }
            }
        }

        // Permanent self-check: if the pill window was created before the main window's DPI
        // became known (or DPI changed after creation), its physical bounds are stale.
        // Re-verify and correct a few frames after reveal.
        void CorrectInputSizeForMonitor()
        {
            if (!InputOpen || inputWin == null || inputWin.IsDestroyed) return;
            if (!WindowsAPI.TryGetWindowRect(inputWin.Hwnd, out var cur)) return;

            float dpi = WindowsAPI.GetDpiScale(inputWin.Hwnd);
            var expectedW = Mathf.RoundToInt(InputWidth * dpi);
            // Only the width is checked. A mismatch means the window was sized at a stale DPI, and
            // it is resized to the base pill plus nudge height.
            if (cur.width == expectedW) return;

            inputWin.SetBounds(inputDesiredPos.x, inputDesiredPos.y, expectedW, Mathf.RoundToInt((InputBaseHeight + inputNudgeHeightLogical) * dpi));
        }

        public void PushSticky(string channel, params object[] args)
        {
            // The cache keeps only the latest arguments per channel, and those are what Replay
            // sends to windows opened later.
            sticky[channel] = args;
            ui.Broadcast(channel, args);
        }

        // Convenience for rebroadcasting raw unity→electron payloads (device-picker.*, tray.*).
        public void Push(string channel, params object[] args) => ui.Broadcast(channel, args);

        public bool PostToAgentBridge(string channel, params object[] args)
        {
            // False tells the caller the message was not delivered because the bridge is missing,
            // destroyed or not ready yet.
            if (agentBridgeWin == null || agentBridgeWin.IsDestroyed || !agentBridgeWin.IsReady)
                return false;
            agentBridgeWin.Post(channel, args);
            return true;
        }

        // Update the sticky cache without broadcasting to any window.
        public void SetStickySilently(string channel, params object[] args) => sticky[channel] = args;

        void Replay(WebUIWindow win, params string[] channels)
        {
            foreach (var c in channels)
                if (sticky.TryGetValue(c, out var args)) win.Post(c, args);
        }

        // ---------- sizing / placement helpers ----------
        float Dpi => ui.DpiScale;
        int L2P(float logical) => Mathf.RoundToInt(logical * Dpi);

        // Unity's own physical screen position (virtual-desktop coords). Windows are
        // placed relative to this instead of trusting UnityEngine.Screen, which can be
        // wrong in holographic multi-monitor mode.
        bool TryGetUnityRect(out RectInt rect)
        {
            rect = default;
            var hwnd = WindowsAPI.MainHwnd;
            // A zero main handle means no rect is read, and callers fall back to the work area.
            return hwnd != IntPtr.Zero && WindowsAPI.TryGetWindowRect(hwnd, out rect);
        }
        RectInt WorkArea()
        {
            // The work area of whichever monitor Unity occupies; its transform space is
            // the union of all displays, so "the screen" is ambiguous in multi-monitor.
            if (TryGetUnityRect(out var u) &&
                WindowsAPI.TryGetMonitorWorkArea(new Vector2Int(u.x + u.width / 2, u.y + u.height / 2), out var wa))
                return wa;
            // Without a Unity rect or a monitor match, the fallback is a primary-screen-sized area
            // at the origin.
            return new RectInt(0, 0, Screen.currentResolution.width, Screen.currentResolution.height);
        }
        Vector2Int ClampToWorkArea(int x, int y, int w, int h)
            => ClampToRect(WorkArea(), x, y, w, h);
        static Vector2Int ClampToRect(RectInt wa, int x, int y, int w, int h)
        {
            // The upper bound never drops below the left or top edge, so a window larger than the
            // area is pinned to that edge. For example, a width of 2000 in 1920 px gives x = 0.
            x = Mathf.Clamp(x, wa.x, Mathf.Max(wa.x, wa.xMax - w));
            y = Mathf.Clamp(y, wa.y, Mathf.Max(wa.y, wa.yMax - h));
            return new Vector2Int(x, y);
        }

        /// <summary>Pick the popup's vertical origin. Without FlipY (non-compact) it's the
        /// existing rule (above or below the anchor); with FlipY it stays on the preferred
        /// side unless that side can't fit the menu *and* the other side has more room.
        /// Shrinks the height to the chosen side's space, never reaching past a screen edge.</summary>
        static int PlacePopupVertically(PopupAnchor a, ref int h)
        {
            // Without FlipY the result is just the preferred edge, and h is left untouched. The
            // caller's ClampToRect then keeps the popup inside the work area.
            int y = a.Above ? a.Y - h : a.Y;                       // preferred side first
            if (!a.FlipY.HasValue) return y;                       // non-compact — no flip
            int other = a.Above ? a.FlipY.Value : a.Y;             // anchor's bottom edge
            int prefBottom = a.Above ? a.Y : a.FlipY.Value;        // anchor's top edge
            int curBottom = a.Area.yMax - other;                   // space below the anchor
            int curTop = prefBottom - a.Area.y;                    // space above the anchor
            int curH = a.Above ? curTop : curBottom;               // space on current preferred side
            int curO = a.Above ? curBottom : curTop;               // space on the other side
            // The flip needs both conditions: the preferred side is too short for h, and the other
            // side has strictly more room. For example, with Above false, Area.y 0, Area.yMax
            // 1040, Y 900, FlipY 870 and h 300, there is 140 px below and 870 px above, so the
            // popup flips and is placed at 870 - 300 = 570.
            bool placeAbove = h <= curH || curH >= curO ? a.Above : !a.Above; // flip only when current can't fit AND other has more
            // After the side is chosen, the height is cut to that side's space and never goes
            // below zero. If a non-flipping menu has only 140 px below it, it shrinks to 140 px
            // instead of crossing the work-area edge.
            h = Mathf.Min(h, Mathf.Max(0, placeAbove ? curTop : curBottom));
            return placeAbove ? prefBottom - h : other;
        }

        bool IsHolographicMode()
        {
            // View mode is read from the sticky cache. Until a view-mode payload has been pushed,
            // the mode counts as not holographic.
            if (sticky.TryGetValue("view-mode", out var args) && args.Length > 0 &&
                args[0] is JObject payload && payload["mode"]?.Value<string>() == "holographic")
                return true;
            return false;
        }

        // ---------- Prewarm (createCtxMenuWindowOnNative) ----------
        public void PrewarmContextMenu() => EnsureCtxWindow();

        // Singleton invisible renderer for NativeBridge.Agent work whose code-owner is C#.
        public void EnsureAgentBridgeWindow()
        {
            if (agentBridgeWin != null && !agentBridgeWin.IsDestroyed) return;
            agentBridgeWin = ui.CreateWindow(new WebUIWindowOptions
            {
                page = "agent-bridge",
                x = -32000, y = -32000, width = 1, height = 1,
                showOnReady = false
            });
            if (agentBridgeWin == null) return;
            var win = agentBridgeWin;
            win.Closed += () => { if (agentBridgeWin == win) agentBridgeWin = null; };
        }

        public void DestroyAgentBridgeWindow()
        {
            if (agentBridgeWin == null) return;
            var w = agentBridgeWin;
            agentBridgeWin = null;
            ui.DestroyWindow(w);
        }

        void EnsureCtxWindow()
        {
            if (ctxWin != null && !ctxWin.IsDestroyed) return;
            ctxWin = ui.CreateWindow(new WebUIWindowOptions
            {
                page = "context-menu",
                query = new Dictionary<string, string> { ["mox"] = "0", ["pox"] = "212" },
                x = -32000, y = -32000, width = L2P(CtxWidth), height = L2P(CtxMinHeight),
                showOnReady = false
            });
            if (ctxWin == null) return;

            var win = ctxWin;
            // WM_KILLFOCUS with toWindow == 0 / unmanaged target — separate semantic from real
            // Blur. FakePopupMenu's domBlur handles in-renderer focus loss and closes idempotently;
            // calling DestroyContextMenu here too produces a double-close.
            win.Blur += source => { if (source != "webview" && ctxShown) OnCtxBlur(); };
            // A focus returning within the 0.15 s window cancels the close, which covers a
            // dropdown round-trip.
            win.Focused += () => ctxBlurDeadline = -1f; // dropdown round-trip: cancel pending close
            win.Closed += () =>
            {
                if (ctxWin != win) return;
                ctxWin = null;
                if (ctxShown)
                {
                    ctxShown = false;
                    onContextMenuClosed?.Invoke();
                }
            };
        }

        void RecycleContextMenu()
        {
            var wasShown = ctxShown;
            var wasPendingReveal = ctxPendingReveal;
            var old = ctxWin;
            // ctxWin is cleared before the old window is destroyed. The old window's Closed
            // handler then sees a different ctxWin and returns, so it neither clears the new
            // window nor fires onContextMenuClosed.
            ctxWin = null;
            ctxShown = false;
            DestroyPopup("view-mode-popup");
            // Every popup of the context menu is gone at this point, so the count starts again
            // from zero rather than waiting on Closed events from windows that no longer exist.
            ctxPopupCount = 0;
            if (old != null && !old.IsDestroyed) ui.DestroyWindow(old);
            EnsureCtxWindow();
            // Shown and pending state are put back onto the fresh window. Its renderer-ready
            // handler re-posts context-menu-show, which lets the interrupted open complete.
            ctxShown = wasShown;
            ctxPendingReveal = wasPendingReveal;
            // A recycled renderer gets a 4 s reveal window instead of the 1 s one, because it has
            // to boot from scratch.
            if (wasPendingReveal) ctxRevealDeadline = Time.unscaledTime + 4f;
            Debug.Log($"[CtxMenu] recycled webview (pendingOpen={wasPendingReveal})");
        }

        public void ShowContextMenu(int screenX, int screenY)
        {
            var p = new Vector2Int(screenX, screenY);
            var dpi = WindowsAPI.GetDpiScaleForPoint(p);
            RectInt wa = WindowsAPI.TryGetMonitorWorkArea(p, out var p1) ? p1 : WorkArea(); // the Unity point's monitor

            // Placement is in device-independent (DIP) coordinates — the space the right-click
            // point was recorded in. The context menu page is 410px DIP wide. Work in DIP so the
            // screen-edge flip agrees with where the window lands once per-monitor DPI applies;
            // bounds are handed over in physical px and the renderer lays out at the window's
            // own DPI.
            float cx = screenX / dpi, cy = screenY / dpi;
            float waL = wa.x / dpi, waT = wa.y / dpi, waR = wa.xMax / dpi, waB = wa.yMax / dpi;
            // Placement works in DIP so the right-edge test matches the per-monitor layout. For
            // example, at DPI 1.5 with a 0..2880 px work area (waR 1920), a click at 2700 px gives
            // cx 1800. Since 1800 + 410 > 1920 the menu flips: dipX = min(1800, 1920 - 232) =
            // 1688, dipMenuX = 1510, mox = 178, pox = 0.
            bool flipToLeft = cx + CtxWidth > waR;
            float dipX = Mathf.Min(Mathf.Max(cx, waL), waR - (CtxWidth - 178));
            float dipMenuX;
            int mox, pox;
            if (flipToLeft)
            {
                dipMenuX = Mathf.Max(waL, dipX - 178);
                mox = Mathf.RoundToInt(dipX - dipMenuX);
                pox = mox - 178;
            }
            else
            {
                // The non-flipped values 0 and 212 match the query that EnsureCtxWindow prewarms
                // with, so an unflipped open needs no relayout.
                dipMenuX = dipX; mox = 0; pox = 212;
            }
            // The top is clamped so a menu of CtxMinHeight always fits above the work-area bottom.
            // A later resize only grows or shrinks it from here.
            float dipY = Mathf.Min(Mathf.Max(cy, waT), waB - CtxMinHeight);

            // Profiler 'marked' only once the menu will actually open — before these guards,
            // a right-click with create failure or re-entry left a stray in-flight client.
            WebUIProfiler.Trigger("context-menu");
            EnsureCtxWindow();
            if (ctxWin == null) return;

            ctxShown = true;
            ctxBlurDeadline = -1f;
            // The DIP result goes back to physical px at the click point's DPI. Reveal, correction
            // and ComputeCtxBounds all read this one stored position.
            ctxDesiredPos = new Vector2Int(Mathf.RoundToInt(dipMenuX * dpi), Mathf.RoundToInt(dipY * dpi));
            ctxMox = mox; ctxPox = pox;
            ctxPendingReveal = true;
            ctxRecycledForThisOpen = false;
            ctxRevealDeadline = Time.unscaledTime + CtxRevealFallbackSec;

            // Show without focus while parked so no empty/blank window is ever flashed or caught by a screen cap.
            ctxWin.Show(focus: false);
            PostCtxShow();
        }

        void PostCtxShow()
        {
            if (ctxWin == null || ctxWin.IsDestroyed) return;
            ctxWin.Post("context-menu-show", new JObject
            {
                ["mox"] = ctxMox,
                ["pox"] = ctxPox,
            });
        }

        void OnCtxBlur()
        {
            // A popup owned by the context menu holds focus (dropdown round-trip) — not a close.
            if (ctxPopupCount > 0) return;
            // The close waits 0.15 s so a pointerdown on the main view that toggles the menu can
            // cancel it first.
            ctxBlurDeadline = Time.unscaledTime + 0.15f;
        }

        void ResizeContextMenu(float designH, float menuH)
        {
            if (!WindowsAPI.TryGetWindowRect(ctxWin.Hwnd, out var r)) return;
            var wa = WorkArea();
            int targetH = L2P(designH);
            int menuOnlyH = L2P(menuH);
            int y = r.y;

            // Keep the whole menu on-screen, but distinguish the design-sized window
            // from the screen-fit menu height. If the rect is clipped, shrink toward
            // menuH; expanded panels then fill the clipped window's own height and
            // scroll, instead of falling outside it.
            int h = targetH;
            // This is the same grow and lift rule as ComputeCtxBounds, applied from the window's
            // current top edge.
            if (y + h > wa.yMax)
            {
                h = wa.yMax - y;
                if (h < menuOnlyH)
                {
                    y = Mathf.Max(wa.y, wa.yMax - menuOnlyH);
                    h = Mathf.Min(targetH, wa.yMax - y);
                }
            }

            // Only sub-pixel WebView2 update jitter is filtered; real layout growth/shrink passes.
            if (y == r.y && Mathf.Abs(r.height - h) <= 2) return;
            ctxWin.SetBounds(r.x, y, r.width, h);
        }

        // The context menu window's height at its menu-height floor — where it sits parked
        // off-screen between opens.
        int ParkedCtxHeight() => L2P(Mathf.Max(ctxDesignH, CtxMinHeight));

        RectInt ComputeCtxBounds()
        {
            var expectedPos = ctxDesiredPos;
            float dpi = WindowsAPI.GetDpiScaleForPoint(expectedPos);
            RectInt wa = WindowsAPI.TryGetMonitorWorkArea(expectedPos, out var p1) ? p1 : WorkArea();
            var x = expectedPos.x;
            var y = expectedPos.y;
            // Reveal bounds reuse the same grow rule as correction so showing a context menu pinned to
            // the bottom of the Unity window does not briefly contract.
            int menuW = Mathf.RoundToInt(CtxWidth * dpi);
            int designH = Mathf.RoundToInt(ctxDesignH * dpi);
            int menuOnlyH = Mathf.RoundToInt(ctxMenuH * dpi);
            int h = designH;
            // The window is shrunk to fit above the work-area bottom, but never below the
            // menu-only height. In that case the window is lifted instead. For example, with yMax
            // 1040, y 800, design 475 and menu 300, the 240 px left is too short, so y becomes 740
            // and h becomes 300.
            if (y + h > wa.yMax)
            {
                h = wa.yMax - y;
                if (h < menuOnlyH)
                {
                    y = Mathf.Max(wa.y, wa.yMax - menuOnlyH);
                    h = Mathf.Min(designH, wa.yMax - y);
                }
            }
            return new RectInt(x, y, menuW, h);
        }

        void RevealCtxIfPending()
        {
            if (!ctxPendingReveal || ctxWin == null || ctxWin.IsDestroyed) return;
            ctxPendingReveal = false;
            ctxRevealDeadline = -1f;
            var expected = ComputeCtxBounds();
            if (WindowsAPI.TryGetWindowRect(ctxWin.Hwnd, out var cur))
            {
                if (cur.width != expected.width || cur.height != expected.height)
                    Debug.Log($"[ctx] reveal resizes {cur.width}x{cur.height} → {expected.width}x{expected.height}");
            }
            ctxWin.SetBounds(expected.x, expected.y, expected.width, expected.height);
            ctxWin.Show(focus: false);
            ctxWin.Focus();
            // The size and position are checked again 4 frames later; the Update block corrects
            // any difference left by the first-frame DPI change.
            ctxCorrectAtFrame = Time.frameCount + 4;
            WebUIProfiler.Mark("context-menu", "revealed");
        }

        public void DestroyContextMenu()
        {
            // Only a shown menu is closed. A second close request (blur plus an Escape message)
            // finds ctxShown false and does nothing more, so onContextMenuClosed fires once.
            if (!ctxShown) return;
            ctxShown = false;
            ctxPendingReveal = false;
            ctxRevealDeadline = -1f;
            DestroyPopup("view-mode-popup");
            if (ctxWin != null && !ctxWin.IsDestroyed)
            {
                ctxWin.Hide();
                // The window is parked off-screen instead of destroyed, so the next open reuses
                // the warm renderer. A hidden window here stays in ctxWin.
                ctxWin.SetBounds(-32000, -32000, L2P(CtxWidth), ParkedCtxHeight());
            }
            onContextMenuClosed?.Invoke();
        }

        public void TeardownContextMenu()   // createCtxMenuWindowOnNative reverse — shutdown path
        {
            var w = ctxWin;
            ctxWin = null;
            ctxShown = ctxPendingReveal = false;
            ctxRevealDeadline = -1f;
            DestroyPopup("view-mode-popup");
            ctxPopupCount = 0;
            if (w != null && !w.IsDestroyed) ui.DestroyWindow(w);
        }

        // ---------- Input ----------
        public void PrewarmInput() => EnsureInputWindow();

        void EnsureInputWindow()
        {
            if (inputWin != null && !inputWin.IsDestroyed) return;
            // A newly created window holds no draft, so a draft flag left from a destroyed
            // renderer is dropped.
            inputHasDraft = false;
            inputWin = ui.CreateWindow(new WebUIWindowOptions
            {
                page = "input",
                x = -32000, y = -32000, width = L2P(InputWidth), height = L2P(InputBaseHeight),
                showOnReady = false
            });
            if (inputWin == null) return;

            var win = inputWin;
            win.Ready += () => WebUIProfiler.Mark("input", "controller-ready");
            win.Blur += source =>
            {
                // Hidden Input renderer notices editor blur from DOM state and asks
                // C# to own the close. Native WM_KILLFOCUS with no real target is a
                // separate host convention and must not destroy the hidden pill.
                if (source == "webview") return;
                if (inputShown && inputBlurSuppress == 0 && !inputHasDraft)
                    inputBlurDeadline = Time.unscaledTime + 0.15f;
            };
            win.Focused += () => inputBlurDeadline = -1f;
            win.Closed += () =>
            {
                if (inputWin != win) return;
                inputWin = null;
                // A new input window has to report renderer-ready again before show-area can be
                // posted to it.
                inputRendererReady = false;
                if (inputShown)
                {
                    inputShown = false;
                    onInputClosed?.Invoke();
                }
            };
        }

        void RecycleInputWindow()
        {
            var wasShown = inputShown;
            var wasPendingReveal = inputPendingReveal;
            var old = inputWin;
            inputWin = null;
            inputRendererReady = false;
            inputShown = false;
            DestroyPopup("plus-menu");
            // Popups of the old window are gone, so only the overlay hold is carried over. Any
            // popup-based suppress count is dropped.
            inputBlurSuppress = areaOverlays.Count > 0 ? 1 : 0;
            if (old != null && !old.IsDestroyed) ui.DestroyWindow(old);
            EnsureInputWindow();
            inputShown = wasShown;
            inputPendingReveal = wasPendingReveal;
            if (wasPendingReveal) inputRevealDeadline = Time.unscaledTime + 4f;
            Debug.Log($"[Input] recycled webview (pendingOpen={wasPendingReveal})");
        }

        public void ShowInputWindow(string mode)
        {
            lastInputMode = mode ?? "text";
            var showType = lastInputMode == "text";
            WebUIProfiler.Trigger("input");
            EnsureInputWindow();
            if (inputWin == null) return;

            // A nudge still lingering under a fading pill goes, or it flashes back under the new one.
            EndNudgeTail(false);

            // Already visible (user clicked mic mid-fade, or pressed another hotkey):
            // just update mode. Do NOT re-run SetBounds/Show — that re-triggers the
            // renderer's logical-size compare and fires a spurious WebUINativeResized
            // loop (the flicker + resize storm seen before).
            if (inputShown)
            {
                inputWin.Post("show-input", new JObject { ["mode"] = lastInputMode });
                if (showType)
                {
                    inputWin.Show(focus: true);
                    WindowsAPI.ActivateWindow(inputWin.Hwnd);
                    inputWin.Focus();
                }
                WebUIProfiler.Mark("input", "reused-shown");
                return;
            }

            inputPillBoxLogical = InputBaseHeight;
            int width, baseHWin, boxH, x, y;
            RectInt wa;
            if (IsHolographicMode() && WindowsAPI.TryGetMonitorWorkArea(Vector2Int.zero, out var holoWa))
            {
                // Holographic main window is the whole virtual desktop; UnityEngine.Screen
                // and WorkArea() are meaningless there. Use the primary monitor instead,
                // same DPI the emitter base and camera control surface use.
                var holoScale = WindowsAPI.GetDpiScaleForPoint(new Vector2Int(holoWa.x + holoWa.width / 2, holoWa.y + holoWa.height / 2));
                width = Mathf.RoundToInt(InputWidth * holoScale);
                baseHWin = Mathf.RoundToInt(InputBaseHeight * holoScale);
                boxH = Mathf.RoundToInt((InputBaseHeight + inputNudgeHeightLogical) * holoScale);
                wa = holoWa;
                // Center near the work-area bottom (~80 logical px above it),
                // clamped to the work area so the pill is never off-screen.
                x = holoWa.x + (holoWa.width - width) / 2;
                // In holographic mode the pill is centered 80 logical px above the primary work
                // area's bottom.
                y = holoWa.yMax - baseHWin - Mathf.RoundToInt(80 * holoScale);
            }
            else if (TryGetUnityRect(out var ur))
            {
                width = L2P(InputWidth); baseHWin = L2P(InputBaseHeight);
                boxH = L2P(InputBaseHeight + Mathf.RoundToInt(inputNudgeHeightLogical));
                wa = WorkArea();
                // JS InputWindow placement toCenterBottomOverUnity:
                //   x = unity.x + round((unity.width - 480) / 2)
                //   y = unity.y + unity.height + round(12 * dpi)
                // Top edge of pill window sits 12px below Unity window's bottom.
                x = ur.x + (ur.width - width) / 2;
                // The pill's top sits 12 logical px below the bottom of the Unity window.
                y = ur.y + ur.height + L2P(12);
            }
            else
            {
                width = L2P(InputWidth); baseHWin = L2P(InputBaseHeight);
                boxH = L2P(InputBaseHeight + Mathf.RoundToInt(inputNudgeHeightLogical));
                wa = WorkArea();
                x = wa.x + (wa.width - width) / 2;
                y = wa.yMax - baseHWin - L2P(80);
            }
            // The window already has a user-dragged position. Resolve its DPI first,
            // both to validate the stored logical position and to choose its work area.
            if (inputUserPosLogical.HasValue)
            {
                var logical = inputUserPosLogical.Value;
                // The stored position is logical, but the monitor it lands on is not known yet.
                // First the logical point is treated as physical to guess a monitor and its DPI.
                // Then the DPI is read again at the resulting physical point. For example, logical
                // (1000,500) on a 1.5 monitor gives a probe point of (1500,750), and the DPI found
                // there does the final conversion.
                var hintDpi = WindowsAPI.GetDpiScaleForPoint(new Vector2Int(Mathf.RoundToInt(logical.x), Mathf.RoundToInt(logical.y)));
                var hintPhys = new Vector2Int(Mathf.RoundToInt(logical.x * hintDpi), Mathf.RoundToInt(logical.y * hintDpi));
                var dpi = WindowsAPI.GetDpiScaleForPoint(hintPhys);
                x = Mathf.RoundToInt(logical.x * dpi);
                y = Mathf.RoundToInt(logical.y * dpi);
                // The work area follows the stored position's monitor, so a pill dragged to a
                // second display is clamped there rather than to Unity's monitor.
                if (WindowsAPI.TryGetMonitorWorkArea(hintPhys, out var p7)) wa = p7;
            }
            // The clamp uses boxH, which includes any live nudge height, so a pill carrying a
            // nudge is kept fully on-screen.
            var clamped = ClampToRect(wa, x, y, width, boxH);
            inputDesiredPos = new Vector2Int(clamped.x, clamped.y);

            inputShown = true;
            inputShownAt = Time.unscaledTime;
            inputBlurDeadline = -1f;
            inputHasDraft = false;
            inputPendingReveal = true;
            inputRecycledForThisOpen = false;
            inputRevealDeadline = Time.unscaledTime + InputRevealFallbackSec;

            // The window is shown unfocused at its parked place; RevealInputIfPending moves it to
            // inputDesiredPos once the renderer is ready to show.
            inputWin.Show(focus: false);
            inputWin.Post("show-input", new JObject { ["mode"] = lastInputMode });
        }

        void RevealInputIfPending()
        {
            if (!inputPendingReveal || inputWin == null || inputWin.IsDestroyed) return;
            inputPendingReveal = false;
            inputRevealDeadline = -1f;
            var focus = lastInputMode == "text";
            // Many healthy showInput cycles never reach Revealing. If the 1s fallback
            // recycles during JS slideIn(), this is the first certain desired-rect point.
            var dpi = WindowsAPI.GetDpiScaleForPoint(inputDesiredPos);
            // The size comes from the DPI at the desired point, not the main window's DPI. A pill
            // placed on another monitor opens at that monitor's scale.
            inputWin.SetBounds(inputDesiredPos.x, inputDesiredPos.y, Mathf.RoundToInt(InputWidth * dpi), Mathf.RoundToInt((InputBaseHeight + inputNudgeHeightLogical) * dpi));
            // The reveal is checked again 4 frames later, after the first-frame DPI correction has
            // had time to land.
            inputCorrectAtFrame = Time.frameCount + 4;
            inputWin.Show(focus: focus);
            // Only text mode takes focus, and the window is activated first so keyboard input
            // reaches it.
            if (focus) { WindowsAPI.ActivateWindow(inputWin.Hwnd); inputWin.Focus(); }
            WebUIProfiler.Mark("input", "revealed");
        }

        public void DestroyInputWindow()
        {
            if (!inputShown) return;
            inputShown = false;
            inputPendingReveal = false;
            inputRevealDeadline = -1f;
            inputBlurDeadline = -1f;
            inputHasDraft = false;
            DestroyPopup("plus-menu");
            var hasWin = inputWin != null && !inputWin.IsDestroyed;
            // The renderer is told to hide first, so its pill-out animation can run before the
            // native window is hidden or left to the tail.
            if (hasWin) inputWin.Post("input-hide");
            // Close while the nudge is live leaves it sitting under a fading pill for whatever is left
            // of its lifetime.
            if (hasWin && inputNudgeHeightLogical > 0f && StartNudgeTail())
            {
                onInputClosed?.Invoke();
                return;   // the tail window hides itself once the fade ends
            }
            if (hasWin)
            {
                inputWin.Hide();
                inputWin.SetBounds(-32000, -32000, L2P(InputWidth), L2P(InputBaseHeight + Mathf.RoundToInt(inputNudgeHeightLogical)));
            }
            onInputClosed?.Invoke();
        }

        /// <summary>False when the nudge's lifetime has already run out and there is nothing left to fade out.</summary>
        bool StartNudgeTail()
        {
            // If the pill was never shown, elapsed counts as the full lifetime, so no tail is
            // started. For example, a pill shown at t = 10 and closed at t = 12 has 3 s left, and
            // fading starts at t = 15.
            float elapsed = inputShownAt >= 0f ? Time.unscaledTime - inputShownAt : NudgeLifeSec;
            float remaining = NudgeLifeSec - elapsed;
            if (remaining <= 0f) return false;

            inputNudgeTail = true;
            // The tail always lasts at least NudgeMinTailSec. A close at 4.8 s into the nudge
            // still fades 0.5 s later instead of vanishing at once.
            inputNudgeFadeAt = Time.unscaledTime + Mathf.Max(remaining, NudgeMinTailSec);
            inputNudgeGoneAt = -1f;
            return true;
        }

        void EndNudgeTail(bool hideWindow)
        {
            if (!inputNudgeTail) return;
            inputNudgeTail = false;
            inputNudgeFadeAt = -1f;
            inputNudgeGoneAt = -1f;
            if (!hideWindow || inputWin == null || inputWin.IsDestroyed) return;
            inputWin.Hide();
            inputWin.SetBounds(-32000, -32000, L2P(InputWidth), L2P(InputBaseHeight + Mathf.RoundToInt(inputNudgeHeightLogical)));
        }

        public void TeardownInputWindow()
        {
            var w = inputWin;
            inputNudgeTail = false;
            inputNudgeFadeAt = inputNudgeGoneAt = -1f;
            inputNudgeHeightLogical = 0f;
            inputPillBoxLogical = InputBaseHeight;
            inputWin = null;
            inputShown = false;
            inputPendingReveal = false;
            inputRevealDeadline = inputBlurDeadline = -1f;
            // Teardown also clears the nudge state, so the next window starts from a bare pill
            // with no tail pending.
            DestroyPopup("plus-menu");
            inputBlurSuppress = areaOverlays.Count > 0 ? 1 : 0;
            if (w != null && !w.IsDestroyed) ui.DestroyWindow(w);
        }

        // ---------- Headwear turn hint ----------
        void EnsureHintWindow()
        {
            if (hintWin != null && !hintWin.IsDestroyed) return;
            hintWin = ui.CreateWindow(new WebUIWindowOptions
            {
                page = "onboarding-hint",
                x = -32000, y = -32000,
                width = L2P(HintWidth), height = L2P(HintHeight),
                showOnReady = false, noActivate = true
            });
            if (hintWin == null) return;
            var win = hintWin;
            // Click-through unless the hint was shown as interactive.
            win.Ready += () => win.SetClickThrough(!hintInteractive);
            win.Closed += () => { if (hintWin == win) { hintWin = null; hintShown = false; } };
        }

        /// <summary>Show and anchor the headwear turn hint (hintPayload from TS). It is
        /// child-owned overlay UI, so the caller is never notified when the user dismisses
        /// it on the child's own close X.</summary>
        public void ShowHeadHint(JObject payload, bool interactive = false)
        {
            EnsureHintWindow();
            if (hintWin == null) return;
            hintPayload = payload;
            hintInteractive = interactive;
            hintWin.Post("onboarding-hint", payload);
            hintShown = true;
            hintWin.SetClickThrough(!interactive);
            // The payload is posted and the hint placed before Show, so it never appears with old
            // content or at a stale position.
            PositionHint(force: true);
            hintWin.Show(focus: false);
        }

        public void HideHeadHint()
        {
            if (!hintShown) return;
            hintShown = false;
            hintPayload = null;
            hintInteractive = false;
            if (hintWin == null || hintWin.IsDestroyed) return;
            // Re-enable click-through before hiding so a stale hidden window never traps clicks.
            hintWin.SetClickThrough(true);
            hintWin.Post("onboarding-hint", new JObject { ["kind"] = "none" });
            hintWin.Hide();
        }

        // ---------- Character-loading window (3D scene swap overlay) ----------
        void EnsureLoadingWindow()
        {
            if (loadingWin != null && !loadingWin.IsDestroyed) return;
            loadingWin = ui.CreateWindow(new WebUIWindowOptions
            {
                page = "character-loading",
                x = -32000, y = -32000,
                // Native initial size; the window is re-anchored over Unity before showing.
                width = 400, height = 400,
                showOnReady = false, noActivate = true
            });
            if (loadingWin == null) return;
            var win = loadingWin;
            // Defer click-through until Ready so the layered-style setter is deterministic.
            // Pass clicks through fully so the UI behind stays usable while loading.
            win.Ready += () => { win.SetClickThrough(true); };
            win.Closed += () =>
            {
                if (loadingWin == win) { loadingWin = null; loadingShown = false; }
            };
        }

        public void SetSceneLoadingOverlay(bool active)
        {
            // Visibility only. Progress messages land in the sticky cache and are
            // replayed when the loading renderer reports ready.
            if (active)
            {
                if (loadingShown) return;
                EnsureLoadingWindow();
                if (loadingWin == null) return;
                loadingShown = true;
                PositionLoading(force: true);
                // A renderer that is not ready yet is left hidden. The
                // character-loading-renderer-ready case shows it once the first frame can be
                // drawn.
                if (loadingWin.IsReady)
                {
                    loadingWin.Show(focus: false);
                    PlaceLoadingBelowSettings();
                }
            }
            else
            {
                if (!loadingShown) return;
                loadingShown = false;
                if (loadingWin == null || loadingWin.IsDestroyed) return;
                loadingWin.Hide();
            }
        }

        // Drop the loading window under the settings window so a late-arriving
        // loading surface is not raised above an open settings window.
        void PlaceLoadingBelowSettings()
        {
            if (loadingWin == null || loadingWin.IsDestroyed) return;
            if (!SettingsOpen) return;
            // Loading is placed just under settings in z-order, and only while settings is open.
            WindowsAPI.SetWindowBelow(loadingWin.Hwnd, settingsWin.Hwnd);
        }

        void PositionLoading(bool force = false)
        {
            if (!loadingShown || loadingWin == null || loadingWin.IsDestroyed) return;
            if (!TryGetUnityRect(out var u)) return;
            // This is called every frame from Update, so the bounds are only set when Unity's rect
            // has changed or force is passed.
            if (!force && u.Equals(loadingAnchorRect)) return;
            loadingAnchorRect = u;
            // Match Unity's window exactly.
            loadingWin.SetBounds(u.x, u.y, u.width, u.height);
        }

        // ---------- Onboarding memory card ----------
        void EnsureMemoryWindow()
        {
            if (memoryWin != null && !memoryWin.IsDestroyed) return;
            memoryWin = ui.CreateWindow(new WebUIWindowOptions
            {
                page = "onboarding-memory",
                x = -32000, y = -32000,
                width = L2P(MemoryWidth), height = L2P(MemoryMinHeight),
                showOnReady = false
            });
            if (memoryWin == null) return;
            var win = memoryWin;
            win.Closed += () => { if (memoryWin == win) { memoryWin = null; memoryShown = false; } };
        }

        /// <summary>Resize the anchored window to the page-reported height, never below
        /// the prompt floor.</summary>
        void SetMemoryHeight(float heightLogical)
        {
            // The height never drops below 204 logical px. An unchanged value causes no
            // reposition.
            var h = Mathf.Max(MemoryMinHeight, Mathf.RoundToInt(heightLogical));
            if (h == memoryHeightLogical) return;
            memoryHeightLogical = h;
            PositionMemory(force: true);
        }

        /// <summary>Show the memory card (hint payload {kind:'memory-card',saveState,placeholder}).
        /// It is child-owned overlay UI; the host never starts anything when the user closes it.</summary>
        public void ShowMemoryCard(JObject payload)
        {
            EnsureMemoryWindow();
            if (memoryWin == null) return;
            memoryPayload = payload;
            memoryWin.Post("onboarding-memory", payload);
            memoryShown = true;
            memoryMoved = false; // a fresh appearance may default again (see onboarding-memory-resize)
            // The previous card's taller height could carry over into the next prompt. Reset to
            // the prompt floor before showing so it always opens at the right size; the page grows it once
            // measured. Placement always resolves before Show.
            memoryHeightLogical = MemoryMinHeight;
            PositionMemory(force: true);
            memoryWin.Show();
        }

        public void HideMemoryCard()
        {
            if (!memoryShown) return;
            memoryShown = false;
            memoryPayload = null;
            if (memoryWin == null || memoryWin.IsDestroyed) return;
            memoryWin.Post("onboarding-memory", new JObject { ["kind"] = "none" });
            memoryWin.Hide();
        }

        void PositionMemory(bool force = false)
        {
            if (!memoryShown || memoryWin == null || memoryWin.IsDestroyed) return;
            if (memoryMoved) return; // user placed it themselves
            if (!TryGetUnityRect(out var u)) return;
            // The card follows the character until the user drags it; memoryMoved then stops all
            // automatic placement.
            if (!force && u.Equals(memoryAnchorRect)) return;
            memoryAnchorRect = u;

            // Anchored beside the character, clamped onto the work area so it is never clipped.
            int w = L2P(MemoryWidth), h = L2P(memoryHeightLogical);
            // The card is placed 124 logical px right of the character's center and 76 below its
            // top, then clamped onto the work area.
            var p = ClampToWorkArea(u.x + u.width / 2 + L2P(MemoryOffsetX), u.y + L2P(MemoryOffsetY), w, h);
            memoryWin.SetBounds(p.x, p.y, w, h);
        }

        void PositionHint(bool force = false)
        {
            if (!hintShown || hintWin == null || hintWin.IsDestroyed) return;
            if (!TryGetUnityRect(out var u)) return;
            var pip = IsPipMode();
            // A change of PiP mode moves the hint again even if Unity's rect did not change.
            if (!force && u.Equals(hintAnchorRect) && pip == hintAnchorPip) return;
            hintAnchorRect = u;
            hintAnchorPip = pip;
            int w = L2P(HintWidth);
            int h = L2P(HintHeight);
            int hintX = u.x + (u.width - w) / 2;

            // Normal: below the character's top by HintOffsetY. PiP: just above the PiP window,
            // or just below it when there is no room above on its monitor.
            int hintY = pip ? u.y - h - L2P(HintPipGap) : u.y + L2P(HintOffsetY);
            if (pip && WindowsAPI.TryGetMonitorWorkArea(new Vector2Int(u.x + u.width / 2, u.y + u.height / 2), out var pw) &&
                hintY < pw.y)
                hintY = u.yMax + L2P(HintPipGap);
            hintWin.SetBounds(hintX, hintY, w, h);
        }

        bool IsPipMode()
        {
            if (sticky.TryGetValue("view-mode", out var args) && args.Length > 0 &&
                args[0] is JObject payload && payload["mode"]?.Value<string>() == "pip")
                return true;
            return false;
        }

        void ResizeInput(float pillHeightLogical)
        {
            // The page reports the pill content height, and 48 logical px are added for its frame.
            // For example, 120 gives 168, and the result is always kept within 96..248.
            inputPillBoxLogical = Mathf.Clamp(pillHeightLogical + 48, InputBaseHeight, InputMaxHeight);
            if (!InputOpen) return;
            if (!WindowsAPI.TryGetWindowRect(inputWin.Hwnd, out var r)) return;
            float dpi = WindowsAPI.GetDpiScale(inputWin.Hwnd);
            int h = Mathf.RoundToInt((inputPillBoxLogical + inputNudgeHeightLogical) * dpi);
            int w = Mathf.RoundToInt(InputWidth * dpi);
            // The bottom edge stays fixed and the window grows upward, so the pill's base does not
            // jump while its text wraps.
            inputWin.SetBounds(r.x, r.yMax - h, w, h);
        }

        static Vector2? LoadInputPos()
        {
            if (!PlayerPrefs.HasKey(KeyInputPosX)) return null;
            return new Vector2(PlayerPrefs.GetFloat(KeyInputPosX), PlayerPrefs.GetFloat(KeyInputPosY));
        }

        // Drag separation: the drop is registered once the left button is released
        // after a window-drag started, so we catch the result after the OS drag modal returns.
        void TrackInputDrag()
        {
            if (!inputDragging) return;
            // The drop is only handled after the left button is released, which is once the OS
            // drag loop has returned.
            if (WindowsAPI.IsVkDown(WindowsAPI.VkLButton)) return;
            inputDragging = false;
            if (inputWin == null || inputWin.IsDestroyed || !inputShown) return;
            if (!WindowsAPI.TryGetWindowRect(inputWin.Hwnd, out var r)) return;
            // Moves under 4 px on both axes count as a click, not a drag, so the saved position is
            // left alone.
            if (Mathf.Abs(r.x - inputDragStartPos.x) < 4 && Mathf.Abs(r.y - inputDragStartPos.y) < 4) return;
            // Windows is DPI-aware: window rects are physical px (DPI × logical pts).
            // The stored position is logical, so it is divided by the window's DPI here
            // and multiplied back by the target monitor's DPI on next show.
            float dpi = WindowsAPI.GetDpiScale(inputWin.Hwnd);
            // Physical px are divided by the window's own DPI. For example, 1500 at 1.5 is saved
            // as 1000 logical.
            var pos = new Vector2(r.x / dpi, r.y / dpi);
            inputUserPosLogical = pos;
            inputDesiredPos = new Vector2Int(r.x, r.y);
            PlayerPrefs.SetFloat(KeyInputPosX, pos.x);
            PlayerPrefs.SetFloat(KeyInputPosY, pos.y);
            PlayerPrefs.Save();
            Debug.Log($"[WebUI] input pill placed by user at {pos.x:F0},{pos.y:F0} (logical)");
        }

        // Render the memory-save nudge under the pill by growing the same window downward. Also used
        // to collapse it back to zero so the next open starts from the bare pill. The grow happens
        // before the text is drawn and the shrink after it finishes leaving, so neither is visible.
        void SetNudgeHeight(float heightLogical)
        {
            heightLogical = Mathf.Max(0f, heightLogical);
            if (Mathf.Approximately(heightLogical, inputNudgeHeightLogical)) return;
            inputNudgeHeightLogical = heightLogical;

            // Zero while the nudge tail is fading: the tail is over, so hide the window instead of resizing it.
            if (heightLogical <= 0f && inputNudgeTail) { EndNudgeTail(hideWindow: true); return; }

            if (!InputOpen && !inputNudgeTail) return;
            if (inputWin == null || inputWin.IsDestroyed) return;
            if (!WindowsAPI.TryGetWindowRect(inputWin.Hwnd, out var r)) return;

            // Grow downward from the pill's own top edge.
            float dpi = WindowsAPI.GetDpiScale(inputWin.Hwnd);
            int w = Mathf.RoundToInt(InputWidth * dpi);
            int h = Mathf.RoundToInt((inputPillBoxLogical + inputNudgeHeightLogical) * dpi);
            // A desired position of exactly (0,0) is taken as unset, and the window's current
            // top-left is used instead.
            var pos = inputDesiredPos == Vector2Int.zero ? new Vector2Int(r.x, r.y) : inputDesiredPos;
            if (!WindowsAPI.TryGetMonitorWorkArea(new Vector2Int(pos.x + w / 2, pos.y + h / 2), out var wa))
                wa = WorkArea();
            // The pill's top edge is kept and the window grows downward. It is pushed up only when
            // the grown box would cross the work-area bottom.
            var clamped = ClampToRect(wa, pos.x, pos.y, w, h);
            inputWin.SetBounds(clamped.x, clamped.y, w, h);
        }

        // ---------- Settings ----------
        public void ShowSettingsWindow()
        {
            WebUIProfiler.Trigger("settings");
            if (SettingsOpen)
            {
                settingsWin.Show();
                settingsWin.Focus();
                WebUIProfiler.Mark("settings", "reused-shown");
                return;
            }

            int w, h, x, y;
            RectInt wa;
            if (IsHolographicMode() && WindowsAPI.TryGetMonitorWorkArea(Vector2Int.zero, out var p2))
            {
                var holoScale = WindowsAPI.GetDpiScaleForPoint(new Vector2Int(p2.x + p2.width / 2, p2.y + p2.height / 2));
                w = Mathf.RoundToInt(SettingsWidth * holoScale);
                h = Mathf.RoundToInt(SettingsHeight * holoScale);
                wa = p2;
                x = p2.x + (p2.width - w) / 2;
                y = p2.y + (p2.height - h) / 2;
            }
            else
            {
                if (TryGetUnityRect(out var u))
                {
                    w = L2P(SettingsWidth); h = L2P(SettingsHeight);
                    wa = WorkArea();
                    x = u.x + (u.width - w) / 2;
                    y = u.y + (u.height - h) / 2;
                }
                else
                {
                    w = L2P(SettingsWidth); h = L2P(SettingsHeight);
                    wa = WorkArea();
                    x = wa.x + (wa.width - w) / 2;
                    y = wa.y + (wa.height - h) / 2;
                }
            }
            var clamped = ClampToRect(wa, x, y, w, h);

            settingsWin = ui.CreateWindow(new WebUIWindowOptions
            {
                page = "settings",
                x = clamped.x, y = clamped.y, width = w, height = h,
                showOnReady = true,      // settings page calls settings.ready to reveal
            });
            if (settingsWin == null) return;
            var win = settingsWin;
            win.Ready += () =>
            {
                WebUIProfiler.Mark("settings", "controller-ready");
                win.Focus();
            };
            win.Closed += () =>
            {
                if (settingsWin == win) settingsWin = null;
                onSettingsClosed?.Invoke();
            };
        }

        public void DestroySettingsWindow()
        {
            if (settingsWin == null) return;
            var w = settingsWin;
            settingsWin = null;
            DestroyPopup("dropdown");
            DestroyPopup("account-popup");
            ui.DestroyWindow(w);
        }

        static Dictionary<string, string> SubscriptionQuery(string placement, string feature)
        {
            // The query is null when neither value is set, so the page loads without a query
            // string.
            if (string.IsNullOrEmpty(placement) && string.IsNullOrEmpty(feature)) return null;
            var query = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(placement)) query["placement"] = placement;
            if (!string.IsNullOrEmpty(feature)) query["feature"] = feature;
            return query;
        }

        const int SubscriptionFromSettingsOffset = 100;

        public void ShowSubscriptionWindow(WebUIWindow opener = null, string placement = null, string feature = null)
        {
            // When the subscription feature is turned off, every open is refused, including reuse
            // of an existing window.
            if (!isSubscriptionsEnabled())
            {
                Debug.Log("[WebUI] open-subscription refused (flag off)");
                return;
            }

            if (subscriptionWin != null && !subscriptionWin.IsDestroyed)
            {
                subscriptionWin.Show();
                subscriptionWin.Focus();
                return;
            }

            // The logical bounds are padded by 28px per side so CSS shadows render clear of the
            // window edge; the outer window is padded, with the panel's top-left offset from the source.
            int pad = L2P(SubscriptionShadowPad);
            // Each side is padded by the shadow room. At DPI 1 the window is 776×610 for a 720×554
            // panel.
            int w = L2P(SubscriptionWidth) + 2 * pad;
            int h = L2P(SubscriptionHeight) + 2 * pad;
            int x, y;
            RectInt wa;
            if (opener != null && opener == settingsWin && !opener.IsDestroyed &&
                WindowsAPI.TryGetWindowRect(opener.Hwnd, out var s))
            {
                // The outer window carries the shadow pad, so subtracting it puts the visible
                // panel 100 logical px right of and below the settings window's top-left.
                x = s.x + L2P(SubscriptionFromSettingsOffset) - pad;
                y = s.y + L2P(SubscriptionFromSettingsOffset) - pad;
            }
            else
            {
                // Unity's native position — UnityEngine.Screen is wrong in holographic mode.
                if (TryGetUnityRect(out var u))
                {
                    x = u.x + (u.width - w) / 2;
                    y = u.y + (u.height - h) / 2;
                }
                else
                {
                    wa = WorkArea();
                    x = wa.x + (wa.width - w) / 2;
                    y = wa.y + (wa.height - h) / 2;
                }
            }
            var clamped = ClampToWorkArea(x, y, w, h);

            subscriptionWin = ui.CreateWindow(new WebUIWindowOptions
            {
                page = "subscription",
                query = SubscriptionQuery(placement, feature),
                x = clamped.x, y = clamped.y, width = w, height = h,
                toolWindow = false,      // WS_EX_APPWINDOW so it gets its own taskbar icon
                showOnReady = true,      // subscription page calls windows.ready
            });
            if (subscriptionWin == null) return;
            var win = subscriptionWin;
            win.Ready += () => win.Focus();
            win.Closed += () =>
            {
                if (subscriptionWin == win) subscriptionWin = null;
                onSubscriptionClosed?.Invoke();
            };
        }

        // ---------- Onboarding login window (second process) ----------
        // Click-through, topmost surface with a fixed logical size, centered on the work area.
        public void ShowLoginWindow()
        {
            if (LoginOpen) return;
            // Login has a fixed size of 1200×860 logical px, scaled by the main DPI and clamped
            // onto the main window's work area.
            int w = L2P(1200), h = L2P(860);
            var wa = WorkArea();
            var pos = ClampToWorkArea(wa.x + (wa.width - w) / 2, wa.y + (wa.height - h) / 2, w, h);
            loginWin = ui.CreateWindow(new WebUIWindowOptions
            {
                page = "onboarding-login",
                x = pos.x, y = pos.y, width = w, height = h,
                // Owned by nothing, but elevated: an owned window can't itself
                // outrank its owner.
                owner = IntPtr.Zero,
                topmost = true,
                showOnReady = true,     // renderer awaits onboarding.entered-onboarding-right to reveal
            });
            if (loginWin == null) return;
            var win = loginWin;
            loginIgnoreMouse = true;
            // Login starts click-through. The page turns it off through
            // set-onboarding-ignore-mouse-events when the pointer is over interactive content.
            win.SetClickThrough(true);
            win.Ready += () => win.Focus();
            win.NavigationCompleted += ok =>
            {
                if (!ok) return;
                NotifyLoginMoved();
            };
            // Focusing the login window can push the character window below it;
            // reassert the character window's z-order shortly after.
            win.Focused += () => StartCoroutine(ReassertCharacterSoon());
            win.Closed += () =>
            {
                if (loginWin == win) loginWin = null;
            };
        }

        public void DestroyLoginWindow()
        {
            if (loginWin == null) return;
            var w = loginWin;
            loginWin = null;
            // With the window gone, the flag is cleared so Update stops forwarding the mouse.
            loginIgnoreMouse = false;
            ui.DestroyWindow(w);
        }

        /// <summary>Tear down the surfaces the next mode must not inherit: context menu,
        /// settings, diary, input, area overlays, popups, subscription and the agent bridge.</summary>
        public void CloseCompactFamily()
        {
            TeardownContextMenu();
            DestroySettingsWindow();
            DestroyDiaryWindow();
            TeardownInputWindow();
            DestroyAreaOverlays();
            DestroyPopup("dropdown");
            DestroyPopup("account-popup");
            DestroyPopup("view-mode-popup");
            DestroyPopup("plus-menu");
            // The subscription field is not cleared here; its Closed handler clears it and invokes
            // onSubscriptionClosed.
            if (subscriptionWin != null && !subscriptionWin.IsDestroyed)
                ui.DestroyWindow(subscriptionWin);
            DestroyAgentBridgeWindow();
        }

        // ---------- internals ----------
        void NotifyLoginMoved()
        {
            if (!LoginOpen || (onLoginMovedLogical == null)) return;
            if (!WindowsAPI.TryGetWindowRect(loginWin.Hwnd, out var r)) return;
            float dpi = Dpi;
            // The JS renderer lays content out in logical px; send rect in logical too.
            onLoginMovedLogical(Mathf.RoundToInt(r.x / dpi), Mathf.RoundToInt(r.y / dpi),
                Mathf.RoundToInt(r.width / dpi), Mathf.RoundToInt(r.height / dpi));
        }

        // ---------- Area selection overlay ----------
        // Start the area-selection flow: make sure the input pill is open, then ask its
        // renderer to show the area selection (deferred until that renderer is ready).
        public void ShowAreaOverlayFlow()
        {
            DestroyContextMenu();
            if (!InputOpen) ShowInputWindow("text");
            if (inputWin == null || inputWin.IsDestroyed) return;
            if (inputRendererReady)
                inputWin.Post("show-area");
            else
                showAreaPending = true;
        }

        // One topmost overlay per monitor, created when the renderer asks to start.
        void ShowAreaOverlays()
        {
            // A start message that arrives while overlays already exist, or while a capture is
            // still running, is ignored, so no second set of overlays is created.
            if (areaOverlays.Count > 0 || captureInFlight) return; // double spawn on duplicate start
            overlayMonitors.Clear();
            foreach (var (monitor, dpi) in EnumerateMonitors())
            {
                var rect = monitor;
                var scale = dpi;
                var idx = overlayMonitors.Count;
                // The monitor is recorded before the window is created. displayId is the index
                // here, so it stays valid even when a create fails and no overlay exists for that
                // index.
                overlayMonitors.Add((rect, scale));
                var overlay = ui.CreateWindow(new WebUIWindowOptions
                {
                    page = "area-overlay",
                    x = rect.x, y = rect.y, width = rect.width, height = rect.height,
                    topmost = true,
                    showOnReady = true,
                });
                if (overlay == null) continue;
                areaOverlays.Add(overlay);
                var captured = (overlay, rect, scale, idx);
                captured.overlay.NavigationCompleted += ok =>
                {
                    if (!ok) return;
                    var on = GetCursorPos(out var s) && captured.rect.Contains(new Vector2Int(s.x, s.y));
                    captured.overlay.Post("area-overlay-init", new JObject
                    {
                        ["displayId"] = captured.idx,
                        ["cursorX"] = on ? Mathf.RoundToInt((s.x - captured.rect.x) / captured.scale) : (int?)null,
                        ["cursorY"] = on ? Mathf.RoundToInt((s.y - captured.rect.y) / captured.scale) : (int?)null,
                        ["cursorOnThisDisplay"] = on,
                    });
                    // Focus the overlay under the cursor.
                    if (on) captured.overlay.Focus();
                };
            }
            // Overlay focus churn (one window blurring as another focuses) must not close the parent.
            if (areaOverlays.Count > 0) inputBlurSuppress++;
        }

        void DestroyAreaOverlays()
        {
            if (areaOverlays.Count == 0) return;
            foreach (var o in new List<WebUIWindow>(areaOverlays))
                if (!o.IsDestroyed) ui.DestroyWindow(o);
            areaOverlays.Clear();
            // The count is floored at zero, so an extra destroy cannot push the suppress count
            // negative.
            inputBlurSuppress = Mathf.Max(0, inputBlurSuppress - 1);
        }

        void HandleAreaRectSelected(JObject req)
        {
            var rect = req?["rect"] as JObject;
            int displayId = req?["displayId"]?.Value<int>() ?? 0;
            // A missing rect or a displayId outside the snapshot tears the overlays down and sends
            // no area result.
            if (rect == null || displayId < 0 || displayId >= overlayMonitors.Count)
            {
                DestroyAreaOverlays();
                return;
            }
            var (mon, dpi) = overlayMonitors[displayId];
            // The rect arrives in the chosen monitor's logical px and is converted with the DPI
            // from the snapshot. For example, x 100 at DPI 1.25 on a monitor at 1920 gives 2045.
            var phys = new RectInt(
                mon.x + Mathf.RoundToInt((rect["x"]?.Value<float>() ?? 0) * dpi),
                mon.y + Mathf.RoundToInt((rect["y"]?.Value<float>() ?? 0) * dpi),
                Mathf.RoundToInt((rect["w"]?.Value<float>() ?? 0) * dpi),
                Mathf.RoundToInt((rect["h"]?.Value<float>() ?? 0) * dpi));
            DestroyAreaOverlays();
            // Any selection under 2 physical px in either dimension counts as a cancel rather than
            // a capture.
            if (phys.width < 2 || phys.height < 2)
            {
                Push("area-cancelled");
                if (InputOpen) { inputWin.Show(); inputWin.Focus(); }
                return;
            }
            // The flag blocks a new overlay set until the coroutine has finished the capture and
            // cleared it.
            captureInFlight = true;
            StartCoroutine(CaptureAreaAndBroadcast(phys, rect));
        }

        // Deferred capture: wait two frames so the destroyed overlays are off the screen
        // before the area is captured.
        IEnumerator CaptureAreaAndBroadcast(RectInt physRect, JObject logicalRect)
        {
            yield return null;
            yield return null;
            // The capture uses physical px at quality 80, while the broadcast reports the logical
            // rect together with the physical width and height.
            var jpeg = WebUIScreenshot.CaptureJpeg(physRect, 80);
            captureInFlight = false;
            if (jpeg == null)
            {
                Debug.LogError("[WebUI] area screenshot capture failed");
                Push("area-cancelled");
            }
            else
            {
                Push("area-result", new JObject
                {
                    ["kind"] = "screenshot",
                    ["rect"] = logicalRect,
                    ["dataBase64"] = Convert.ToBase64String(jpeg),
                    ["mimeType"] = "image/jpeg",
                    ["width"] = physRect.width,
                    ["height"] = physRect.height,
                });
            }
            if (InputOpen) { inputWin.Show(); inputWin.Focus(); } // areaCaptured → showInputWindow
        }

        // Physical rects (DPI-aware process).
        // dpi = physical px per logical point for that monitor (its effective scaleFactor).
        IEnumerable<(RectInt rect, float dpi)> EnumerateMonitors()
        {
            var list = new List<(RectInt, float)>();
            EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr hMonitor, IntPtr hdc, ref RECT lprc, IntPtr data) =>
            {
                // MONITORINFO needs cbSize set before the call, or GetMonitorInfoW fails.
                var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
                if (GetMonitorInfoW(hMonitor, ref mi))
                {
                    float dpi = 1f;
                    // GetDpiForMonitor returns an HRESULT, and 0 means success. The effective DPI
                    // divided by 96 gives the scale, so 144 DPI gives 1.5. On failure the scale
                    // stays 1.
                    if (GetDpiForMonitor(hMonitor, 0 /* MDT_EFFECTIVE_DPI */, out var dx, out _) == 0)
                        dpi = dx / 96f;
                    list.Add((new RectInt(mi.rcMonitor.left, mi.rcMonitor.top,
                        mi.rcMonitor.right - mi.rcMonitor.left, mi.rcMonitor.bottom - mi.rcMonitor.top), dpi));
                }
                return true;
            }, IntPtr.Zero);
            // When no monitor is enumerated, a single virtual monitor of the current resolution at
            // the main DPI keeps the overlay flow working.
            if (list.Count == 0)
                list.Add((new RectInt(0, 0, Screen.currentResolution.width, Screen.currentResolution.height), Dpi));
            return list;
        }

        // ---------- Popup windows (Electron attachDropdownToWindow equivalent) ----------
        /// <summary>Show a popup window over parent at logical (x,y). alignRight=true shifts left
        /// by the popup width (used by rightmost-row account-popup). winScreenX/Y = parent window's
        /// top-left captured at the same call (lets us compute Y correctly when the parent window
        /// also moves). flipYLogical enables the vertical flip in PlacePopupVertically.</summary>
        WebUIWindow ShowPopup(string id, float xLogical, float yLogical, int widthLogical, int heightLogical,
            bool alignRight, WebUIWindow parent, object initData, string callbackChannel,
            float? winScreenX = null, float? winScreenY = null, bool above = false, float? flipYLogical = null)
        {
            // Any popup already open under this id is closed first, so one id never has two
            // windows.
            DestroyPopup(id);
            bool parentValid = parent != null && !parent.IsDestroyed;
            float parentScale = parentValid ? WindowsAPI.GetDpiScale(parent.Hwnd) : Dpi;
            int w = Mathf.RoundToInt(widthLogical * parentScale);
            int h = Mathf.RoundToInt(heightLogical * parentScale);

            // Compute the popup's physical position. If window-relative coords + parent's
            // window rect are available, anchor relative to the parent's CURRENT rect (so
            // a moved window's popup still appears at the right button position).
            int x, y;
            int? flipY = null;
            RectInt itemWA;
            if (parentValid && winScreenX.HasValue && winScreenY.HasValue &&
                WindowsAPI.TryGetWindowRect(parent.Hwnd, out var pr))
            {
                // Window-relative coordinates are rebuilt from the parent's current rect. A parent
                // that moved since the click still gets its popup under the right button.
                float dxLog = xLogical - winScreenX.Value;
                float dyLog = yLogical - winScreenY.Value;
                x = pr.x + Mathf.RoundToInt(dxLog * parentScale);
                y = pr.y + Mathf.RoundToInt(dyLog * parentScale);
                if (flipYLogical.HasValue) flipY = pr.y + Mathf.RoundToInt((flipYLogical.Value - winScreenY.Value) * parentScale);
                // The work area belongs to the parent's center monitor and is stored in the
                // anchor, so later resizes reuse the same edges.
                itemWA = WindowsAPI.TryGetMonitorWorkArea(new Vector2Int(pr.x + pr.width / 2, pr.y + pr.height / 2), out var wa1) ? wa1 : WorkArea();
            }
            else
            {
                x = Mathf.RoundToInt(xLogical * parentScale);
                y = Mathf.RoundToInt(yLogical * parentScale);
                if (flipYLogical.HasValue) flipY = Mathf.RoundToInt(flipYLogical.Value * parentScale);
                itemWA = WindowsAPI.TryGetMonitorWorkArea(new Vector2Int(x, y), out var wa2) ? wa2 : WorkArea();
            }
            {
                // A right-aligned popup ends at the anchor x, so its left edge is the anchor minus
                // the popup width.
                int popX = alignRight ? (x - w) : x;
                var anchor = new PopupAnchor { Y = y, FlipY = flipY, Above = above, Area = itemWA };
                popupAnchors[id] = anchor;
                int popH = h;
                int popY = PlacePopupVertically(anchor, ref popH);
                h = popH;
                var c = ClampToRect(itemWA, popX, popY, w, h);
                x = c.x; y = c.y;
            }

            var win = ui.CreateWindow(new WebUIWindowOptions
            {
                page = id,
                x = x, y = y, width = w, height = h,
                showOnReady = true,     // popup page calls popup.ready to reveal
            });
            if (win == null) return null;
            popups[id] = win;
            if (callbackChannel != null) popupCallbackChannels[id] = callbackChannel;
            if (parent != null)
            {
                popupParents[id] = parent;
                // These counts are taken back in OnPopupClosed. They stop the parent's blur from
                // closing it while its own popup holds focus.
                if (parent == ctxWin) ctxPopupCount++;
                if (parent == inputWin) inputBlurSuppress++;
            }

            win.NavigationCompleted += ok =>
            {
                if (!ok) return;
                // The init payload is posted only after a successful navigation, under the channel
                // "<id>-init".
                if (initData != null) win.Post(id + "-init", initData);
                win.Focus();
            };
            // A native focus loss closes the popup. Blur messages sourced from the webview are
            // handled by the page itself.
            win.Blur += source => { if (source != "webview") DestroyPopup(id); };
            win.Closed += () => OnPopupClosed(id, win);
            return win;
        }

        void OnPopupClosed(string id, WebUIWindow win)
        {
            // This is a Closed event from a window that has already been replaced under the same
            // id. Ignoring it keeps the new entry, its parent link and its callback channel
            // intact.
            if (!popups.TryGetValue(id, out var cur) || cur != win) return; // already recreated under the same id
            popups.Remove(id);
            if (popupParents.TryGetValue(id, out var parentWin))
            {
                popupParents.Remove(id);
                // The context-menu window stays alive between opens, so the view-mode popup's
                // close must be reported back to it; otherwise it keeps stale open state.
                if (parentWin == ctxWin && ctxWin != null)
                {
                    ctxPopupCount = Mathf.Max(0, ctxPopupCount - 1);
                    if (id == "view-mode-popup")
                    {
                        ctxWin.Post("view-mode-popup-state", new JObject { ["open"] = false });
                        // Closing the submenu without keepContextMenu also schedules closing
                        // the context menu itself, unless another popup of it is still open.
                        if (!viewModePopupKeepCtx && ctxPopupCount == 0) ctxBlurDeadline = Time.unscaledTime + 0.15f;
                    }
                }
                if (parentWin == inputWin)
                {
                    inputBlurSuppress = Mathf.Max(0, inputBlurSuppress - 1);
                }
            }
            // user dismissed (outside click / Escape) → resolve the waiter with null
            ResolvePopupCallback(id, null);
        }

        void DestroyPopup(string id)
        {
            if (popups.TryGetValue(id, out var w) && !w.IsDestroyed) ui.DestroyWindow(w);
        }

        /// <summary>Sends back the popup's callback channel with a result value (string key or null on dismiss).
        /// Broadcast so the awaiting waiter receives the result whichever window it lives in.</summary>
        void ResolvePopupCallback(string id, object result)
        {
            if (!popupCallbackChannels.TryGetValue(id, out var channel)) return;
            popupCallbackChannels.Remove(id);
            ui.Broadcast(channel, result);
        }

        // ---------- renderer-originated channels ----------
        void HandleChannel(WebUIWindow win, string channel, JArray args)
        {
            // Only the first argument is read here; missing arguments become null, and each case
            // falls back to its own default.
            var a = args.Count > 0 ? args[0] : null;

            switch (channel)
            {
                case "context-menu-resize":
                    var logicalH = a?.Value<float>() ?? CtxMinHeight;
                    float actualH = (args.Count > 1 ? args[1] : null)?.Value<float>() ?? logicalH;
                    ctxDesignH = logicalH;
                    ctxMenuH = actualH;
                    // Before Revealing the stored menu-only target is the authoritative resize
                    // method; its grow guard prevents the DPI-first-frame arithmetic misread.
                    if (ContextMenuOpen && !ctxPendingReveal) ResizeContextMenu(logicalH, actualH);
                    else if (ctxPendingReveal && ctxWin != null && !ctxWin.IsDestroyed &&
                        WindowsAPI.TryGetWindowRect(ctxWin.Hwnd, out var pr) && pr.x <= -30000)
                    {
                        // While parked off-screen, keep the window at its parked height so the
                        // renderer's layout and the outer bounds stay congruent.
                        int parkH = ParkedCtxHeight();
                        if (pr.height != parkH)
                            ctxWin.SetBounds(pr.x, pr.y, pr.width, parkH);
                    }
                    break;
                case "context-menu-ready-to-show":
                    RevealCtxIfPending();
                    break;
                case "context-menu-close":
                    DestroyContextMenu();
                    break;
                case "context-menu-renderer-ready":
                    Replay(win, "settings", "account", "mute-state", "camera-state", "character-id", "characters", "view-mode", "telegram-connected");
                    // Open raced a recycle/reload: this renderer is fresh and idle but
                    // the manager never re-posted. Re-post so the reveal handshake can complete.
                    if (win == ctxWin && ctxShown && ctxPendingReveal) PostCtxShow();
                    break;

                case "request-open-input": {
                    var mode = a?.Value<string>() ?? "text";
                    ShowInputWindow(mode);
                    // The input is shown before the menu is destroyed; the callback then reports
                    // the requested mode to Unity.
                    DestroyContextMenu();   // Electron destroyMenu() after inputWindow.show()
                    // Notify the C# shell of the requested input mode.
                    onOpenInputRequested?.Invoke(mode);
                    break;
                }

                case "input-resize":
                    // Only input pill auto-resizes — overlay relies on Win32 full-screen bounds.
                    ResizeInput(a?.Value<float>() ?? InputBaseHeight);
                    break;
                case "input-nudge-height":
                    SetNudgeHeight(a?.Value<float>() ?? 0f);
                    break;
                case "input-close":
                    DestroyInputWindow();
                    break;
                case "input-has-draft":
                    inputHasDraft = a?.Value<bool>() ?? false;
                    break;
                case "input-renderer-ready":
                    WebUIProfiler.Mark("input", "renderer-ready");
                    if (win == inputWin) inputRendererReady = true;
                    Replay(win, "character-id", "characters", "settings");
                    // A show-area requested before the input renderer was ready is
                    // delivered now.
                    if (win == inputWin && showAreaPending) { showAreaPending = false; win.Post("show-area"); }
                    // A pill that was opened while its renderer was still booting is asked again
                    // to show, so the reveal handshake can complete.
                    if (win == inputWin && inputShown && inputPendingReveal) win.Post("show-input", new JObject { ["mode"] = lastInputMode });
                    break;
                case "input-ready-to-show":
                    RevealInputIfPending();
                    break;

                case "settings-close":
                    DestroySettingsWindow();
                    break;
                case "settings-renderer-ready":
                    WebUIProfiler.Mark("settings", "renderer-ready");
                    onDeviceListNeeded?.Invoke();
                    Replay(win, "settings", "devices", "account", "auth-token", "telegram-connected", "character-id", "characters", "audio-device-status", "character-switching");
                    break;

                case "diary-close":
                    DestroyDiaryWindow();
                    break;
                case "diary-renderer-ready":
                    WebUIProfiler.Mark("diary", "renderer-ready");
                    Replay(win, "auth-token", "character-id", "characters", "character-switching");
                    break;

                case "open-subscription":
                    ShowSubscriptionWindow(win,
                        a?.Type == JTokenType.String ? a.Value<string>() : null,
                        (args.Count > 1 ? args[1] : null)?.Type == JTokenType.String
                            ? args[1].Value<string>() : null);
                    break;
                case "subscription-close":
                    // Controller-controlled close: the page asks us to close it.
                    if (subscriptionWin == null) break;
                    ui.DestroyWindow(subscriptionWin);
                    break;
                case "subscription-minimize":
                    // Native chrome is gone: the page animates out, then minimizes here.
                    if (subscriptionWin == null || subscriptionWin.IsDestroyed) break;
                    // SW_MINIMIZE (6) minimizes the window after the page's own exit animation.
                    ShowWindowNative(subscriptionWin.Hwnd, SW_MINIMIZE);
                    break;
                case "open-feedback-mail":
                    onFeedbackMailRequested?.Invoke();
                    break;
                case "open-mic-privacy-settings":
                    // The Settings-page diagnostic can repair its microphone privacy grant.
                    AudioDeviceHealth.OpenMicrophonePrivacySettings();
                    break;
                // Hosted pages may only open the app's own billing surfaces and their
                // renewal-management endpoints (billing, app stores).
                case "open-external-url":
                    string ext = a?.Value<string>();
                    // Only absolute https URLs whose host is in this list, or is a subdomain of
                    // the last listed domain, are opened. Anything else, including null, is logged
                    // and dropped.
                    if (ext != null && Uri.TryCreate(ext, UriKind.Absolute, out var extUri) &&
                        extUri.Scheme == "https" && (extUri.Host == "pay.rev.cat" ||
                        extUri.Host == "api.revenuecat.com" || extUri.Host == "apps.apple.com" ||
                        extUri.Host == "play.google.com" || extUri.Host == "app.example" ||
                        extUri.Host.EndsWith(".app.example")))
                        Application.OpenURL(ext);
                    else Debug.LogWarning($"[WebUI] blocked external url: {ext}");
                    break;

                case "open-dropdown":
                {
                    var p = a as JObject;
                    if (p == null) break;
                    ShowPopup("dropdown",
                        p["screenX"]?.Value<float>() ?? 0, p["screenY"]?.Value<float>() ?? 0,
                        DropdownWidth, 140, alignRight: true, parent: (win == settingsWin || win == ctxWin) ? win : null,
                        initData: new JObject
                        {
                            ["options"] = p["options"],
                            ["selectedIdx"] = p["selectedIdx"],
                        },
                        callbackChannel: p["callbackChannel"]?.Value<string>(),
                        winScreenX: p["winScreenX"]?.Value<float>(), winScreenY: p["winScreenY"]?.Value<float>(),
                        above: p["above"]?.Value<bool>() ?? false,
                        flipYLogical: p["flipScreenY"]?.Value<float?>());
                    break;
                }
                case "dropdown-resize":
                case "plus-menu-resize":
                case "popup-resize":
                {
                    // The dropdown and plus-menu channels carry the height as their first
                    // argument. popup-resize carries the popup id first and the height second.
                    var id = channel == "dropdown-resize" ? "dropdown" :
                             channel == "plus-menu-resize" ? "plus-menu" :
                             a?.Value<string>();
                    float? heightDip = (channel == "popup-resize" && args.Count > 1) ? args[1]?.Value<float>() : a?.Value<float>();
                    if (id == null || !popups.TryGetValue(id, out var w) || w.IsDestroyed) break;
                    if (!WindowsAPI.TryGetWindowRect(w.Hwnd, out var r)) break;
                    float popScale = WindowsAPI.GetDpiScale(w.Hwnd);
                    // A missing height falls back to 100 DIP, scaled at the popup's own DPI.
                    int h2 = Mathf.RoundToInt((heightDip ?? 100) * popScale);
                    // Re-run placement now that height changed. Without this, popups like
                    // account-popup spawn at design height 116, then grow when more content
                    // renders — and their anchored positions stay where the design height
                    // said, pushing content off the work area.
                    int newY = r.y;
                    if (popupAnchors.TryGetValue(id, out var anchor))
                    {
                        // The stored anchor is placed again, so a grown popup can flip or shrink
                        // instead of spilling past the work area. Popups without an anchor keep
                        // their current top.
                        newY = PlacePopupVertically(anchor, ref h2);
                        var fixedPos = ClampToRect(anchor.Area, r.x, newY, r.width, h2);
                        newY = fixedPos.y;
                    }
                    w.SetBounds(r.x, newY, r.width, h2);
                    break;
                }
                case "dropdown-select":
                {
                    // Waiter (openSelectDropdown) listens on the popup's callback channel.
                    var result = (a != null && a.Type != JTokenType.Null) ? a.Value<int?>() : (int?)null;
                    // The result is resolved before the popup is destroyed. Otherwise
                    // OnPopupClosed would run first and send null to the waiter instead of the
                    // chosen index.
                    ResolvePopupCallback("dropdown", result);
                    DestroyPopup("dropdown");
                    break;
                }

                case "open-account-popup":
                {
                    // Right-aligned popup opened by the account button. Click off dismisses.
                    var p = a as JObject;
                    if (p == null) break;
                    ShowPopup("account-popup",
                        p["screenX"]?.Value<float>() ?? 0, p["screenY"]?.Value<float>() ?? 0,
                        AccountPopupWidth, 116, alignRight: true,
                        parent: (win == settingsWin || win == ctxWin) ? win : null,
                        initData: null, callbackChannel: null,
                        winScreenX: p["winScreenX"]?.Value<float>(), winScreenY: p["winScreenY"]?.Value<float>());
                    break;
                }

                case "open-view-mode-popup":
                {
                    var p = a as JObject;
                    if (p == null) break;
                    // viewModePopupKeepCtx resets on every open and is set again by the
                    // popup's close or keep-ctx messages.
                    viewModePopupKeepCtx = false;
                    var win0 = ShowPopup("view-mode-popup",
                        p["screenX"]?.Value<float>() ?? 0, p["screenY"]?.Value<float>() ?? 0,
                        ViewModePopupWidth, ViewModePopupHeight, alignRight: false,
                        parent: ctxWin,
                        initData: new JObject { ["current"] = p["current"] },
                        callbackChannel: null,
                        winScreenX: p["winScreenX"]?.Value<float>(), winScreenY: p["winScreenY"]?.Value<float>());
                    if (win0 != null && ContextMenuOpen) ctxWin.Post("view-mode-popup-state", new JObject { ["open"] = true });
                    break;
                }
                case "close-view-mode-popup":
                {
                    // Per-close keepContextMenu value wins over the open-time flag; the parent
                    // context menu is closed only when the page asks for it explicitly.
                    var cm = a as JObject;
                    viewModePopupKeepCtx = cm?["keepContextMenu"]?.Value<bool>() ?? false;
                    DestroyPopup("view-mode-popup");
                    if (cm?["closeContextMenu"]?.Value<bool>() == true) DestroyContextMenu();
                    break;
                }

                case "view-mode-popup-hover":
                    // popup renderer edge-crossings → forward to ctxWin
                    if (ContextMenuOpen) ctxWin.Post("view-mode-popup-hover", a);
                    break;
                case "mark-view-mode-popup-keep-ctx":
                    // Set on keepContextMenu change regardless of popup open/closed.
                    viewModePopupKeepCtx = a?.Value<bool>() ?? false;
                    break;

                case "open-plus-menu":
                {
                    var p = a as JObject;
                    if (p == null) break;
                    ShowPopup("plus-menu",
                        p["screenX"]?.Value<float>() ?? 0, p["screenY"]?.Value<float>() ?? 0,
                        DropdownWidth, 140, alignRight: true, parent: inputWin,
                        initData: new JObject { ["items"] = p["items"] },
                        callbackChannel: p["callbackChannel"]?.Value<string>(),
                        winScreenX: p["winScreenX"]?.Value<float>(), winScreenY: p["winScreenY"]?.Value<float>());
                    break;
                }
                case "plus-menu-select":
                    // The same order as dropdown-select applies here: the real selection has to
                    // reach the callback channel before the close handler sends null.
                    ResolvePopupCallback("plus-menu", a?.Type == JTokenType.Null ? null : a?.Value<string>());
                    DestroyPopup("plus-menu");
                    break;

                case "window-drag":
                    if (win == memoryWin) memoryMoved = true; // user placed it — keep that spot
                    if (win == inputWin)
                    {
                        inputDragging = true;
                        if (WindowsAPI.TryGetWindowRect(inputWin.Hwnd, out var dragRect))
                            inputDragStartPos = new Vector2Int(dragRect.x, dragRect.y);
                    }
                    win.BeginDrag();
                    break;

                case "onboarding-memory-resize":
                    SetMemoryHeight(a?.Value<float>() ?? MemoryMinHeight);
                    break;

                // ---- Character-loading overlay (3D scene swap progress) ----
                case "character-loading-renderer-ready":
                    // Replay any progress messages that arrived before the renderer came up.
                    Replay(win, "scene-load-progress", "scene-load-preview");
                    if (win == loadingWin && loadingShown)
                    {
                        // Re-anchor to Unity's current position before exposing any frame,
                        // then place it where a late settings surface cannot cover it.
                        PositionLoading(force: true);
                        loadingWin.Show(focus: false);
                        PlaceLoadingBelowSettings();
                    }
                    break;

                // ---- Onboarding headwear turn hint ----
                case "onboarding-hint-renderer-ready":
                    // A renderer-ready message only re-shows a hint that is still wanted and has a
                    // retained payload. A stale or hidden hint stays hidden.
                    if (win != hintWin || !hintShown || hintPayload == null) break;
                    hintWin.Post("onboarding-hint", hintPayload);
                    PositionHint(force: true);
                    hintWin.Show(focus: false);
                    break;

                // ---- Onboarding memory card ----
                case "onboarding-memory-renderer-ready":
                    Replay(win, "character-id", "characters");
                    // The replay runs for any memory renderer, but the card is only re-shown when
                    // it is still requested and has a retained payload.
                    if (win != memoryWin || !memoryShown || memoryPayload == null) break;
                    // Renderer readiness only delivers retained content.
                    memoryWin.Post("onboarding-memory", memoryPayload);
                    PositionMemory(force: true);
                    memoryWin.Show();
                    break;

                case "webcam-frame-subscribe":
                    if (a?.Value<bool>() == true)
                    {
                        // HashSet.Add returns false for a window that is already subscribed, so
                        // the Closed handler is attached only once per window.
                        if (webcamSubscribers.Add(win))
                            win.Closed += SyncWebcamPreviewActive;
                    }
                    else webcamSubscribers.Remove(win);
                    SyncWebcamPreviewActive();
                    break;

                case "display-thumbs-subscribe":
                    if (a?.Value<bool>() == true)
                    {
                        if (displayThumbSubscribers.Add(win))
                            win.Closed += SyncDisplayThumbsActive;
                    }
                    else displayThumbSubscribers.Remove(win);
                    SyncDisplayThumbsActive();
                    break;

                case "screen-capture-display":
                    onScreenCaptureDisplaySelected?.Invoke(a?.Value<string>() ?? "");
                    break;

                // ---- Area selection overlay (rectSelectionWindows) ----
                case "request-show-area":   // invoke skipInput — react/src/main.tsx showArea path
                    ShowAreaOverlayFlow();
                    onRequestShowArea?.Invoke();
                    break;
                case "start-show-area":     // overlay: react/src/modes/overlay/index.ts
                    ShowAreaOverlays();
                    break;
                case "area-overlay-drag-start":
                    // Pill is hidden during the drag so it doesn't sit over the selection.
                    if (!InputOpen) break;
                    inputWin.Hide();
                    break;
                case "area-overlay-rect-selected":
                    HandleAreaRectSelected(a as JObject);
                    break;
                case "area-overlay-cancel":
                    Push("area-cancelled");
                    DestroyAreaOverlays();
                    if (!InputOpen) break;
                    inputWin.Show();
                    inputWin.Focus();
                    break;

                // ---------- Native onboarding (login second-process surface) ----------
                case "onboarding-close":       // quit pill tapped during onboarding
                    onQuitRequested?.Invoke();
                    break;
                case "complete-onboarding":
                    onCompleteOnboarding?.Invoke();
                    break;
                case "clear-onboarding-state":
                    onClearOnboardingState?.Invoke();
                    break;

                case "start-apple-signin":
                    // Second agent auth + session handoff via the shared workflow.
                    StartCoroutine(WebUIAppleSignIn.Run(ui, this,
                        (token, userId, name, email) => onAppleSession?.Invoke(token, userId, name, email)));
                    break;
                case "cancel-apple-signin":
                    WebUIAppleSignIn.Cancel(ui);
                    break;

                case "onboarding-move":
                {
                    if (!LoginOpen) break;
                    // The page sends its position in logical px, which is converted with the main
                    // window's DPI. The login window's current physical size is kept.
                    int x = L2P(a?.Value<float>() ?? 0), y = L2P((args.Count > 1 ? args[1] : null)?.Value<float>() ?? 0);
                    if (!WindowsAPI.TryGetWindowRect(loginWin.Hwnd, out var r)) break;
                    loginWin.SetBounds(x, y, r.width, r.height);
                    NotifyLoginMoved();
                    break;
                }

                case "onboarding-renderer-ready":
                    // Onboarding renderer right after mount: push the device list and replay its state.
                    onDeviceListNeeded?.Invoke();
                    Replay(win, "settings", "devices", "account");
                    break;

                case "set-onboarding-ignore-mouse-events":
                    // Native transparency routing: React reports whether the pointer is over
                    // interactive content and we toggle WS_EX_TRANSPARENT to pass the cursor through.
                    if (win != loginWin) break;
                    loginIgnoreMouse = a?.Value<bool>() ?? false;
                    win.SetClickThrough(loginIgnoreMouse);
                    break;

                case "set-z-state":
                {
                    // JS setZState(params): kind maps to the view mode reported to Unity.
                    var kind = (a as JObject)?["kind"]?.Value<string>();

                    if (kind != null)
                    {
                        // Unknown kinds map to null. They leave the reported view mode alone but
                        // still update the login topmost state below.
                        string mode = kind switch
                        {
                            "login" => "hidden", //(when Z_STATE_CHANGED)
                            "loginBrowserPending" => "hidden",
                            "hotkey" => "onboarding-right",
                            "compact" => "transparent",
                            "compactWithBackground" => "background",
                            "fullScreen" => "enlarged",
                            "pip" => "pip",
                            _ => null
                        };
                        // The same mode is not sent twice in a row.
                        if (mode != null && mode != lastZViewMode)
                        {
                            lastZViewMode = mode;
                            onZStateViewMode?.Invoke(mode);
                        }
                        // Login drops out of topmost only for kinds containing "BrowserPending",
                        // so a browser opened for sign-in can appear above it.
                        SetLoginTopmost(!kind.Contains("BrowserPending"));
                    }
                    break;
                }
                case "mark-browser-pending":
                    SetLoginTopmost(false);
                    break;
                case "clear-browser-pending":
                    SetLoginTopmost(true);
                    break;

                default:
                    // Channels with no case are logged with the sending page's name and otherwise
                    // ignored.
                    Debug.LogWarning($"[WebUI] unhandled channel from {win.Page}: {channel}");
                    break;
            }
        }

        void SetLoginTopmost(bool topmost)
        {
            if (!LoginOpen) return;
            WindowsAPI.SetAlwaysOnTop(loginWin.Hwnd, topmost);
        }

        // ---------- Win32 interop / structs ----------
        const int SW_MINIMIZE = 6;
        [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT pt);
        [DllImport("user32.dll")] static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumProc proc, IntPtr data);
        [DllImport("user32.dll")] static extern bool GetMonitorInfoW(IntPtr hMonitor, ref MONITORINFO info);
        [DllImport("user32.dll", EntryPoint = "ShowWindow")] static extern bool ShowWindowNative(IntPtr hWnd, int nCmdShow);
        [DllImport("shcore.dll")] static extern int GetDpiForMonitor(IntPtr hMonitor, int dpiType, out uint dpiX, out uint dpiY);
        delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdc, ref RECT lprcMonitor, IntPtr dwData);
        [StructLayout(LayoutKind.Sequential)] struct POINT { public int x, y; }
        [StructLayout(LayoutKind.Sequential)] struct RECT { public int left, top, right, bottom; }
        [StructLayout(LayoutKind.Sequential)] struct MONITORINFO { public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags; }
    }
}
