using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// View-layer controller for the window modes (Compact,
/// CompactWithBackground, Holographic, FullScreen, PictureInPicture).
///
/// What this class manages:
/// - Mode-transition choreography (alpha crossfade + style swap).
/// - Camera switching: each mode gets an explicit camera; PiP
///   additionally swaps between CAM_FULL_SCREEN and CAM_PIP based
///   on window width.
/// - Per-mode window geometry, persisted across sessions for the
///   persistable modes.
/// - Mode-default background.
/// </summary>
public class PiPController : MonoBehaviour
{
    /// <summary>
    /// Phases run Steady -&gt; FadingOut -&gt; FadingIn -&gt; Steady. Mode changes are only picked
    /// up in Steady, so a change requested mid-fade waits until the fade-in ends.
    /// </summary>
    private enum Phase { Steady, FadingOut, FadingIn }

    /// <summary>Total duration of the crossfade out / back in, in seconds.</summary>
    private const float FADE_DURATION = 0.8f;
    /// <summary>Rounded-corner radius applied to the transparent-mode windows in physical pixels.</summary>
    private const int ROUND_RADIUS = 24;

    // Camera indices passed to SceneLoop.ChangeActiveCamera.
    private const int CAM_FOLLOW = 0;
    private const int CAM_FULL_SCREEN = 2;
    private const int CAM_PIP = 3;
    private const int CAM_COMPACT_WITH_BG = 4;
    private const int CAM_SCREENSAVER = 6;

    // Default window size (DIPs) for Holographic mode when no rect is saved.
    private const int HOLOGRAPHIC_DEFAULT_W = 600;
    private const int HOLOGRAPHIC_DEFAULT_H = 900;

    // Window-width thresholds (in DIPs, so resizing across
    // displays at different scaling doesn't flap) for the
    // PiP current framing. Hysteretic:
    //   - width > PIP_CAM_FULL_SCREEN_MIN_W  -> pick CAM_FULL_SCREEN.
    //   - width < PIP_CAM_PIP_MAX_W          -> back to CAM_PIP.
    //   - in between                     -> hold whatever we had.
    private const int PIP_CAM_FULL_SCREEN_MIN_W = 290;
    /// <summary>
    /// Both bounds hold the previous camera: a width of exactly 270 or 290 DIP, or anything
    /// between, keeps whichever camera was picked last.
    /// </summary>
    private const int PIP_CAM_PIP_MAX_W = 270;

    /// <summary>
    /// Can also be set at runtime through SetFrostedGlass.
    /// </summary>
    [SerializeField]
    private FrostedGlassBackgroundView frostedGlass;
    private Phase phase = Phase.Steady;

    // Native window handle.
    private System.IntPtr hwnd = System.IntPtr.Zero;

    /// <summary>
    /// Last data passed to UpdateView; null until the first call.
    /// </summary>
    private AppData appData;

    // Scene data for which the camera framing was last reasserted.
    private SceneData lastCameraSceneData;

    // Mode bookkeeping.
    private AppData.UIMode currentMode = AppData.UIMode.Compact;
    /// <summary>
    /// currentMode only takes this value in ApplyTargetStyles, at the alpha floor, so during
    /// FadingOut currentMode still names the mode being left.
    /// </summary>
    private AppData.UIMode targetMode = AppData.UIMode.Compact;

    // Unified geometry snapshot for every fixed-size mode. The
    // FullScreen mode doesn't participate in this dictionary
    // because its rect is derived from the monitor under the window
    // each time it's entered.
    private readonly Dictionary<AppData.UIMode, RectInt> savedRects =
        new Dictionary<AppData.UIMode, RectInt>();
    /// <summary>
    /// One animator serves both fade legs; each leg restarts it.
    /// </summary>
    private readonly PiPAlphaAnimator alphaAnimator = new PiPAlphaAnimator();

    // Last PiP camera index picked. -1 until the first
    // PiP entry.
    private int lastPipCamera = -1;

    // Last camera index actually dispatched via SwitchCamera. -1
    // until the first dispatch. SwitchCamera skips re-dispatch when
    // the requested index matches this, so the discrete mode-entry
    // dispatch (ApplyTargetStyles) is effectively idempotent against
    // the per-frame PollPipCamera thresholds.
    private int lastDispatchedCameraIndex = -1;

    // Lazily created controller for the CompactWithBackground and
    // Holographic modes.
    private CompactWithBackgroundController compactBgController;

