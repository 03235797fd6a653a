using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace UI.WebUI
{
    /// <summary>
    /// Manages the renderer webviews (WebViewHost plugin, WebView2).
    ///   - One shared WebView2 environment per process.
    ///   - Pages are served from the virtual host https://animate.ui/, mapped
    ///     to the WebUI folder beside the exe.
    ///   - JSON messages in both directions; window.__WVH_INIT__ carries the
    ///     initial window data ahead of the bridge script.
    /// </summary>
    public class WebUIManager : MonoBehaviour
    {
        /// <summary>Hostname that the WebView2 DOM maps to <see cref="DistRoot"/>.</summary>
        public const string VirtualHost = "animate.ui";

        // ===== Callbacks =====
        /// <summary>Fired on PTT key press (voice handler starts mic). Web PTT button uses this.</summary>
        public Action onPTTStart;
        /// <summary>Fired on PTT key release (voice handler stops mic).</summary>
        public Action onPTTStop;
        /// <summary>Text submitted from the web UI input box: (text, attachments-array-or-null).</summary>
        public Action<string, JArray> onSubmitText;
        /// <summary>Push-to-talk attachments sent from the web UI.</summary>
        public Action<JArray> onPttAttachments;
        /// <summary>Count of the web UI's input attachments.</summary>
        public Action<int> onInputAttachmentsState;
        /// <summary>PostHog session id mirrored from the Web UI via `postHogSessionId`.</summary>
        public Action<string> onPostHogSessionId;
        /// <summary>App language selected in onboarding/settings, mirrored from the Web UI via `appLanguage`.</summary>
        public Action<string> onAppLanguage;
        /// <summary>Usage-limit state: (exceeded, resetsAt or null).</summary>
        public Action<bool, long?> onUsageLimit;
        /// <summary>Context menu action: toggle mic mute.</summary>
        public Action onToggleMute;
        /// <summary>Context menu action: toggle mini mode.</summary>
        public Action onEnterPiP;
        /// <summary>Context menu action: open the settings window.</summary>
        public Action onOpenSettings;
        /// <summary>Context menu action: open the diary.</summary>
        public Action onOpenDiary;
        /// <summary>Context menu action: quit the app.</summary>
        public Action onQuit;
        /// <summary>PTT key changed via web UI. (key, modifier)</summary>
        public Action<int, int> onPTTKeyChanged;
        /// <summary>Show-area key changed via web UI. (key, modifier)</summary>
        public Action<int, int> onShowAreaKeyChanged;
        /// <summary>Selected mic (deviceId, empty = default) changed via web UI.</summary>
        public Action<string> onMicChanged;
        /// <summary>Audio output device (deviceId, empty = system default) changed via web UI.</summary>
        public Action<string> onSpeakerChanged;
        /// <summary>Output volume changed via the settings screen.</summary>
        public Action<float> onOutputVolumeChanged;
        /// <summary>Network error box: retry the WebSocket now.</summary>
        public Action onReconnectNow;
        /// <summary>Settings screen: play the test sound on the selected speaker.</summary>
        public Action onTestSpeaker;
        /// <summary>Settings screen: sign out and return to the login window.</summary>
        public Action onLogout;
        /// <summary>Menu: open the recharge/subscription flow.</summary>
        public Action onRecharge;
        /// <summary>Login window: start Google login.</summary>
        public Action onLoginGoogle;
        /// <summary>Login window: proceed as guest (no sign-in).</summary>
        public Action onLoginGuest;
        /// <summary>Login window: cancel Google login.</summary>
        public Action onCancelGoogleLogin;
        /// <summary>Text input window: focus changed. true = typing, false = blurred.</summary>
        public Action<bool> onTextInputFocused;
        /// <summary>Text window: keystrokes started/stopped.</summary>
        public Action<bool> onUserTyping;
        /// <summary>Context menu window: user closed (Escape or backdrop click).</summary>
        public Action onContextMenuClosed;
        /// <summary>Settings window: user closed (Escape or backdrop click).</summary>
        public Action onSettingsClosed;
        /// <summary>Text input window: user closed (Escape or backdrop click).</summary>
        public Action onInputClosed;
        /// <summary>Settings screen: permanently delete the signed-in account.</summary>
        public Action onDeleteAccount;
        /// <summary>Settings screen: erase memories and clear conversation history for this character.</summary>
        public Action onResetMemory;
        /// <summary>Settings screen: request updated memory item count.</summary>
        public Action onMemoryCountRequest;
        /// <summary>Dock camera button pressed: toggle camera manual state.</summary>
        public Action onToggleCamera;
        /// <summary>Dock view mode changed: voice/screen/detailed.</summary>
        public Action<string> onSetViewMode;
        /// <summary>Dock input button pressed: open standalone text input window or clear existing text.</summary>
        public Action<string> onOpenInputRequest;
        /// <summary>Session token reported by the page: (token, userId, name, email).</summary>
        public Action<string, string, string, string> onSessionToken;
        /// <summary>Ask Unity to wipe persisted onboarding-complete state.</summary>
        public Action onClearOnboardingState;
        /// <summary>Final onboarding screen: mark onboarding complete.</summary>
        public Action onMarkOnboardingComplete;
        /// <summary>Final onboarding screen: open the Telegram chat.</summary>
        public Action onOpenTelegramChat;
        /// <summary>
        /// Raised for send-to-unity type 0xa2, which carries no payload.
        /// </summary>
        public Action onPlayOnboardingNiceToHear;
        /// <summary>Colourful Background toggle changed via the settings window.</summary>
        public Action<bool> onColourfulBackgroundChanged;
        /// <summary>Screen Capture toggle changed via the settings window.</summary>
        public Action<bool> onScreenCaptureChanged;
        /// <summary>Streaming Mode toggle changed via the settings window.</summary>
        public Action<bool> onStreamingModeChanged;
        /// <summary>Character Theme Music toggle changed via the settings window.</summary>
        public Action<bool> onCharacterMusicChanged;
        /// <summary>Character theme music changed for a specific character via the settings window.</summary>
        public Action<string, bool> onCharacterThemeChanged;
        /// <summary>Continuous Voice Detection toggle changed via the settings window.</summary>
        public Action<bool> onContinuousVoiceChanged;
        /// <summary>Start on Login toggle changed via the settings window.</summary>
        public Action<bool> onStartOnLoginChanged;
        /// <summary>Camera selector changed via the settings window.</summary>
        public Action<string> onCameraChanged;
        /// <summary>Camera Access toggle changed via the settings window.</summary>
        public Action<bool> onCameraEnabledChanged;
        /// <summary>Character picker changed via the settings window.</summary>
        public Action<string> onCharacterChanged;
        /// <summary>Character outbound effect reported by the page.</summary>
        public Action<string> onCharacterOutboundEffect;
        /// <summary>Guided onboarding: one highlighted control was dismissed.</summary>
        public Action<string> onOnboardingHighlightDismissed;
        /// <summary>Onboarding memory step result: (stepId, saved, edited, text).</summary>
        public Action<string, bool, bool, string> onOnboardingMemoryResult;
        /// <summary>Status bar: manual update check requested via the settings window.</summary>
        public Action onCheckForUpdates;
        /// <summary>Install the downloaded update and relaunch this process.</summary>
        public Action onInstallUpdateAndRestart;
        /// <summary>Fallback for page-specific messages without a dedicated C# callback yet.</summary>
        public Action<WebUIWindow, string, JArray> onWindowChannel;

        // ===== Cached state pushed to windows on ready =====
        private JObject cachedAuthToken;
        private string cachedCharacterId;
        /// <summary>
        /// Subscriptions stay enabled until the server flag says otherwise.
        /// </summary>
        private bool cachedSubscriptionsEnabled = true;
        /// <summary>
        /// Null means the threshold field is left out of the feature-flags payload.
        /// </summary>
        private int? cachedApproachingThresholdPercent;
        private bool appOpenedClaimed;

        // ===== Shared native callbacks (must be static so the delegate pointer is stable) =====
        private static WebViewHostPlugin.WebMessageCallback s_onWebMessage;
        private static WebViewHostPlugin.EventCallback s_onEvent;

        private readonly Dictionary<int, WebUIWindow> windows = new Dictionary<int, WebUIWindow>();
        private readonly Queue<Action> mainThreadQueue = new Queue<Action>();
        private readonly object queueLock = new object();

        private string distRoot;
        private string bridgeScript;
        private bool initialized;
        private bool devToolsEnabled;

        /// <summary>
        /// Passed once to WVH_Initialize and shared by every webview in the process.
        /// </summary>
        private const string BrowserArguments = "--disable-gpu-process-crash-limit";

        private int revealTimeoutStrikes;
        /// <summary>
        /// Starting far in the past keeps the first timeout from ever counting as adjacent.
        /// </summary>
        private float lastRevealTimeoutAt = -999f;

        public static WebUIManager Instance { get; private set; }
        public bool IsInitialized => initialized;

        /// <summary>Folder the virtual host maps to.</summary>
        public string DistRoot => distRoot;

        public static WebUIManager Ensure(GameObject host)
        {
            // An existing Instance is returned even if it lives on another GameObject.
            if (Instance != null) return Instance;
            var mgr = host.GetComponent<WebUIManager>();
            if (mgr == null) mgr = host.AddComponent<WebUIManager>();
            return mgr;
        }

        void Awake()
        {
            // The most recent Awake wins when more than one manager exists.
            Instance = this;
        }

        /// <summary>
        /// Initialize the shared WebView2 environment. Must be called from the Unity main thread.
        /// </summary>
        public bool Initialize(bool enableDevTools = false)
        {
            // Safe to call again. A failed attempt leaves initialized false, so a later call
            // retries, but the dialog is not shown again.
            if (initialized) return true;

            distRoot = ResolveDistRoot();
            if (distRoot == null)
            {
                string dataDir = Path.GetDirectoryName(Application.dataPath);
                FailInit("renderer dist not found",
                    "build it with `npm run build:webview` (electron-ui-react/dist-web) or ship a WebUI folder beside the exe",
                    "the WebUI folder is missing from " + dataDir);
                return false;
            }
            string bridgePath = Path.Combine(distRoot, "webview-bridge.js");
            if (!File.Exists(bridgePath))
            {
                FailInit("bridge script missing", bridgePath,
                    "a file is missing from the app's WebUI folder (" + bridgePath + ")");
                return false;
            }
            // The bridge script is read once. Later edits to the file take effect only after a
            // restart.
            bridgeScript = File.ReadAllText(bridgePath);
            devToolsEnabled = enableDevTools;

            var rtBuf = new StringBuilder(64);
            int rt;
            try
            {
                // The buffer capacity is passed alongside it. Load failures surface here because
                // this is the first call into the plugin.
                rt = WebViewHostPlugin.WVH_GetRuntimeVersion(rtBuf, 64);
            }
            catch (Exception e) when (e is DllNotFoundException
                                      || e is EntryPointNotFoundException
                                      || e is BadImageFormatException)
            {
                FailInit("WebViewHost plugin failed to load", e.GetType().Name + ": " + e.Message
                        + " | plugins: " + DescribePluginDir(),
                         "the app's WebViewHost.dll could not be loaded");
                return false;
            }
            // A result of zero means no WebView2 runtime was found.
            if (rt == 0)
            {
                FailInit("WebView2 runtime not installed",
                    "UI cannot start (Evergreen runtime ships with Win11/Edge)",
                    "the Microsoft Edge WebView2 Runtime is not installed — install it from https://developer.microsoft.com/microsoft-edge/webview2/ and restart");
                return false;
            }
            string userData = Path.Combine(Application.persistentDataPath, "WebView2");

            // These static fields keep both delegates alive for as long as the process runs. If
            // only a local delegate were passed to the plugin, it could be garbage-collected while
            // native code still calls it.
            s_onWebMessage = OnWebMessageNative;
            s_onEvent = OnEventNative;

            int hr = WebViewHostPlugin.WVH_Initialize(userData, BrowserArguments, s_onWebMessage, s_onEvent);
            int apartment = WebViewHostPlugin.WVH_GetApartmentInfo();

            Debug.Log($"[WebUI] initialize rc={hr} apartment={apartment} "
                      + $"runtime={rtBuf} dist={distRoot}");
            // An MTA main thread is only logged here. The failure itself comes from the status
            // poll or the returned hr.
            if (apartment == -1)
                Debug.LogError("[WebUI] main thread is MTA (RPC_E_CHANGED_MODE) — WebView2 environment creation will fail");

            // Follows the HRESULT convention: zero and positive values are success.
            initialized = hr >= 0;
            if (!initialized)
            {
                FailInit("WebView2 environment creation failed",
                    $"hr=0x{hr:X8} userData={userData}",
                    $"the WebView2 environment could not be created (0x{hr:X8})");
            }

            if (initialized)
            {
                // Environment creation completes asynchronously; poll the plugin
                // so a failed browser process shows up instead of silence.
                StartCoroutine(WatchEnvironmentStatus(userData));
                // System events are hooked only after a successful start. OnDestroy unhooks them
                // either way, which is harmless when they were never added.
                WindowsSystemEvents.DisplayLayoutChanged += HandleDisplayLayoutChanged;
                WindowsSystemEvents.SessionUnlocked      += HandleSessionUnlocked;
            }
            return initialized;
        }

        private IEnumerator WatchEnvironmentStatus(string userDataFolder)
        {
            float start = Time.realtimeSinceStartup;
            // The wait object is reused. Polling every 0.25s for up to 60s is about 240 checks.
            var wait = new WaitForSecondsRealtime(0.25f);
            while (true)
            {
                int status = WebViewHostPlugin.WVH_GetEnvironmentStatus();
                if (status == 1)
                {
                    Debug.Log($"[WebUI] environment ready after "
                              + $"{Time.realtimeSinceStartup - start:F1}s");
                    yield break;
                }
                // Negative statuses are HRESULT failures, 1 is ready, and any other value means
                // still creating.
                if (status < 0)
                {
                    FailInit("WebView2 environment failed",
                        $"hr=0x{status:X8} userData={userDataFolder}",
                        $"the WebView2 browser process could not start (0x{status:X8})");
                    yield break;
                }
                if (Time.realtimeSinceStartup - start > 60.0f)
                {
                    FailInit("WebView2 environment never became ready",
                        $"still creating after {60.0f:F0}s userData={userDataFolder}",
                        $"the WebView2 browser process (msedgewebview2.exe) did not start "
                        + $"within {60.0f:F0}s");
                    yield break;
                }
                yield return wait;
            }
        }

        // ===== Init-failure surfacing ====================================
        // Renderer init failures are logged and also shown once in a dialog,
        // so the user is not left with a dead app and no explanation.
        private const uint MB_OK = 0x00000000u;
        private const uint MB_ICONERROR = 0x00000010u;
        private const uint MB_SETFOREGROUND = 0x00010000u;
        private const uint MB_TOPMOST = 0x00040000u;
        private static bool s_failureShown;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

        // The dialog points at antivirus quarantine and names the log file to attach.
        private static void FailInit(string reason, string detail, string userFacing)
        {
            Debug.LogError($"[WebUI] init failed: {reason}");
            Debug.Log($"[WebUI] init failure detail: {detail}");
            // The dialog appears at most once per process, but every failure is still logged.
            if (s_failureShown) return;
            s_failureShown = true;
            // Two levels up from dataPath, i.e. the parent of the exe folder. For example,
            // C:\Apps\X\X_Data gives C:\Apps. Null results at a drive root fall back to empty.
            string installDir = Path.GetDirectoryName(
                Path.GetDirectoryName(Application.dataPath) ?? "") ?? "";
            string playerLog = Path.Combine(Application.persistentDataPath, "Player.log");
            string text =
                "Animates couldn't start its interface because " + userFacing + ".\n\n" +
                "If you use antivirus software (for example ESET), it may have blocked or " +
                "quarantined part of the app. Please restore anything it quarantined, add " +
                "an exclusion for\n" + installDir + "\nand reinstall Animates.\n\n" +
                "Still stuck? Email help@vendor.example and attach\n" + playerLog;
            try
            {
                // MessageBoxW blocks the calling thread until the user dismisses it. Failures to
                // show it are logged only.
                MessageBoxW(WindowsAPI.MainHwnd, text, "Animates", MB_OK | MB_ICONERROR | MB_SETFOREGROUND | MB_TOPMOST);
            }
            catch (Exception e) { Debug.LogWarning($"[WebUI] failure dialog could not be shown: {e.Message}"); }
        }

        // ===== Composition recovery =======================================
        // A display topology change forces a rebuild of the composition visuals.
        private void HandleDisplayLayoutChanged() => RecoverComposition(force: true);

        // After a session unlock the plugin decides whether a rebuild is needed.
        private void HandleSessionUnlocked() => RecoverComposition(force: false);

        private void RecoverComposition(bool force)
        {
            if (!initialized) return;
            LogCompositionDiagnostics(force ? "display-change" : "unlock");
            // rc above zero is the number of rebuilt webviews, zero means nothing was done, and
            // below zero means failure.
            int rc = WebViewHostPlugin.WVH_RecoverComposition(force ? 1 : 0);
            if (rc > 0)
                Debug.Log($"[WebUI] rebuilt composition visuals for {rc} webview(s).");
            else if (rc < 0)
                Debug.LogWarning($"[WebUI] composition recovery failed (rc={rc}).");
        }

        private void LogCompositionDiagnostics(string reason)
        {
            const int capacity = 4096;
            var buf = new StringBuilder(capacity);
            int rc = WebViewHostPlugin.WVH_GetCompositionDiagnostics(buf, capacity);
            // Diagnostics are logged only when the plugin reports content.
            if (rc > 0)
                Debug.Log($"[WebUI] composition state ({reason}): {buf}");
        }

        // Two reveal timeouts within 30s kill Chromium's GPU process, which
        // Chromium relaunches; the visuals are reattached shortly after.
        public void NotifyRevealTimeout(string surface)
        {
            if (!initialized) return;
            float now = Time.unscaledTime;
            // Adjacency is measured from the previous timeout, not the first. For example,
            // timeouts at 10s and 35s give a 25s gap, so strike 2 kills the GPU process. Timeouts
            // at 10s and 45s give a 35s gap, so the count resets to 1.
            bool adjacent = now - lastRevealTimeoutAt < 30.0f;
            lastRevealTimeoutAt = now;
            revealTimeoutStrikes = adjacent ? revealTimeoutStrikes + 1 : 1;
            LogCompositionDiagnostics($"reveal-timeout {surface} strike={revealTimeoutStrikes}");
            if (revealTimeoutStrikes >= 2)
            {
                int rc = WebViewHostPlugin.WVH_KillGpuProcess();
                Debug.Log("[WebUI] repeated reveal timeouts — killed GPU process "
                          + $"(result={rc}); Chromium relaunches it and rebuilds all surfaces.");
                // The count resets after a kill, so two more timeouts are needed before the next
                // one.
                revealTimeoutStrikes = 0;
                StartCoroutine(ReattachVisualsAfterGpuKill());
            }
        }

        private IEnumerator ReattachVisualsAfterGpuKill()
        {
            // Uses real time so a paused or scaled timeScale does not delay the reattach. Passing
            // 1 forces the rebuild whatever the plugin's own check says.
            yield return new WaitForSecondsRealtime(0.75f);
            int rc = WebViewHostPlugin.WVH_RecoverComposition(1);
            Debug.Log($"[WebUI] post-GPU-kill visual reattach rc={rc}");
            LogCompositionDiagnostics("post-gpu-kill");
        }

        /// <summary>
        /// DPI scale of the main window (1 when there is no window yet).
        /// Renderer/window rectangles are physical pixels.
        /// </summary>
        public float DpiScale
        {
            get
            {
                IntPtr hwnd = WindowsAPI.MainHwnd;
                // Falls back to a scale of 1 when there is no main window handle yet.
                return hwnd == IntPtr.Zero ? 1f : WindowsAPI.GetDpiScale(hwnd);
            }
        }
        /// <summary>
        /// Example at scale 1.5: 100 becomes 150. RoundToInt rounds halves to even, so 10 at scale
        /// 1.25 gives 12.5, which becomes 12.
        /// </summary>
        public int LogicalToPhysical(float logicalPx) => Mathf.RoundToInt(logicalPx * DpiScale);

        /// <summary>Create a new renderer webview loading `page/index.html` from the shared root.</summary>
        public WebUIWindow CreateWindow(WebUIWindowOptions opts)
        {
            if (!initialized)
            {
                Debug.LogError("[WebUI] CreateWindow before Initialize");
                return null;
            }

            // absoluteUrl overrides the page. With no page, the window id becomes "external".
            string url = opts.absoluteUrl ?? PageUrl(opts.page, opts.query);

            var envelope = new JObject
            {
                ["windowId"] = opts.page ?? "external",
                ["lifecycleOwner"] = opts.lifecycleOwner,
                ["deviceLocale"] = AppLanguage.DeviceLocale,
            };
            // The envelope is assigned before the bridge script runs so the bridge can read it.
            // Compact JSON is also a valid script expression. Any extra script runs after the
            // bridge.
            string initScript = "window.__WVH_INIT__ = " + envelope.ToString(Newtonsoft.Json.Formatting.None) + ";\n"
                              + bridgeScript;
            if (!string.IsNullOrEmpty(opts.extraInitScript))
                initScript += "\n" + opts.extraInitScript;

            var create = new WebViewHostPlugin.CreateOptions
            {
                ownerHwnd = opts.owner ?? WindowsAPI.MainHwnd,
                x = opts.x, y = opts.y, width = opts.width, height = opts.height,
                composition = 1,
                transparentBackground = opts.transparentBackground ? 1 : 0,
                framed = opts.framed ? 1 : 0,
                title = opts.title,
                toolWindow = opts.toolWindow ? 1 : 0,
                noActivate = opts.noActivate ? 1 : 0,
                topmost = opts.topmost ? 1 : 0,
                show = opts.showOnReady ? 1 : 0,
                enableDevTools = devToolsEnabled ? 1 : 0,
                enableDefaultContextMenus = opts.defaultContextMenus ? 1 : 0,
                enableZoom = opts.zoom ? 1 : 0,
                url = url,
                initScript = initScript,
                virtualHostName = WebUIManager.VirtualHost,
                virtualHostFolder = distRoot,
                profileName = opts.profileName,
                inPrivate = opts.inPrivate ? 1 : 0,
                watchResponsesPattern = opts.watchResponsesPattern,
                cancelNavPattern = opts.cancelNavPattern
            };

            // Ids of zero or below mean failure. Successful ids are positive and key the windows
            // map.
            int id = WebViewHostPlugin.WVH_CreateWebView(ref create);
            if (id <= 0)
            {
                Debug.LogError($"[WebUI] CreateWebView({opts.page}) failed rc={id}");
                return null;
            }

            var win = new WebUIWindow(id, opts.page ?? "external");
            // The window is registered before the plugin can report ready, so its early events
            // find it. Entries are removed only on event 8 or 9.
            windows[id] = win;

            return win;
        }

        public void DestroyWindow(WebUIWindow win)
        {
            // Null or already-destroyed windows are a no-op.
            if (win == null || win.IsDestroyed) return;
            // The map entry stays until the plugin reports the close.
            WebViewHostPlugin.WVH_Destroy(win.Id);
        }

        /// <summary>Broadcast to every renderer window.</summary>
        public void Broadcast(string channel, params object[] args)
        {
            foreach (var kvp in windows)
            {
                // Windows that are not ready yet miss the broadcast. They can read the cached
                // value through the invoke methods.
                if (kvp.Value.IsDestroyed || !kvp.Value.IsReady) continue;
                kvp.Value.Post(channel, args);
            }
        }

        /// <summary>Update cached auth token and push to all windows.</summary>
        public void SetAuthToken(string token, bool onboardingComplete, string userId)
        {
            cachedAuthToken = new JObject
            {
                ["token"] = token ?? "",
                ["onboardingComplete"] = onboardingComplete,
                ["userId"] = userId
            };
            Broadcast("auth-token", cachedAuthToken);
        }

        /// <summary>Update cached selected character ID and push to all windows.</summary>
        public void SetCharacterId(string characterId)
        {
            cachedCharacterId = characterId;
            Broadcast("character-id", new JObject { ["characterId"] = characterId });
        }

        /// <summary>Current selected character ID, or null before state arrives.</summary>
        public string CurrentCharacterId => cachedCharacterId;

        /// <summary>
        /// True until SetSubscriptionsEnabled says otherwise.
        /// </summary>
        public bool SubscriptionsEnabled => cachedSubscriptionsEnabled;

        /// <summary>
        /// Keep web subscription UX aligned with the server-side commerce flag
        /// and push the feature flags to all windows.
        /// </summary>
        public void SetSubscriptionsEnabled(bool enabled, int? approachingThresholdPercent = null)
        {
            cachedSubscriptionsEnabled = enabled;
            cachedApproachingThresholdPercent = approachingThresholdPercent;
            Broadcast("feature-flags", FeatureFlagsPayload());
        }

        private JObject FeatureFlagsPayload()
        {
            var payload = new JObject { ["subscriptionsEnabled"] = cachedSubscriptionsEnabled };
            // A null threshold omits the field, so pages keep their built-in defaults.
            if (cachedApproachingThresholdPercent.HasValue)
                payload["usageLimitApproachingThresholdPercent"] = cachedApproachingThresholdPercent.Value;
            return payload;
        }

        public string PageUrl(string page, Dictionary<string, string> query = null)
        {
            // Pages are served from the virtual host; query keys and values are escaped.
            var sb = new StringBuilder();
            sb.Append("https://").Append(VirtualHost).Append("/src/renderer/")
              .Append(page).Append("/index.html");
            if (query != null && query.Count > 0)
            {
                char sep = '?';
                foreach (var kv in query)
                {
                    sb.Append(sep)
                      .Append(Uri.EscapeDataString(kv.Key))
                      .Append('=')
                      .Append(Uri.EscapeDataString(kv.Value));
                    sep = '&';
                }
            }
            return sb.ToString();
        }

        private static string DescribePluginDir()
        {
            try
            {
                string dir = Path.Combine(Application.dataPath, "Plugins",
                    RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x86_64");
                // Arm64 maps to arm64 and every other architecture to x86_64. Errors become text
                // so the failure message can still be built.
                if (!Directory.Exists(dir)) return dir + " (missing)";
                var names = new List<string>();
                foreach (var f in Directory.GetFiles(dir)) names.Add(Path.GetFileName(f));
                return dir + ": " + string.Join(", ", names);
            }
            catch (Exception e) { return "unreadable: " + e.Message; }
        }

        // ===== Locate the renderer root =====
        private static string ResolveDistRoot()
        {
            // WebUI folder packaged beside the exe.
            string baseDir = Path.GetDirectoryName(Application.dataPath);
            // GetDirectoryName returns null for a root path, so no WebUI folder is found.
            string shipped = baseDir != null ? Path.Combine(baseDir, "WebUI") : null;
            if (shipped != null && Directory.Exists(shipped)) return shipped;
            return null;
        }

        // ===== Native callbacks → main thread queue =====
        private static void OnWebMessageNative(int id, string json)
        {
            var inst = Instance;
            if (inst == null) return;
            lock (inst.queueLock)
            {
                inst.mainThreadQueue.Enqueue(() => inst.HandleWebMessage(id, json));
            }
        }

        private static void OnEventNative(int id, int code, string detail)
        {
            var inst = Instance;
            if (inst == null) return;
            lock (inst.queueLock)
            {
                inst.mainThreadQueue.Enqueue(() => inst.HandleEvent(id, code, detail));
            }
        }

        /// <summary>
        /// Drains every queued action, including ones added while draining. Each action runs
        /// outside the lock, so native callbacks are never blocked by a slow handler. An exception
        /// is logged and does not stop the rest of the queue.
        /// </summary>
        void Update()
        {
            while (true)
            {
                Action action;
                lock (queueLock)
                {
                    if (mainThreadQueue.Count == 0) break;
                    action = mainThreadQueue.Dequeue();
                }
                try { action(); }
                catch (Exception e) { Debug.LogError($"[WebUI] handler error: {e}"); }
            }
        }

        void OnDestroy()
        {
            // Instance is cleared only if this component still owns it. The plugin shuts down only
            // if it was started.
            if (Instance == this) Instance = null;
            WindowsSystemEvents.DisplayLayoutChanged -= HandleDisplayLayoutChanged;
            WindowsSystemEvents.SessionUnlocked      -= HandleSessionUnlocked;
            if (initialized)
            {
                WebViewHostPlugin.WVH_Shutdown();
                initialized = false;
            }
        }

        // ===== Handlers on the Unity main thread =====
        private void HandleEvent(int id, int code, string detail)
        {
            // Events for ids no longer in the map, i.e. after close or create failure, are
            // ignored.
            if (!windows.TryGetValue(id, out var win)) return;

            switch (code)
            {
                case 1: // V_READY
                    win.RaiseReady();
                    break;

                case 2: // V_NAVCOMPLETED
                    // A missing or unparsable detail reads as an unsuccessful navigation.
                    win.RaiseNavCompleted(SafeParse(detail)?["success"]?.Value<bool>() ?? false);
                    break;

                case 3: // V_BLUR
                    win.RaiseBlur(SafeParse(detail)?["source"]?.Value<string>() ?? "window");
                    break;

                case 4: // V_FOCUSED
                    win.RaiseFocus();
                    break;

                case 5: // V_NEWWINDOW
                    win.RaiseNewWindow(SafeParse(detail)?["uri"]?.Value<string>());
                    break;

                case 6: // V_RESPONSE
                {
                    var d = SafeParse(detail);
                    if (d != null)
                    {
                        win.RaiseResponse(d["uri"]?.Value<string>(),
                                          d["status"]?.Value<int>() ?? 0,
                                          d["headers"] as JObject);
                    }
                    break;
                }

                case 7: // V_NAVCANCELLED
                    win.RaiseNavCancelled(SafeParse(detail)?["uri"]?.Value<string>());
                    break;

                // The window is raised closed before removal, so its handlers still run. Later
                // events for this id are ignored.
                case 8: // V_CLOSED (browser process gone)
                    win.RaiseClosed();
                    windows.Remove(id);
                    break;

                case 9: // V_CREATE_FAILED async environment/controller failure
                    Debug.LogError($"[WebUI] webview {id} ({win.Page}) create failed: {detail}");
                    win.RaiseClosed();
                    windows.Remove(id);
                    break;
            }
        }

        private void HandleWebMessage(int id, string json)
        {
            if (!windows.TryGetValue(id, out var win)) return;

            var msg = SafeParse(json);
            // Messages without a string channel are dropped. args is never null past this point.
            string channel = msg?["channel"]?.Value<string>();
            if (channel == null) return;
            var args = msg["args"] as JArray ?? new JArray();

            // Invoke channel (Web → Unity request/response).
            if (channel == "invoke")
            {
                HandleInvoke(win, args);
                return;
            }

            // Fire-and-forget Web → Unity, fixed channel, args[0] = message type.
            if (channel != "send-to-unity")
            {
                // Per-window channel, falling back to onWindowChannel.
                if (!win.RaiseMessage(channel, args))
                    onWindowChannel?.Invoke(win, channel, args);
                return;
            }

            DispatchUnityMessage(args);
        }

        // Message types for "send-to-unity":
        //   0x81 pttStart, 0x82 pttStop, 0x83 submitText{text, attachments?}, 0x84 toggleMute,
        //   0x85 enterPIP, 0x86 openSettings, 0x87 quit, 0x88 pttKeyChanged{key, modifier},
        //   0x99 showAreaKeyChanged{key, modifier}
        // 0xab uploadPttAttachments, 0xac inputAttachmentsState,
        // 0xad postHogSessionId.
        private void DispatchUnityMessage(JArray args)
        {
            // An empty args array is ignored. If args[1] is not an object, req is null and every
            // field takes its default below.
            if (args.Count < 1) return;
            int type = args[0].Value<int>();
            // The payload object, if any, is args[1].
            var req  = args.Count > 1 ? args[1] as JObject : null;

            switch (type)
            {
                case 0x81: onPTTStart?.Invoke(); break;
                case 0x82: onPTTStop?.Invoke(); break;
                // A missing text becomes an empty string. Missing attachments stay null.
                case 0x83: onSubmitText?.Invoke(req?["text"]?.Value<string>() ?? "", req?["attachments"] as JArray); break;
                case 0xab: onPttAttachments?.Invoke(req?["attachments"] as JArray); break;
                case 0xac: onInputAttachmentsState?.Invoke(req?["count"]?.Value<int>() ?? 0); break;
                case 0xad: onPostHogSessionId?.Invoke(req?["sessionId"]?.Value<string>()); break;
                case 0xb8: onAppLanguage?.Invoke(req?["language"]?.Value<string>()); break;
                case 0xb9:
                {
                    var resetsAt = req?["resetsAt"];
                    onUsageLimit?.Invoke(req?["exceeded"]?.Value<bool>() ?? false,
                                         resetsAt != null && resetsAt.Type != JTokenType.Null ? resetsAt.Value<long>() : (long?)null);
                    break;
                }
                case 0x84: onToggleMute?.Invoke(); break;
                case 0x85: onEnterPiP?.Invoke(); break;
                case 0x86: onOpenSettings?.Invoke(); break;
                case 0xb7: onOpenDiary?.Invoke(); break;
                case 0x87: onQuit?.Invoke(); break;
                case 0x88: onPTTKeyChanged?.Invoke(req?["key"]?.Value<int>() ?? 0, req?["modifier"]?.Value<int>() ?? 0); break;
                case 0x99: onShowAreaKeyChanged?.Invoke(req?["key"]?.Value<int>() ?? 0, req?["modifier"]?.Value<int>() ?? 0); break;
                case 0x89: onMicChanged?.Invoke(req?["deviceId"]?.Value<string>()); break;
                case 0x8a: onSpeakerChanged?.Invoke(req?["deviceId"]?.Value<string>()); break;
                // A missing volume is treated as full volume (1).
                case 0xb5: onOutputVolumeChanged?.Invoke(req?["volume"]?.Value<float>() ?? 1f); break;
                case 0xb6: onReconnectNow?.Invoke(); break;
                case 0x8b: onTestSpeaker?.Invoke(); break;
                case 0x8c: onLogout?.Invoke(); break;
                case 0x8d: onRecharge?.Invoke(); break;
                case 0x8e: onLoginGoogle?.Invoke(); break;
                case 0x8f: onLoginGuest?.Invoke(); break;
                case 0xa0: onCancelGoogleLogin?.Invoke(); break;
                case 0x90: onTextInputFocused?.Invoke(req?["focused"]?.Value<bool>() ?? false); break;
                case 0xb2: onUserTyping?.Invoke(req?["typing"]?.Value<bool>() ?? false); break;
                case 0x91: onContextMenuClosed?.Invoke(); break;
                case 0x92: onSettingsClosed?.Invoke(); break;
                case 0x93: onInputClosed?.Invoke(); break;
                case 0x94: onDeleteAccount?.Invoke(); break;
                case 0x95: onResetMemory?.Invoke(); break;
                case 0x96: onMemoryCountRequest?.Invoke(); break;
                case 0x97: onToggleCamera?.Invoke(); break;
                case 0x98: onSetViewMode?.Invoke(req?["mode"]?.Value<string>()); break;
                // A missing mode falls back to "text".
                case 0x9a: onOpenInputRequest?.Invoke(req?["mode"]?.Value<string>() ?? "text"); break;
                case 0x9b: onSessionToken?.Invoke(
                    req?["token"]?.Value<string>(),
                    req?["userId"]?.Value<string>(),
                    req?["name"]?.Value<string>(),
                    req?["email"]?.Value<string>()
                ); break;
                case 0x9e: onClearOnboardingState?.Invoke(); break;
                case 0x9f: onMarkOnboardingComplete?.Invoke(); break;
                case 0xa1: onOpenTelegramChat?.Invoke(); break;
                case 0xa2: onPlayOnboardingNiceToHear?.Invoke(); break;
                case 0xa3: onColourfulBackgroundChanged?.Invoke(req?["enabled"]?.Value<bool>() ?? false); break;
                case 0xa4: onScreenCaptureChanged?.Invoke(req?["enabled"]?.Value<bool>() ?? false); break;
                case 0xae: onStreamingModeChanged?.Invoke(req?["enabled"]?.Value<bool>() ?? false); break;
                // A missing "enabled" means on here. Most other toggles default to off.
                case 0xba: onCharacterMusicChanged?.Invoke(req?["enabled"]?.Value<bool>() ?? true); break;
                case 0xbc: onCharacterThemeChanged?.Invoke(
                    req?["characterId"]?.Value<string>(),
                    req?["enabled"]?.Value<bool>() ?? false); break;
                case 0xbb: onContinuousVoiceChanged?.Invoke(req?["enabled"]?.Value<bool>() ?? false); break;
                // As with character music, a missing "enabled" means on.
                case 0xaf: onStartOnLoginChanged?.Invoke(req?["enabled"]?.Value<bool>() ?? true); break;
                case 0xa5: onCameraChanged?.Invoke(req?["device"]?.Value<string>()); break;
                case 0xa6: onCameraEnabledChanged?.Invoke(req?["enabled"]?.Value<bool>() ?? false); break;
                case 0xa8: onCharacterChanged?.Invoke(req?["character"]?.Value<string>()); break;
                case 0xa9: onCharacterOutboundEffect?.Invoke(req?["effectId"]?.Value<string>()); break;
                case 0xb0: onOnboardingHighlightDismissed?.Invoke(req?["target"]?.Value<string>()); break;
                case 0xb1: onOnboardingMemoryResult?.Invoke(
                    req?["stepId"]?.Value<string>() ?? "",
                    req?["saved"]?.Value<bool>() ?? false,
                    req?["edited"]?.Value<bool>() ?? false,
                    req?["text"]?.Value<string>() ?? ""); break;
                case 0xb3: onCheckForUpdates?.Invoke(); break;
                case 0xb4: onInstallUpdateAndRestart?.Invoke(); break;
                default:
                    // Unknown types are logged in hex, e.g. 0xC0, and otherwise ignored.
                    Debug.LogWarning($"[WebUI] unhandled send-to-unity type 0x{type:X2}");
                    break;
            }
        }

        private static JObject SafeParse(string json)
        {
            // Null, empty, malformed or non-object JSON all give null.
            if (string.IsNullOrEmpty(json)) return null;
            try { return JObject.Parse(json); }
            catch { return null; }
        }

        // ===== Invoke channel (Web → Unity request/response) =====
        private void HandleInvoke(WebUIWindow win, JArray args)
        {
            // args: [invokeId, method, ...] — reply is posted back on 'invoke-result'.
            if (args.Count < 2) return;
            // The page's invokeId is echoed back unchanged so the reply can be matched to its
            // request.
            int invokeId = args[0].Value<int>();
            string method = args[1].Value<string>();

            // api-fetch runs as a coroutine and replies when the request completes.
            if (method == "api-fetch")
            {
                var req = args.Count > 2 ? args[2] as JObject : null;
                StartCoroutine(ApiFetch(win, invokeId, req));
                return;
            }

            object result = null;
            switch (method)
            {
                case "get-auth-token":
                    result = cachedAuthToken;
                    break;
                case "get-character-id":
                    result = cachedCharacterId;
                    break;
                case "get-character-visual-state":
                    result = CharacterVisualStateWindowsBridge.GetCurrentEnvelope();
                    break;
                case "claim-app-opened":
                    // Only the first caller per app session gets true.
                    result = !appOpenedClaimed;
                    // This flag is never reset and is not persisted, so "first" means first since
                    // this manager started.
                    appOpenedClaimed = true;
                    break;
                case "claim-app-updated":
                    result = null;
                    break;
                case "get-feature-flags":
                    result = FeatureFlagsPayload();
                    break;
                default:
                    Debug.LogWarning($"[WebUI] unknown invoke method: {method}");
                    break;
            }

            // Unknown methods still reply with null, so the page's pending invoke resolves rather
            // than hanging.
            win.Post("invoke-result", invokeId, result);
        }

        // Paths are appended to the backend base URL, so only root-relative
        // paths are accepted; a protocol-relative `//host/path` would let the
        // request (carrying the Bearer token) leave that origin.
        private static bool IsRootRelativePath(string path)
        {
            // Examples: "/v1/me" and "/" pass. "//host/x", "/\host" and "v1/me" fail. Empty or
            // null input fails.
            return !string.IsNullOrEmpty(path)
                && path[0] == '/'
                && (path.Length == 1 || (path[1] != '/' && path[1] != '\\'));
        }

        private IEnumerator ApiFetch(WebUIWindow win, int invokeId, JObject req)
        {
            JObject reply = null;
            if (req != null)
            {
                string path = req["path"]?.Value<string>() ?? "";
                if (!IsRootRelativePath(path))
                {
                    Debug.LogWarning($"[WebUI] api-fetch rejected non-root-relative path: {path}");
                    if (!win.IsDestroyed)
                        win.Post("invoke-result", invokeId, new JObject
                        {
                            ["ok"] = false, ["status"] = 0, ["body"] = ""
                        });
                    yield break;
                }

                string method = req["method"]?.Value<string>() ?? "GET";
                string body = req["body"]?.Value<string>();
                // The cached page token is preferred and the persisted login is the fallback. If
                // both are empty, the request goes out with no Authorization header.
                string authToken = cachedAuthToken?["token"]?.Value<string>();
                if (string.IsNullOrEmpty(authToken))
                    authToken = LoginService.LoadAuth().Item1;

                var request = new UnityWebRequest(LoginService.BaseUrl + path, method);
                request.downloadHandler = new DownloadHandlerBuffer();
                // The body is sent as raw UTF-8. Content-Type is set only when there is a body.
                if (!string.IsNullOrEmpty(body))
                {
                    request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
                    request.SetRequestHeader("Content-Type", "application/json");
                }
                if (!string.IsNullOrEmpty(authToken))
                    request.SetRequestHeader("Authorization", "Bearer " + authToken);
                // Same standard headers as the native backend client.
                LoginService.ApplyStandardHeaders(request);
                yield return request.SendWebRequest();
                // HTTP error statuses count as not ok, but their status and body are still
                // forwarded to the page.
                bool ok = request.result == UnityWebRequest.Result.Success;
                reply = new JObject {
                    ["ok"] = ok,
                    ["status"] = (int)request.responseCode,
                    ["body"] = request.downloadHandler.text ?? ""
                };
                if (!ok)
                    Debug.LogWarning($"[WebUI] api-fetch {method} {path} -> {request.responseCode}: {request.error}");
                request.Dispose();
            }
            // A null request posts a null reply. A window destroyed while the request was in
            // flight gets no reply.
            if (!win.IsDestroyed)
                win.Post("invoke-result", invokeId, reply);
        }
    }
}
