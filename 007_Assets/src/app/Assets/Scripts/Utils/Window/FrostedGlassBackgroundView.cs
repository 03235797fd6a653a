using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Window chrome for the borderless desktop window: style hygiene, drag-to-move,
/// alpha-based click-through, rounded corners and resolution bookkeeping.
/// Edge / corner resizing is delegated to <see cref="WindowResizeHandler"/>, and the
/// resize overlay UI to <see cref="CornerResizeOverlay"/>.
/// </summary>
public class FrostedGlassBackgroundView : MonoBehaviour
{
    /// <summary>
    /// Set only once InitSync has resolved a window handle, and cleared in OnDisable. Every
    /// per-frame path returns early while it is false.
    /// </summary>
    public bool IsActive { get; private set; }
    public bool IsDraggingWindow { get; private set; }
    public IntPtr Hwnd { get; private set; }

    // Picture-in-Picture host. When attached, it decides whether the window
    // gets rounded corners and is told when an external resize starts.
    public void SetPipController(PiPController pip)
    {
        pipController = pip;
    }

    [Header("Debug")]
    public bool logDiagnostics = false;

    /// <summary>
    /// These are physical pixels. InitSync overwrites them with the DPI-scaled compact size, and
    /// both resize end and external resizes adopt the new client size.
    /// </summary>
    [Min(1)] public int windowedWidth = 900;
    [Min(1)] public int windowedHeight = 900;

    [Header("Input")]
    public bool enableDragMove = true;

    // Alpha thresholds for the click-through hysteresis: a click-through window
    // turns solid at opaqueThreshold, a solid one turns click-through at
    // transparentThreshold.
    [Range(0f, 1f)] public float transparentThreshold = 0.01f;
    /// <summary>
    /// InitSync raises this to transparentThreshold when it is set lower, so the hysteresis band is
    /// never inverted.
    /// </summary>
    [Range(0f, 1f)] public float opaqueThreshold = 0.03f;

    // Overlay that renders the corner resize affordances.
    public CornerResizeOverlay cornerOverlay;

    private IntPtr hwnd = IntPtr.Zero;
    private readonly WaitForEndOfFrame endOfFrame = new WaitForEndOfFrame();

    private bool isClickThrough;
    private Texture2D alphaReadback1x1;

    // Drag state — manual window move loop.
    private bool pendingDrag;
    private Vector3 mouseDownPos;
    /// <summary>
    /// Unity screen pixels. The check compares squared distances, so it tests against 36.
    /// </summary>
    private const float DRAG_START_DISTANCE_PX = 6f;
    private bool isDragging;
    private Vector2Int dragStartCursorScreenPx;
    private Vector2Int dragStartWindowTopLeftPx;

    private float nextStyleCheckTime;
    private float backgroundAlpha;
    /// <summary>
    /// Starts outside the named modes so that the first UpdateView sees a mode change and runs
    /// ApplyUIModeChange.
    /// </summary>
    private AppData.UIMode lastUIMode = (AppData.UIMode)(-1);

    // Countdown of frames during which the window styles are re-stamped on
    // every frame. Set to a positive value on any resolution change or resize,
    // since the layered/borderless attributes can get dropped during these events.
    private int reapplyFramesRemaining;

    private WindowResizeHandler resizeHandler;
    private PiPController pipController;

    private GameObject transitionOverlayGo;
    private Material transitionQuadMat;

    // Client size observed on the previous tick while IsActive. Used by the
    // external-resize detector to distinguish user-driven DPI/display
    // changes from our own SetResolution calls.
    private Vector2Int lastObservedClientSize = new Vector2Int(0, 0);

    // Consecutive ticks where Screen.width/Height disagrees with the
    // actual client rect. A single mismatched frame is normal during
    // DPI/display handoff; persistent mismatch means the backbuffer
    // is stuck on the old size and must be recreated explicitly.
    private int backbufferMismatchFrames;

    private void Awake()
    {
        IsActive = false;
        IsDraggingWindow = false;
    }