    public void SetFrostedGlass(FrostedGlassBackgroundView bg)
    {
        frostedGlass = bg;
        // Passing null clears the field without notifying the old view.
        if (bg != null) bg.SetPipController(this);
    }

    // PiP always rounds; CWB/HD round only while not maximized.
    public bool WantsRoundedCorners()
    {
        // Keyed on targetMode, so mid-transition the answer already reflects the destination.
        // Before the CWB/HD controller exists, it counts as not maximized.
        switch (targetMode)
        {
            case AppData.UIMode.PictureInPicture: return true;
            case AppData.UIMode.CompactWithBackground:
            case AppData.UIMode.Holographic:
                return compactBgController == null || !compactBgController.IsMaximized;
            default: return false;
        }
    }

    // Forwards to compactBgController when CWB/HD is active.
    public void OnExternalResizeStart()
    {
        // No-op until the first transition has created the controller.
        compactBgController?.OnExternalResizeStart();
    }

    // Per-frame call. Detects mode changes and drives the transition
    // state machine.
    public void UpdateView(AppData data)
    {
        // Cached because the fade-in reads targetFPS and ComputePipRect reads pipWidth/pipHeight
        // from it.
        appData = data;

        // A change that arrives mid-fade is not lost: data.uiMode is compared again on the first
        // Steady frame.
        if (phase == Phase.Steady && data.uiMode != currentMode)
        {
            // Entry into or exit from PreOnboarding / OnboardingRight
            // switches in a single frame, with no crossfade.
            bool direct_enter =
                data.uiMode == AppData.UIMode.PreOnboarding ||
                data.uiMode == AppData.UIMode.OnboardingRight ||
                currentMode == AppData.UIMode.PreOnboarding ||
                currentMode == AppData.UIMode.OnboardingRight;

            // This path leaves window alpha, geometry and camera untouched; currentMode and
            // targetMode move together, so no fade starts.
            if (direct_enter)
            {
                if (data.uiMode == AppData.UIMode.PreOnboarding)
                {
                    // Only entering PreOnboarding exits the CWB/HD controller; entering
                    // OnboardingRight leaves it as it is.
                    compactBgController?.OnExit();
                }

                currentMode = data.uiMode;
                targetMode  = data.uiMode;
            }
            else
            {
                BeginTransition(data.uiMode);
            }
        }

        // Two separate ifs rather than else-if: the frame that finishes the fade-out also runs the
        // first fade-in step.
        if (phase == Phase.FadingOut)
        {
            UpdateFadeOut();
        }
        if (phase == Phase.FadingIn)
        {
            UpdateFadeIn();
        }

        // Checked after the fade updates, so the frame that completes the fade-in already polls
        // the PiP camera and right-click.
        if (phase == Phase.Steady)
        {
            // Width-driven PiP camera (mode-entry handler has set the
            // base camera; this per-frame poll overrides it as the
            // window is dragged across the hysteresis threshold).
            if (currentMode == AppData.UIMode.PictureInPicture)
            {
                PollPipCamera();
            }

            // PiP/FullScreen: right-click opens the native context menu
            // through Electron IPC.
            if (currentMode == AppData.UIMode.PictureInPicture ||
                currentMode == AppData.UIMode.FullScreen)
            {
                if (Input.GetMouseButtonDown(1))
                {
                    OpenContextMenu();
                }
            }
        }

        // Reassert camera framing the first time a newly inited scene
        // is seen, once the controller is steady.
        if (data.sceneData != null && data.sceneData.inited &&
            data.sceneData != lastCameraSceneData)
        {
            // Marked as seen even mid-transition, so each SceneData instance is reasserted at most
            // once.
            lastCameraSceneData = data.sceneData;
            if (phase == Phase.Steady)
            {
                ReassertFramingForCurrentMode();
            }
        }

        // Show the background only in the modes that composite it.
        if (data.sceneData != null)
        {
            // Written every frame from currentMode, so during a fade-out the background still
            // follows the mode being left.
            data.sceneData.backgroundAlpha = IsBgVisibleForMode(currentMode) ? 1f : 0f;
        }
    }

    private static bool IsBgVisibleForMode(AppData.UIMode mode)
    {
        return mode == AppData.UIMode.CompactWithBackground ||
               mode == AppData.UIMode.PictureInPicture ||
               mode == AppData.UIMode.Holographic;
    }

    private void OpenContextMenu()
    {
        // Same Electron IPC the tray icon uses — single source of
        // truth for the native menu.
        ElectronProcessManager electron = FindAnyObjectByType<WindowsUIController>()?.ElectronUI;
        // Nothing opens if Electron is disconnected or the cursor position can't be read.
        if (electron != null && electron.IsConnected &&
            WindowsAPI.TryGetCursorScreenPos(out Vector2Int pos))
        {
            electron.SendShowContextMenu(pos.x, pos.y);
        }
    }

    private void BeginTransition(AppData.UIMode target)
    {
        // Without a handle the transition never starts: phase stays Steady and the same change is
        // retried next frame.
        if (!WindowsAPI.TryGetMainWindowHandle(out hwnd)) return;
        EnsureCompactBgController();

        // Snapshot the rect of the mode being left. PreOnboarding,
        // OnboardingRight and FullScreen are skipped; FullScreen's rect
        // is monitor-derived. For CWB/HD the controller supplies the
        // windowed rect.
        if (currentMode != AppData.UIMode.PreOnboarding &&
            currentMode != AppData.UIMode.OnboardingRight &&
            currentMode != AppData.UIMode.FullScreen)
        {
            if (WindowsAPI.TryGetWindowRect(hwnd, out RectInt saveRect))
            {
                // The controller turns the live rect into the rect stored for this mode.
                if ((currentMode == AppData.UIMode.CompactWithBackground || currentMode == AppData.UIMode.Holographic) && compactBgController != null)
                {
                    saveRect = compactBgController.SavedWindowedRect(saveRect);
                }
                // Compact is cached here too, but PersistRect writes only the persistable modes,
                // so Compact's rect lasts only for the session.
                savedRects[currentMode] = saveRect;
                PersistRect(currentMode, saveRect);
            }
        }

        // Leaving CWB/HD: exit the controller.
        bool isSourceCwbLike =
            currentMode == AppData.UIMode.CompactWithBackground ||
            currentMode == AppData.UIMode.Holographic;
        bool isDestCwbLike =
            target == AppData.UIMode.CompactWithBackground ||
            target == AppData.UIMode.Holographic;
        if (isSourceCwbLike)
        {
            // target always differs from currentMode here, so CWB -> Holographic also exits;
            // OnEnter runs again when the fade-in finishes.
            if (!isDestCwbLike || target != currentMode)
                compactBgController?.OnExit();
        }

        // Set before the fade so WantsRoundedCorners already answers for the destination.
        targetMode = target;

        // Fade the old content out to the alpha floor regardless
        // of source/destination mode.
        WindowsAPI.EnablePerPixelTransparency(hwnd, 255);
        // Layered transparency is enabled at 255 to match the animator's start value of 1, so the
        // first fade frame doesn't jump.
        alphaAnimator.Start(1f, 0f, FADE_DURATION);
        // -1 lifts the app's frame cap for the fade; UpdateFadeIn restores appData.targetFPS.
        Application.targetFrameRate = -1;

        Debug.Log($"PiPController: {phase} -> {Phase.FadingOut}");
        phase = Phase.FadingOut;
    }