    public void InitSync(AppData appData)
    {
        if (!WindowsAPI.IsSupportedRuntime)
        {
            Debug.Log("[FrostedGlassBG] Skipped — not a supported runtime (Editor or non-Windows).");
            return;
        }

        if (!WindowsAPI.TryGetMainWindowHandle(out hwnd) || hwnd == IntPtr.Zero)
        {
            Debug.LogWarning("[FrostedGlassBG] Failed to resolve window handle.");
            return;
        }
        Hwnd = hwnd;
        Debug.Log($"[FrostedGlassBG] hwnd=0x{hwnd.ToInt64():X}");

        // Start from the compact size, scaled by the monitor's DPI.
        const int COMPACT_WIDTH = 600;
        const int COMPACT_HEIGHT = 800;

        windowedWidth = COMPACT_WIDTH;
        windowedHeight = COMPACT_HEIGHT;
        // Example: a scale of 1.5 turns 600x800 into 900x1200. A scale of 0 or less leaves the
        // compact size unscaled.
        float dpiScale = WindowsAPI.GetDpiScale(hwnd);
        if (dpiScale > 0f)
        {
            windowedWidth = Mathf.RoundToInt(windowedWidth * dpiScale);
            windowedHeight = Mathf.RoundToInt(windowedHeight * dpiScale);
            Debug.Log($"[FrostedGlassBG] DPI scale={dpiScale}, adjusted size={windowedWidth}x{windowedHeight}");
        }

        if (opaqueThreshold < transparentThreshold)
            opaqueThreshold = transparentThreshold;

        WindowsAPI.MakeBorderless(hwnd);
        WindowsAPI.SetDropShadow(hwnd, false);

        // Enable per-pixel alpha BEFORE applying the target resolution —
        // Screen.SetResolution recreates the swapchain, so the layered style
        // needs to be in place beforehand.
        EnablePerPixelTransparencyKeepAlpha(hwnd);
        // When the app boots Hidden, the resize waits for the first mode that is not Hidden;
        // ApplyUIModeChange then applies it.
        if (appData != null && appData.uiMode == AppData.UIMode.Hidden)
        {
            deferredBootResolution = true;
            Debug.Log("[FrostedGlassBG] InitSync deferred SetResolution (uiMode=Hidden at boot)");
        }
        else
        {
            ApplyTargetResolution();
        }
        Debug.Log("[FrostedGlassBG] ForceSceneCamerasToTransparentClear");

        // Target of the per-frame 1x1 ReadPixels in AlphaHitTestLoop. It is allocated once and
        // reused.
        alphaReadback1x1 = new Texture2D(1, 1, TextureFormat.RGBA32, false, true)
        {
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp
        };

        // Create the resize handler and hook its start / end events.
        resizeHandler = gameObject.AddComponent<WindowResizeHandler>();
        resizeHandler.Init(hwnd);
        resizeHandler.OnResizeStart += () =>
        {
            if (hwnd == IntPtr.Zero) return;
            pipController?.OnExternalResizeStart();
            // Opaque modes don't need the layered alpha path, so drop it while
            // the resize drag is running.
            if (IsOpaqueMode(lastUIMode))
            {
                WindowsAPI.DisablePerPixelTransparency(hwnd);
            }
        };
        // w and h arrive in physical pixels and become the new windowed size.
        resizeHandler.OnResizeEnd += (w, h) =>
        {
            windowedWidth = w;
            windowedHeight = h;
            // Sync Unity's FullScreenMode / swap chain to the new client size.
            Screen.SetResolution(w, h, FullScreenMode.Windowed);
            // Allow style re-stamping for a few frames; the swap-chain rebuild after
            // SetResolution can un-apply our layered/topmost flags.
            reapplyFramesRemaining = 5;
            // Persist the resize in logical (DPI-independent) units.
            float dpi = WindowsAPI.GetDpiScale(hwnd);
            if (dpi <= 0f) dpi = 1f;
            // Example: 1350x1800 at a DPI scale of 1.5 is stored as 900x1200.
            int logicalW = Mathf.RoundToInt(w / dpi);
            int logicalH = Mathf.RoundToInt(h / dpi);
            if (resizeHandler.cornerOnly)
            {
                // Compact-mode corner drag updates the Compact size.
                PlayerPrefs.SetInt("Compact_Width", logicalW);
                PlayerPrefs.SetInt("Compact_Height", logicalH);
            }
            else if (lastUIMode == AppData.UIMode.PictureInPicture)
            {
                // PiP resize drag updates the PiP size through AppData.
                var winUi = UnityEngine.Object.FindAnyObjectByType<WindowsUIController>();
                var pipAppData = winUi?.appData;
                if (pipAppData != null)
                {
                    pipAppData.pipWidth = logicalW;
                    pipAppData.pipHeight = logicalH;
                }
            }
        };
        // cornerOverlay must be assigned before InitSync runs.
        resizeHandler.cornersRoot = cornerOverlay.GetComponent<RectTransform>();

        IsActive = true;
        Debug.Log("[FrostedGlassBG] IsActive = true");

        // Re-home the window when a monitor is added/removed/rearranged.
        WindowsSystemEvents.DisplayLayoutChanged += HandleDisplayLayoutChanged;

        // Track the frame on which the render pipeline finished, so the alpha
        // readback only samples a completed frame.
        RenderPipelineManager.endContextRendering += HandleEndContextRendering;

        StartCoroutine(AlphaHitTestLoop());
    }