    // Applies style, geometry, rounded corners, and camera mapping for
    // the TARGET mode. Called from UpdateFadeOut once the window is
    // alpha-zero.
    private void ApplyTargetStyles()
    {
        // Floored at 1 so DIP defaults never shrink below their nominal size. For example, at
        // scale 1.5 a 600 DIP width becomes 900 px.
        float dpi = Mathf.Max(WindowsAPI.GetDpiScale(hwnd), 1f);

        int camera;
        int xPix, yPix, widthPix, heightPix;
        bool transparent;

        switch (targetMode)
        {
            case AppData.UIMode.Compact:
                camera = CAM_FOLLOW;
                GetSavedRectOrDefault(targetMode, dpi, out xPix, out yPix, out widthPix, out heightPix);
                transparent = false;
                break;

            case AppData.UIMode.CompactWithBackground:
                camera = CAM_COMPACT_WITH_BG;
                GetSavedRectOrDefault(targetMode, dpi, out xPix, out yPix, out widthPix, out heightPix);
                transparent = true;
                break;

            case AppData.UIMode.Holographic:
                camera = CAM_FOLLOW;
                GetSavedRectOrDefault(targetMode, dpi, out xPix, out yPix, out widthPix, out heightPix);
                transparent = true;
                break;

            case AppData.UIMode.FullScreen:
                camera = CAM_SCREENSAVER;
                GetMonitorWorkArea(out xPix, out yPix, out widthPix, out heightPix, dpi);
                transparent = false;
                break;

            case AppData.UIMode.PictureInPicture:
                ComputePipRect(out xPix, out yPix, out widthPix, out heightPix, dpi);
                // Picked from the target width. For example, 320 px at scale 1.0 is 320 DIP, which
                // is > 290, so CAM_FULL_SCREEN.
                camera = ComputePipCameraForWidth(widthPix, dpi);
                // Recorded so PollPipCamera starts from this pick instead of re-dispatching.
                lastPipCamera = camera;
                transparent = true;
                break;

            default:
                // Other targets return before currentMode changes; UpdateFadeOut still starts the
                // fade-in.
                return;
        }

        // Apply camera
        SwitchCamera(camera, /*immediate:*/ true);

        // Restore the mode-default background, immediately.
        ApplyDefaultBackgroundForMode(targetMode, /*immediate:*/ true);

        // Apply geometry.
        WindowsAPI.SetWindowRect(hwnd, xPix, yPix, widthPix, heightPix);

        // Keep the window on a real monitor.
        WindowsAPI.EnsureWindowOnScreen(hwnd);

        WindowsAPI.ReassertTopmost(hwnd);

        if (transparent)
        {
            // Transparent modes get the explicit ROUND_RADIUS region.
            WindowsAPI.SetRoundedCornersExact(hwnd, ROUND_RADIUS);
        }
        else
        {
            // Clear any leftover region from a prior
            // transparent mode.
            WindowsAPI.ClearWindowRegion(hwnd);
            WindowsAPI.SetRoundedCorners(hwnd, false);
        }

        // Updated last. Everything above is keyed on targetMode, while the background alpha and
        // the fade-in branch read currentMode.
        currentMode = targetMode;
    }

    /// <summary>
    /// Results are physical pixels. A cached rect wins; otherwise a per-mode default is computed.
    /// </summary>
    private void GetSavedRectOrDefault(AppData.UIMode mode, float dpi,
                                        out int x, out int y, out int w, out int h)
    {
        // Loads only when savedRects has no entry, so an in-session snapshot beats PlayerPrefs.
        TryLoadPersistedRect(mode);
        if (savedRects.TryGetValue(mode, out RectInt saved))
        {
            x = saved.x; y = saved.y; w = saved.width; h = saved.height;
            return;
        }

        switch (mode)
        {
            case AppData.UIMode.Compact:
            {
                // Use current window rect if no saved rect
                if (WindowsAPI.TryGetWindowRect(hwnd, out RectInt r))
                {
                    x = r.x; y = r.y; w = r.width; h = r.height;
                    return;
                }
                // Falls back to 600x800 DIP at the origin, e.g. 900x1200 px at scale 1.5.
                x = 0; y = 0;
                w = Mathf.RoundToInt(600f * dpi);
                h = Mathf.RoundToInt(800f * dpi);
                return;
            }

            case AppData.UIMode.CompactWithBackground:
            {
                // 400x800 DIP window centered on the current window.
                int cwbH = Mathf.RoundToInt(800f * dpi);
                // Width is half the height. At scale 1.5 that is 1200 px high by 600 px wide.
                int cwbW = cwbH / 2;
                int centerX, centerY;
                if (WindowsAPI.TryGetWindowRect(hwnd, out RectInt liveRect))
                {
                    centerX = liveRect.x + liveRect.width / 2;
                    centerY = liveRect.y + liveRect.height / 2;
                }
                else
                {
                    centerX = 0;
                    centerY = 0;
                }
                // Example: live rect (100,100,800,600) gives center (500,400). At scale 1 the
                // 400x800 window lands at (300,0).
                x = centerX - cwbW / 2; y = centerY - cwbH / 2;
                w = cwbW; h = cwbH;
                return;
            }

            case AppData.UIMode.Holographic:
            {
                // Default holographic size centered on the current window.
                int holoW = Mathf.RoundToInt(HOLOGRAPHIC_DEFAULT_W * dpi);
                int holoH = Mathf.RoundToInt(HOLOGRAPHIC_DEFAULT_H * dpi);
                int centerX, centerY;
                if (WindowsAPI.TryGetWindowRect(hwnd, out RectInt cur))
                {
                    centerX = cur.x + cur.width / 2;
                    centerY = cur.y + cur.height / 2;
                }
                else
                {
                    centerX = 0;
                    centerY = 0;
                }
                x = centerX - holoW / 2; y = centerY - holoH / 2;
                w = holoW; h = holoH;
                return;
            }

            default:
                // Zero size for any other mode; ApplyTargetStyles only passes Compact, CWB and
                // Holographic.
                x = 0; y = 0; w = 0; h = 0;
                return;
        }
    }