    void OnDestroy()
    {
        WindowsSystemEvents.DisplayLayoutChanged -= HandleDisplayLayoutChanged;
        RenderPipelineManager.endContextRendering -= HandleEndContextRendering;
    }

    // Latched so we know which frame number the render pipeline finished. -1 until
    // the first render lands.
    private int lastRenderedFrame = -1;
    private void HandleEndContextRendering(ScriptableRenderContext ctx, List<Camera> cameras)
    {
        lastRenderedFrame = Time.frameCount;
    }

    private void OnDisable()
    {
        // Leaves the window catching clicks, so it does not stay click-through once this component
        // stops managing it.
        IsActive = false;
        IsDraggingWindow = false;
        pendingDrag = false;
        isDragging = false;
        CleanupTransitionOverlay();
        if (hwnd != IntPtr.Zero && WindowsAPI.IsSupportedRuntime)
            WindowsAPI.SetClickThrough(hwnd, false);
    }

    /// <summary>
    /// Called every frame by the owner. The mode change runs first, so the resize handler settings
    /// and enableDragMove used below already match the new mode.
    /// </summary>
    public void UpdateView(AppData appData)
    {
        // A missing sceneData counts as fully transparent. Any alpha above 0 keeps the window
        // solid in the hit-test loop.
        backgroundAlpha = appData.sceneData != null ? appData.sceneData.backgroundAlpha : 0f;
        contextMenuOpen = appData.contextMenuOpen;

        if (appData.uiMode != lastUIMode)
        {
            ApplyUIModeChange(appData);
        }

        UpdateDragAndResize();
        UpdateWindow();
        CheckWindowMetricsChanged(appData);
        ApplyPendingOnScreenRevalidate();
    }

    void HandleDisplayLayoutChanged()
    {
        // Defer the EnsureWindowOnScreen + style re-stamp to the next UpdateView so we
        // don't move the window while Unity is still mid-frame.
        pendingOnScreenRevalidate = true;
    }

    // Set by display-layout events; consumed once no drag or resize is running.
    private bool pendingOnScreenRevalidate;

    void ApplyPendingOnScreenRevalidate()
    {
        if (!pendingOnScreenRevalidate) return;
        if (!IsActive || hwnd == IntPtr.Zero) return;
        // While a drag or resize is running, the flag stays set and the check is retried on the
        // next call.
        if (isDragging || resizeHandler != null && resizeHandler.IsResizing) return;

        pendingOnScreenRevalidate = false;
        bool rehomed = WindowsAPI.EnsureWindowOnScreen(hwnd);
        WindowsAPI.TryGetWindowRect(hwnd, out var r);
        Debug.Log($"[FrostedGlassBG] Display-layout revalidate: mode={lastUIMode} rect={r.x},{r.y} " +
            $"{r.width}x{r.height} reHomed={rehomed}");
        if (rehomed)
        {
            // Re-pin styles after moving to another monitor.
            reapplyFramesRemaining = 5;
        }
    }