    private void GetMonitorWorkArea(out int x, out int y, out int w, out int h, float dpi)
    {
        Vector2Int center;
        if (WindowsAPI.TryGetWindowRect(hwnd, out RectInt currentRect))
        {
            center = new Vector2Int(
                currentRect.x + currentRect.width / 2,
                currentRect.y + currentRect.height / 2);
        }
        else
        {
            center = Vector2Int.zero;
        }

        // The work area is taken from the monitor under the window's center, or under (0,0) if the
        // rect can't be read.
        if (WindowsAPI.TryGetMonitorWorkArea(center, out RectInt monitor))
        {
            x = monitor.x;
            y = monitor.y;
            w = monitor.width;
            h = monitor.height;
            return;
        }

        // Last-ditch fallback if the query failed for some reason:
        // assume 1080p.
        x = 0; y = 0;
        // 1920x1080 DIP at the origin, scaled to pixels.
        w = Mathf.RoundToInt(1920f * dpi);
        h = Mathf.RoundToInt(1080f * dpi);
    }

    // Restores the saved PiP rect if there is one; otherwise places a
    // pipWidth x pipHeight (DIP) window at the top-right of the work
    // area of the monitor under the current window.
    private void ComputePipRect(out int x, out int y, out int w, out int h, float dpi)
    {
        TryLoadPersistedRect(AppData.UIMode.PictureInPicture);
        if (savedRects.TryGetValue(AppData.UIMode.PictureInPicture, out RectInt saved))
        {
            x = saved.x; y = saved.y; w = saved.width; h = saved.height;
            return;
        }
        int pipW = Mathf.RoundToInt(appData.pipWidth * dpi);
        int pipH = Mathf.RoundToInt(appData.pipHeight * dpi);
        // 24 DIP margin from the work-area edges.
        int pad = Mathf.RoundToInt(24f * dpi);
        Vector2Int center;
        if (WindowsAPI.TryGetWindowRect(hwnd, out RectInt cwbCur))
        {
            center = new Vector2Int(
                cwbCur.x + cwbCur.width / 2,
                cwbCur.y + cwbCur.height / 2);
        }
        else
        {
            center = Vector2Int.zero;
        }
        int pipX = 0, pipY = 0;
        if (WindowsAPI.TryGetMonitorWorkArea(center, out RectInt mon))
        {
            // Example: work area (0,0,1920,1040), scale 1, pipW 320 gives x = 1920 - 320 - 24 =
            // 1576 and y = 24. If the monitor query fails, the window stays at (0,0).
            pipX = mon.x + mon.width - pipW - pad;
            pipY = mon.y + pad;
        }

        x = pipX;
        y = pipY;
        w = pipW;
        h = pipH;
    }

    // Whether the mode's window rect is persisted across sessions.
    private static bool IsPersistableGeometryMode(AppData.UIMode mode)
    {
        switch (mode)
        {
            case AppData.UIMode.CompactWithBackground:
            case AppData.UIMode.Holographic:
                return true;
            default:
                return mode == AppData.UIMode.PictureInPicture;
        }
    }

    /// <summary>
    /// Keys embed the enum's integer value, so renumbering AppData.UIMode would load stored rects
    /// under a different mode.
    /// </summary>
    private static string RectPrefKey(AppData.UIMode mode, string component)
        => $"ViewRect_{(int)mode}_{component}";

    // Persist `rect` for `mode` to PlayerPrefs. Called from BeginTransition
    // (writes the mode the user just left) and OnApplicationQuit (writes
    // the currently-shown mode). Skipped for non-persistable modes
    // and zero-sized rects.
    private void PersistRect(AppData.UIMode mode, RectInt rect)
    {
        if (!IsPersistableGeometryMode(mode)) return;
        // A zero or negative size is never written, so a collapsed window can't overwrite a good
        // stored rect.
        if (rect.width <= 0 || rect.height <= 0) return;
        PlayerPrefs.SetInt(RectPrefKey(mode, "X"), rect.x);
        PlayerPrefs.SetInt(RectPrefKey(mode, "Y"), rect.y);
        PlayerPrefs.SetInt(RectPrefKey(mode, "W"), rect.width);
        PlayerPrefs.SetInt(RectPrefKey(mode, "H"), rect.height);
        // The flag is written after all four components; Save flushes to disk immediately.
        PlayerPrefs.SetInt(RectPrefKey(mode, "Set"), 1);
        PlayerPrefs.Save();
    }