    // Detects user-driven window changes (DPI drag between monitors, display
    // configuration change) and adopts the new client size. Also re-pushes
    // the resolution when the backbuffer stays out of sync with the client rect.
    void CheckWindowMetricsChanged(AppData appData)
    {
        if (!IsActive || hwnd == IntPtr.Zero) return;
        if (appData.uiMode == AppData.UIMode.Hidden) {
            return;
        }
        if (!WindowsAPI.TryGetClientSize(hwnd, out var clientSz)) return;
        if (clientSz.x <= 0 || clientSz.y <= 0) return;

        bool resizing = resizeHandler != null && resizeHandler.IsResizing;
        bool awaitingReapply = reapplyFramesRemaining > 0;
        // An x of 0 means no size has been recorded yet, so the first observation is only stored.
        bool seeded = lastObservedClientSize.x != 0;

        // While we're resizing, re-stamping or not yet seeded, just track the
        // size so our own changes aren't taken as external ones.
        if (resizing || awaitingReapply || !seeded)
        {
            lastObservedClientSize = clientSz;
            backbufferMismatchFrames = 0;
            return;
        }

        if (clientSz != lastObservedClientSize)
        {
            Debug.Log($"[FrostedGlassBG] Client size changed externally " +
                $"{lastObservedClientSize.x}x{lastObservedClientSize.y} → {clientSz.x}x{clientSz.y} " +
                "(DPI/display change) — adopting + re-stamping styles");
            lastObservedClientSize = clientSz;
            windowedWidth = clientSz.x;
            windowedHeight = clientSz.y;
            reapplyFramesRemaining = 5;
            return;
        }

        // Backbuffer invariant: Unity's screen size must match the client size.
        bool screenMismatch = (Screen.width != clientSz.x || Screen.height != clientSz.y);

        if (!screenMismatch)
        {
            backbufferMismatchFrames = 0;
            return;
        }

        // Demand the mismatch persist across three consecutive ticks before
        // re-pushing SetResolution; one frame of skew is normal.
        backbufferMismatchFrames++;
        // The mismatch must be seen on three consecutive calls. Any matching call resets the count
        // to 0.
        if (backbufferMismatchFrames < 3) return;
        backbufferMismatchFrames = 0;

        Debug.Log($"[FrostedGlassBG] Backbuffer {Screen.width}x{Screen.height} != " +
            $"client {clientSz.x}x{clientSz.y} " +
            "— re-stamping resolution");
        Screen.SetResolution(clientSz.x, clientSz.y, FullScreenMode.Windowed);
        reapplyFramesRemaining = 5;
    }

    void ApplyUIModeChange(AppData appData)
    {
        lastUIMode = appData.uiMode;
        bool isCompact = appData.uiMode == AppData.UIMode.Compact;
        bool isCompactWithBackground = appData.uiMode == AppData.UIMode.CompactWithBackground;
        bool isHolographic = appData.uiMode == AppData.UIMode.Holographic;
        bool isCompactOrCWB = isCompactWithBackground || isHolographic;
        bool isCompactView = isCompact || isCompactOrCWB;
        bool isHidden = appData.uiMode == AppData.UIMode.Hidden;
        bool isOnboardingRight = appData.uiMode == AppData.UIMode.OnboardingRight;
        bool isPictureInPicture = appData.uiMode == AppData.UIMode.PictureInPicture;
        bool isFullScreen = appData.uiMode == AppData.UIMode.FullScreen;

        if (!IsActive || hwnd == IntPtr.Zero) return;

        // First mode transition out of Hidden → now that the transparency
        // path is set up AND the UIMode is known, apply the target size.
        if (deferredBootResolution && !isHidden)
        {
            deferredBootResolution = false;
            Debug.Log("[FrostedGlassBG] Applying deferred SetResolution (first transition out of Hidden)");
            ApplyTargetResolution();
        }

        // The native resizable frame stays off in every mode; edge and corner resizing comes only
        // from the handler.
        resizeHandler.enabled = false;
        WindowsAPI.SetResizable(hwnd, false);

        resizeHandler.enabled = isPictureInPicture || isCompactView;
        resizeHandler.cornerOnly = isCompact;

        // Aspect limits for the corner resize, per mode.
        if (isPictureInPicture) {
            // Equal minimum and maximum pin PiP to a single 2/3 aspect.
            resizeHandler.minAspect = 2f / 3f;
            resizeHandler.maxAspect = 2f / 3f;
        } else if (isCompactOrCWB) {
            resizeHandler.minAspect = 0.5f;
            resizeHandler.maxAspect = 0f;
        } else {
            resizeHandler.minAspect = 0f;
            resizeHandler.maxAspect = 0f;
        }

        // Adjust resize parameters based on UI mode
        resizeHandler.edgeZonePx = isCompactOrCWB || isPictureInPicture ? 16 : 8;

        resizeHandler.cornerRadius = isCompactOrCWB || isPictureInPicture ? 24 : 0;

        // Drag-to-move is off in Hidden, OnboardingRight and FullScreen.
        enableDragMove = !isHidden && !isOnboardingRight && !isFullScreen;
    }