    // Load the persisted rect for `mode` into savedRects if one
    // is stored AND its center lands on a currently-attached monitor.
    // No-op if a rect is already in savedRects (current session has
    // already populated it via BeginTransition's snapshot path).
    private void TryLoadPersistedRect(AppData.UIMode mode)
    {
        if (!IsPersistableGeometryMode(mode)) return;
        if (savedRects.ContainsKey(mode)) return;
        // Without the flag nothing loads, so the 0 defaults below are only reached for partially
        // written keys.
        if (PlayerPrefs.GetInt(RectPrefKey(mode, "Set"), 0) != 1) return;
        var rect = new RectInt(
            PlayerPrefs.GetInt(RectPrefKey(mode, "X"), 0),
            PlayerPrefs.GetInt(RectPrefKey(mode, "Y"), 0),
            PlayerPrefs.GetInt(RectPrefKey(mode, "W"), 0),
            PlayerPrefs.GetInt(RectPrefKey(mode, "H"), 0));
        if (rect.width <= 0 || rect.height <= 0) return;
        Vector2Int center = new Vector2Int(rect.x + rect.width / 2, rect.y + rect.height / 2);
        // A rect whose monitor is gone is ignored but not deleted, so it loads again once that
        // monitor is back.
        if (!WindowsAPI.IsPointOnMonitor(center)) return;
        savedRects[mode] = rect;
    }

    private void OnApplicationQuit()
    {
        if (!IsPersistableGeometryMode(currentMode)) return;
        // hwnd is only set in BeginTransition, so a session that never changed mode saves nothing
        // here.
        if (hwnd == System.IntPtr.Zero) return;
        if (!WindowsAPI.TryGetWindowRect(hwnd, out RectInt rect)) return;
        if (currentMode == AppData.UIMode.CompactWithBackground || currentMode == AppData.UIMode.Holographic)
        {
            if (compactBgController != null)
            {
                rect = compactBgController.SavedWindowedRect(rect);
            }
        }
        savedRects[currentMode] = rect;
        PersistRect(currentMode, rect);
    }

    private void UpdateFadeOut()
    {
        if (!alphaAnimator.IsPlaying) return;

        bool finished = alphaAnimator.Update();
        // Maps 0..1 onto 0..255, e.g. 0.25 becomes 64.
        byte a = (byte)Mathf.RoundToInt(alphaAnimator.CurrentAlpha * 255f);
        WindowsAPI.SetWindowAlpha(hwnd, a);

        if (finished)
        {
            // Full alpha floor reached. Swap chrome/geometry/camera
            // while the window is invisible, then start the fade-in.
            ApplyTargetStyles();

            // Layered transparency is set again, at 0, after the restyle, so the window stays
            // invisible until the fade-in raises it.
            WindowsAPI.EnablePerPixelTransparency(hwnd, 0);
            WindowsAPI.SetWindowAlpha(hwnd, 0);
            alphaAnimator.Start(0f, 1f, FADE_DURATION);

            Debug.Log($"PiPController: {phase} -> {Phase.FadingIn}");
            phase = Phase.FadingIn;
        }
    }

    private void UpdateFadeIn()
    {
        // On the fade-in leg, drive the alpha through the crossfade
        // animator.
        if (!alphaAnimator.IsPlaying) return;
        bool finished = alphaAnimator.Update();
        byte a = (byte)Mathf.RoundToInt(alphaAnimator.CurrentAlpha * 255f);
        WindowsAPI.SetWindowAlpha(hwnd, a);

        if (finished)
        {
            // Snap to fully opaque as part of the same frame
            // as the phase swap.
            WindowsAPI.SetWindowAlpha(hwnd, 255);
            // PiP and CompactWithBackground take their alpha from the
            // rendered content; the other modes keep a layered alpha of 255.
            if (currentMode == AppData.UIMode.PictureInPicture ||
                currentMode == AppData.UIMode.CompactWithBackground)
            {
                WindowsAPI.DisablePerPixelTransparency(hwnd);
            }
            else
            {
                WindowsAPI.EnablePerPixelTransparency(hwnd, 255);
            }
            Debug.Log($"PiPController: {phase} -> {Phase.Steady}");
            phase = Phase.Steady;
            // Falls back to -1 (no cap) when appData is null.
            Application.targetFrameRate = appData != null ? appData.targetFPS : -1;

            if (currentMode == AppData.UIMode.PictureInPicture)
            {
                Debug.Log($"[PiPController] Entered PictureInPicture.");
            }
            else if (currentMode == AppData.UIMode.CompactWithBackground ||
                     currentMode == AppData.UIMode.Holographic)
            {
                // Pairs with the OnExit in BeginTransition. The controller only starts once the
                // window is fully visible.
                compactBgController?.OnEnter();
                Debug.Log($"[PiPController] Entered {currentMode}.");
            }
            else if (currentMode == AppData.UIMode.FullScreen)
            {
                Debug.Log($"[PiPController] Entered {currentMode}.");
            }
            else if (currentMode == AppData.UIMode.Compact)
            {
                // Compact mode — re-enable drag-move on the frosted glass.
                if (frostedGlass != null) frostedGlass.enableDragMove = true;
                Debug.Log($"[PiPController] Entered Compact.");
            }
        }
    }