    void UpdateWindow()
    {
        if (!IsActive) return;

        if (reapplyFramesRemaining > 0)
        {
            // Re-stamp the window styles for a few frames after a resolution change.
            if (hwnd == IntPtr.Zero) return;

            // A value of 5 gives five re-stamp passes, and the final-pass checks below run on the
            // fifth.
            reapplyFramesRemaining--;

            // Re-apply the borderless window style on every re-stamp pass;
            // re-applying is idempotent and harmless.
            WindowsAPI.MakeBorderless(hwnd);

            WindowsAPI.SetDropShadow(hwnd, false);

            if (IsOpaqueMode(lastUIMode))
            {
                WindowsAPI.DisablePerPixelTransparency(hwnd);
            }
            else
            {
                EnablePerPixelTransparencyKeepAlpha(hwnd);
            }

            // Rounded corners when the PiP controller asks for them, or by mode
            // when no PiP controller is attached.
            var controller = UnityEngine.Object.FindAnyObjectByType<WindowsUIController>();
            var wantsRounded = pipController != null
                ? pipController.WantsRoundedCorners()
                : IsRoundedCornerMode(lastUIMode);
            if (wantsRounded)
            {
                // 24 matches the handler's cornerRadius in the rounded modes.
                WindowsAPI.SetRoundedCornersExact(hwnd, 24);
            }
            else
            {
                WindowsAPI.ClearWindowRegion(hwnd);
                WindowsAPI.SetRoundedCorners(hwnd, false);
            }

            // Let the Electron UI know the current window handle.
            controller?.ElectronUI?.SendUnityHwnd();

            // After the re-stamp window completes, make sure the window is on a
            // monitor, has the target size and is still topmost.
            if (reapplyFramesRemaining == 0)
            {
                WindowsAPI.EnsureWindowOnScreen(hwnd);
                if (WindowsAPI.TryGetWindowRect(hwnd, out var wRect))
                {
                    // Pin the window back to the target size if it drifted.
                    int targetW = Mathf.Max(1, windowedWidth);
                    int targetH = Mathf.Max(1, windowedHeight);
                    if (wRect.width != targetW || wRect.height != targetH)
                    {
                        // Only the size is reset; the current position is kept.
                        WindowsAPI.SetWindowRect(hwnd, wRect.x, wRect.y, targetW, targetH);
                    }
                }
                if (WindowsAPI.IsVisible(hwnd))
                {
                    WindowsAPI.ReassertTopmost(hwnd);
                }
            }
        }
    }

    void UpdateDragAndResize()
    {
        if (!IsActive || hwnd == IntPtr.Zero) return;

        UpdateCornerOverlay();

        // Active drag owns the window.
        if (isDragging)
        {
            // Click-through is forced off while a drag is live: leaving it on
            // while the window moves out from under the cursor would route
            // input to whatever lies beneath the window.
            SetClickThrough(false);
            // While dragging, the style check, resize and pending-drag logic are skipped.
            UpdateActiveDrag();
            return;
        }

        if (!enableDragMove)
        {
            return;
        }

        CheckAndReapplyStyles();
        UpdateResize();

        // A running resize takes priority over starting a drag.
        if (resizeHandler.IsResizing) return;

        if (isClickThrough)
        {
            // Dropping the pending drag here stops a press from a solid phase turning into a drag
            // after the window became click-through.
            pendingDrag = false;
            return;
        }

        UpdatePendingDrag();
    }

    void UpdateActiveDrag()
    {
        const int VK_LBUTTON = 0x01;
        bool mouseDown = WindowsAPI.IsVkDown(VK_LBUTTON);
        // The drag ends as soon as the left button is up; the window stays where it was last
        // moved.
        if (!mouseDown)
        {
            isDragging = false;
            IsDraggingWindow = false;
            return;
        }

        Vector2Int cur;
        // If the cursor position cannot be read, the window is left in place this frame.
        if (!WindowsAPI.TryGetCursorScreenPos(out cur)) return;
        // The position is absolute from the drag start, so no error builds up. Example: window at
        // (100,100) and cursor moving from (500,400) to (530,390) puts the window at (130,90).
        Vector2Int delta = cur - dragStartCursorScreenPx;
        WindowsAPI.SetWindowTopLeft(hwnd,
            dragStartWindowTopLeftPx.x + delta.x,
            dragStartWindowTopLeftPx.y + delta.y);
    }