    // Caches last dispatched camera so per-frame polling doesn't
    // re-dispatch the same camera.
    private void SwitchCamera(int index, bool immediate)
    {
        SceneData scene = appData?.sceneData;
        // With no scene the cache isn't updated, so the same index can still be sent once the
        // scene exists.
        if (scene == null) return;
        // Dedup is by index only, which is why ReassertFramingForCurrentMode clears the cache
        // before calling.
        if (index == lastDispatchedCameraIndex) return;
        lastDispatchedCameraIndex = index;
        SceneLoop.ChangeActiveCamera(scene, index, immediate);
    }

    // Sibling of SwitchCamera: forces the camera dispatch by clearing
    // the dedup cache, then re-emits the mode's canonical framing via
    // SwitchCamera. Used when the scene data has just become available,
    // so any camera dispatch made before it was inited is replaced.
    // Mirrors ApplyTargetStyles's camera-pick logic without running the
    // full mode-entry styling pipeline (fade, chrome swap, region set).
    private void ReassertFramingForCurrentMode()
    {
        int index;
        switch (currentMode)
        {
            case AppData.UIMode.Compact:
            case AppData.UIMode.Holographic:
                index = CAM_FOLLOW;
                break;
            case AppData.UIMode.CompactWithBackground:
                index = CAM_COMPACT_WITH_BG;
                break;
            case AppData.UIMode.FullScreen:
                index = CAM_SCREENSAVER;
                break;
            case AppData.UIMode.PictureInPicture:
                // Reuses the last width-driven pick; CAM_PIP if PiP hasn't picked one yet.
                index = (lastPipCamera >= 0) ? lastPipCamera : CAM_PIP;
                break;
            case AppData.UIMode.OnboardingRight:
                return;
            default:
                return;
        }
        lastDispatchedCameraIndex = -1;
        SwitchCamera(index, /*immediate:*/ true);

        // Re-apply the mode-default background too — the scene data may
        // have just become available.
        ApplyDefaultBackgroundForMode(currentMode, /*immediate:*/ false);
    }

    // Restores Unity content to the mode's default background.
    //
    // - Compact / FullScreen / Holographic → background 0.
    // - PiP / CompactWithBackground → background 1 when
    //   appData.useColourfulBackground is set, otherwise background 0.
    // An index past the scene's background list falls back to 0.
    // For background 1, the current look's theme background is put on
    // instead when it has one.
    public void ApplyDefaultBackgroundForMode(AppData.UIMode mode, bool immediate = false)
    {
        var sceneBackgrounds = appData?.sceneData?.sceneBackgroundsData;
        // Skipped without changes. ReassertFramingForCurrentMode calls this again once a new
        // inited scene appears.
        if (sceneBackgrounds == null)
        {
            Debug.LogWarning($"[PiPController] ApplyDefaultBackgroundForMode({mode}) skipped — " +
                             $"sceneBackgroundsData not ready; background not reset.");
            return;
        }

        int target;
        switch (mode)
        {
            case AppData.UIMode.Compact:
            case AppData.UIMode.FullScreen:
            case AppData.UIMode.Holographic:
                target = 0;
                break;

            case AppData.UIMode.PictureInPicture:
            case AppData.UIMode.CompactWithBackground:
                target = appData.useColourfulBackground ? 1 : 0;
                break;

            default:
                return;
        }

        int index = target;
        // A scene with a single background shows background 0 even when colourful is requested.
        if (index >= sceneBackgrounds.backgrounds.Count)
        {
            index = 0;
        }

        // Only background 1 looks for a theme; if the index was clamped to 0, the theme is still
        // used with fallback 0.
        string themeBackground = (target == 1)
            ? CharacterThemeLook.BackgroundFor(appData.sceneData) : null;
        if (themeBackground != null)
        {
            PutOnThemeBackground(sceneBackgrounds, themeBackground, index, immediate);
            return;
        }

        // Clearing the token makes any in-flight theme load discard its result when it completes.
        themeBackgroundLoading = null;

        // If the outfit is currently dressed in a background, take it
        // off first then restore the default background.
        if (sceneBackgrounds.dressedOutfitBackground != null)
        {
            SceneBackgroundsController.TakeOffBackground(sceneBackgrounds);
        }

        SceneBackgroundsController.ChangeActiveBackground(sceneBackgrounds, index, immediate);
    }