    void CheckAndReapplyStyles()
    {
        // Don't reapply windowed mode while a resize is in flight.
        if (resizeHandler.IsResizing) return;

        // Periodically make sure the window is still windowed and borderless.
        if (Time.unscaledTime >= nextStyleCheckTime)
        {
            // Unscaled time, so the 0.5 s interval ignores Time.timeScale.
            nextStyleCheckTime = Time.unscaledTime + 0.5f;
            EnsureWindowedMode();
            if (!WindowsAPI.HasBorderlessStyle(hwnd))
            {
                ReapplyWindowStyles();
            }
        }
    }

    void UpdateResize()
    {
        // Compact mode locks corner resizing unless a context menu is open.
        bool lockResize = lastUIMode == AppData.UIMode.Compact;
        bool hoverForResize = resizeHandler.enabled && (!lockResize || contextMenuOpen);
        // True means the handler has taken the input, so the window is made solid and any pending
        // drag is dropped.
        if (resizeHandler.UpdateResize(hoverForResize, isDragging))
        {
            SetClickThrough(false);
            pendingDrag = false;
        }
    }

    void UpdateCornerOverlay()
    {
        if (cornerOverlay != null)
        {
            cornerOverlay.UpdateView(
                resizeHandler.HoveredCorner,
                resizeHandler.IsResizing,
                lastUIMode == AppData.UIMode.Compact,
                contextMenuOpen);
        }
    }

    void UpdatePendingDrag()
    {
        if (Input.GetMouseButtonDown(0))
        {
            // No drag starts while the window covers its monitor.
            if (IsWindowEffectivelyFullscreen()) return;
            pendingDrag = true;
            mouseDownPos = Input.mousePosition;
        }
        if (Input.GetMouseButtonUp(0))
        {
            pendingDrag = false;
        }

        if (pendingDrag && Input.GetMouseButton(0))
        {
            var mousePos = Input.mousePosition;
            // Only the distance matters, so Unity's bottom-left origin is irrelevant here.
            var deltaPx = (mousePos - mouseDownPos).sqrMagnitude;
            if (deltaPx >= DRAG_START_DISTANCE_PX * DRAG_START_DISTANCE_PX)
            {
                pendingDrag = false;
                // Leaves fullscreen before the starting window rect is captured.
                EnsureWindowedMode();
                StartManualDrag();
            }
        }
    }

    // Drag is blocked while the window covers its whole monitor: the window
    // rect coincides with the monitor's work area or full bounds within
    // pixel tolerance.
    bool IsWindowEffectivelyFullscreen()
    {
        if (!WindowsAPI.TryGetWindowRect(hwnd, out var r)) return false;
        // The window's center point picks the monitor that is compared against.
        var center = new Vector2Int(r.x + r.width / 2, r.y + r.height / 2);

        bool Covers(RectInt m)
            => Mathf.Abs(r.x - m.x) <= 2 && Mathf.Abs(r.y - m.y) <= 2
            && Mathf.Abs(r.width - m.width) <= 4 && Mathf.Abs(r.height - m.height) <= 4;

        if (WindowsAPI.TryGetMonitorWorkArea(center, out var work) && Covers(work)) return true;
        return WindowsAPI.TryGetMonitorRect(center, out var mon) && Covers(mon);
    }

    void StartManualDrag()
    {
        // If either read fails, no drag starts; pendingDrag was already cleared by the caller.
        if (!WindowsAPI.TryGetCursorScreenPos(out dragStartCursorScreenPx)) return;
        if (!WindowsAPI.TryGetWindowRect(hwnd, out var r)) return;
        dragStartWindowTopLeftPx = new Vector2Int(r.x, r.y);
        isDragging = true;
        IsDraggingWindow = true;
    }