    // Loads the theme's OutfitBackground through IdToAssetStorage from the
    // scene's own asset storage and puts it on. On a failed load this falls
    // back to the scene's own background at fallbackIndex.
    private string themeBackgroundLoading;

    private async void PutOnThemeBackground(SceneBackgroundsData sceneBackgrounds,
                                            string id, int fallbackIndex, bool immediate)
    {
        var already = sceneBackgrounds.dressedOutfitBackground?.outfitBackground;
        if (already != null && already.GetId() == id) return;
        // Single-flight per id: a repeat request for the same id while it is loading is dropped.
        if (themeBackgroundLoading == id) return;
        themeBackgroundLoading = id;

        var theme = await IdToAssetStorage.LoadAsset<OutfitBackground>(
            id, sceneBackgrounds.assetStorage);

        // After the await: a newer request, a cleared token, or a swapped scene background set
        // wins, and this result is dropped.
        if (themeBackgroundLoading != id || appData?.sceneData?.sceneBackgroundsData != sceneBackgrounds) return;
        themeBackgroundLoading = null;

        if (theme == null)
        {
            Debug.LogWarning($"[PiPController] theme background '{id}' failed to load; showing the scene's own.");
            SceneBackgroundsController.ChangeActiveBackground(sceneBackgrounds, fallbackIndex, immediate);
            return;
        }

        SceneBackgroundsController.PutOnBackground(sceneBackgrounds, theme, immediate);
    }

    private int ComputePipCameraForWidth(int physicalWidth, float dpi)
    {
        // Examples at scale 1.5: 450 px is 300 DIP, so CAM_FULL_SCREEN; 435 px is 290 DIP, so
        // hold; 400 px is 267 DIP, so CAM_PIP.
        int dipWidth = Mathf.RoundToInt(physicalWidth / Mathf.Max(dpi, 1f));
        if (dipWidth > PIP_CAM_FULL_SCREEN_MIN_W) return CAM_FULL_SCREEN;
        if (dipWidth < PIP_CAM_PIP_MAX_W) return CAM_PIP;
        // Hysteresis band — keep whatever we picked last so the
        // user doesn't see a framing snap when they pause mid-
        // resize. First entry on a fresh session falls into the
        // CAM_PIP branch because lastPipCamera starts at -1.
        return lastPipCamera < 0 ? CAM_PIP : lastPipCamera;
    }

    // Per-frame poll while the PiP window is being dragged-resized.
    // Pure read of the current rect, then SwitchCamera (which
    // itself short-circuits if the index hasn't changed).
    private void PollPipCamera()
    {
        if (hwnd == System.IntPtr.Zero) return;
        if (!WindowsAPI.TryGetWindowRect(hwnd, out RectInt rect)) return;

        float dpi = Mathf.Max(WindowsAPI.GetDpiScale(hwnd), 1f);
        int next = ComputePipCameraForWidth(rect.width, dpi);
        // Compared with lastPipCamera, not the dispatch cache, so an unchanged pick costs nothing.
        if (next == lastPipCamera) return;
        lastPipCamera = next;
        // Width-driven switches are not immediate.
        SwitchCamera(next, false);
    }

    /// <summary>
    /// Constructs the CompactWithBackgroundController lazy-loaded controller used by BeginTransition.
    /// Idempotent.
    /// </summary>
    private void EnsureCompactBgController()
    {
        if (compactBgController != null) return;
        // Parented under this object with a RectTransform; appData is whatever UpdateView last
        // cached.
        var go = new GameObject("CompactWithBackgroundController", typeof(RectTransform));
        go.transform.SetParent(transform, false);
        compactBgController = go.AddComponent<CompactWithBackgroundController>();
        compactBgController.Initialize(appData);
    }
}