    Texture2D TryCaptureDesktop()
    {
        if (!WindowsAPI.TryCaptureDesktopBehindWindow(hwnd, out var data, out var w, out var h))
            return null;

        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false, false);
        tex.LoadRawTextureData(data);
        tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        return tex;
    }

    void CreateDesktopQuad(Texture2D tex)
    {
        var mainCam = Camera.main;
        if (mainCam == null) return;

        // Shift the projection off-center.
        mainCam.ResetProjectionMatrix();
        var proj = mainCam.projectionMatrix;
        proj[0, 2] = 0.45f;
        mainCam.projectionMatrix = proj;

        float dist = Mathf.Min(mainCam.farClipPlane * 0.9f, 100f);

        // Unproject screen corners to world space so the quad fills the entire viewport.
        var earlyA = mainCam.ScreenToWorldPoint(new Vector3(0f, 0f, dist));
        var earlyB = mainCam.ScreenToWorldPoint(new Vector3(Screen.width, 0f, dist));
        var earlyC = mainCam.ScreenToWorldPoint(new Vector3(0f, Screen.height, dist));
        var earlyD = mainCam.ScreenToWorldPoint(new Vector3(Screen.width, Screen.height, dist));

        // Convert to camera local space.
        var camT = mainCam.transform;
        var lA = camT.InverseTransformPoint(earlyA);
        var lB = camT.InverseTransformPoint(earlyB);
        var lC = camT.InverseTransformPoint(earlyC);
        var lD = camT.InverseTransformPoint(earlyD);

        transitionOverlayGo = new GameObject("DesktopQuad");
        transitionOverlayGo.transform.SetParent(camT, false);

        var mesh = new Mesh();
        mesh.vertices = new Vector3[] { lA, lB, lC, lD };
        mesh.uv = new Vector2[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3 };

        transitionOverlayGo.AddComponent<MeshFilter>().mesh = mesh;
        transitionQuadMat = new Material(Shader.Find("Sprites/Default"));
        transitionQuadMat.mainTexture = tex;
        transitionQuadMat.color = Color.white;
        var mr = transitionOverlayGo.AddComponent<MeshRenderer>();
        mr.material = transitionQuadMat;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
    }

    void CleanupTransitionOverlay()
    {
        if (transitionOverlayGo != null)
        {
            Destroy(transitionOverlayGo);
            transitionOverlayGo = null;
        }
        if (transitionQuadMat != null)
        {
            Destroy(transitionQuadMat);
            transitionQuadMat = null;
        }
    }

    System.Collections.IEnumerator AlphaHitTestLoop()
    {
        while (true)
        {
            // Waiting for the end of the frame lets ReadPixels read the finished backbuffer.
            yield return endOfFrame;
            if (!IsActive) continue;
            if (hwnd == IntPtr.Zero) continue;

            // Hidden and OnboardingRight always pass clicks through; PiP, a
            // visible background, drags and resizes always catch them.
            if (lastUIMode == AppData.UIMode.Hidden || lastUIMode == AppData.UIMode.OnboardingRight)
            {
                SetClickThrough(true);
                continue;
            }
            else if (lastUIMode == AppData.UIMode.PictureInPicture ||
                     backgroundAlpha > 0f)
            {
                SetClickThrough(false);
                continue;
            }
            else if (isDragging || resizeHandler.IsResizing || resizeHandler.HoveredCorner >= 0)
            {
                SetClickThrough(false);
                continue;
            }

            // When the cursor or client size is unknown, or the client area is empty, the window
            // falls back to click-through.
            if (!WindowsAPI.TryGetCursorClientPos(hwnd, out Vector2Int cursorClientPos) ||
                !WindowsAPI.TryGetClientSize(hwnd, out Vector2Int clientSize) ||
                clientSize.x <= 0 || clientSize.y <= 0)
            {
                SetClickThrough(true);
                continue;
            }

            // Cursor outside the client rect → click-through.
            bool inside = cursorClientPos.x >= 0 && cursorClientPos.y >= 0 &&
                          cursorClientPos.x < clientSize.x && cursorClientPos.y < clientSize.y;

            if (!inside || Screen.width <= 0 || Screen.height <= 0)
            {
                SetClickThrough(true);
                continue;
            }

            // Cursor client → backbuffer coords, y-flipped, sampling the pixel center.
            int mx = Mathf.Clamp(
                Mathf.FloorToInt((cursorClientPos.x + 0.5f) / clientSize.x * Screen.width),
                0, Screen.width - 1);
            int my = Mathf.Clamp(
                Mathf.FloorToInt((clientSize.y - (cursorClientPos.y + 0.5f)) / clientSize.y * Screen.height),
                0, Screen.height - 1);

            // Only read once the render pipeline has finished this frame.
            if (lastRenderedFrame >= 0 && lastRenderedFrame != Time.frameCount)
            {
                continue;
            }

            float sampledAlpha;
            try
            {
                alphaReadback1x1.ReadPixels(new Rect(mx, my, 1, 1), 0, 0, false);
                alphaReadback1x1.Apply(updateMipmaps: false, makeNoLongerReadable: false);
                sampledAlpha = alphaReadback1x1.GetPixel(0, 0).a;
            }
            catch (Exception e)
            {
                if (logDiagnostics) Debug.LogWarning($"[FrostedGlassBG] Alpha readback failed: {e.Message}");
                // When the readback fails, the window catches clicks, so input is not passed
                // through by mistake.
                SetClickThrough(false);
                continue;
            }

            // Hysteresis between the transparent and opaque thresholds so
            // edge pixels don't make the state flicker.
            bool press = isClickThrough;
            // Example: with thresholds of 0.01 and 0.03, a sampled alpha of 0.02 keeps whichever
            // state is current.
            if (isClickThrough)
            {
                if (sampledAlpha >= opaqueThreshold) press = false;
            }
            else
            {
                if (sampledAlpha <= transparentThreshold) press = true;
            }
            SetClickThrough(press);
        }
    }

    void SetClickThrough(bool clickThrough)
    {
        // The native style is only touched when the state actually changes.
        if (clickThrough == isClickThrough) return;
        isClickThrough = clickThrough;
        WindowsAPI.SetClickThrough(hwnd, clickThrough);
    }

    void ReapplyWindowStyles()
    {
        if (hwnd == IntPtr.Zero) return;
        WindowsAPI.MakeBorderless(hwnd);
        WindowsAPI.SetDropShadow(hwnd, false);
        if (IsOpaqueMode(lastUIMode))
        {
            WindowsAPI.DisablePerPixelTransparency(hwnd);
        }
        else
        {
            EnablePerPixelTransparencyKeepAlpha(hwnd);
        }
    }

    // Enables per-pixel alpha while preserving whatever whole-window alpha is
    // currently set on the window, so re-applying never clobbers a fade.
    void EnablePerPixelTransparencyKeepAlpha(IntPtr hwnd)
    {
        if (!WindowsAPI.TryGetWindowAlpha(hwnd, out var alpha))
        {
            Debug.Log("[FrostedGlassBG] Window alpha unreadable — stamping fully opaque (255).");
            alpha = 255;
        }
        WindowsAPI.EnablePerPixelTransparency(hwnd, alpha);
    }

    private static bool IsOpaqueMode(AppData.UIMode mode) =>
        mode == AppData.UIMode.PictureInPicture || mode == AppData.UIMode.CompactWithBackground ||
        mode == AppData.UIMode.Holographic;

    // The rounded-corner modes are the opaque modes.
    private static bool IsRoundedCornerMode(AppData.UIMode mode) =>
        mode == AppData.UIMode.PictureInPicture || mode == AppData.UIMode.CompactWithBackground ||
        mode == AppData.UIMode.Holographic;

    void EnsureWindowedMode()
    {
        int targetW = Mathf.Max(1, windowedWidth);
        int targetH = Mathf.Max(1, windowedHeight);

        // Only resets when Unity is not already in windowed mode; a windowed size mismatch is left
        // alone here.
        if (Screen.fullScreen || Screen.fullScreenMode != FullScreenMode.Windowed)
        {
            Screen.SetResolution(targetW, targetH, FullScreenMode.Windowed);
            WindowsAPI.RestoreWindow(hwnd);
            reapplyFramesRemaining = 5;
        }
        // The window rect is not checked here; the once-per-transition clamp
        // inside UpdateWindow handles size drift.
    }

    void ApplyTargetResolution()
    {
        int targetW = Mathf.Max(1, windowedWidth);
        int targetH = Mathf.Max(1, windowedHeight);

        Debug.Log($"[FrostedGlassBG] SetResolution {targetW}x{targetH} " +
            $"(current: {Screen.width}x{Screen.height}, fullScreen={Screen.fullScreen})");

        // SetResolution runs only when mode or size differs, but RestoreWindow and the five-frame
        // re-stamp always run.
        if (Screen.fullScreen || Screen.fullScreenMode != FullScreenMode.Windowed
            || Screen.width != targetW || Screen.height != targetH)
        {
            Screen.SetResolution(targetW, targetH, FullScreenMode.Windowed);
        }
        WindowsAPI.RestoreWindow(hwnd);
        reapplyFramesRemaining = 5;
    }

    // Deferred initial SetResolution — set when InitSync detected hidden-mode
    // boot, consumed on first UIMode change out of Hidden.
    bool deferredBootResolution;

    // True while a context menu is open. Taken from AppData in UpdateView;
    // it allows corner resize in Compact mode and is passed to the overlay.
    bool contextMenuOpen;
}
