/*
 * While active, a left double-click outside UI elements switches the main window between filling
 * its monitor's work area and its saved windowed rect. The overlay's button, created lazily on the
 * first OnEnter, calls the same toggle. OnExit and an external resize drop the maximized state and
 * the saved rect. SavedWindowedRect then returns the caller's fallback. Initialize must supply
 * AppData, or the toggle returns early.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Controls for background mode: maximize/restore the app window.
/// </summary>
public class CompactWithBackgroundController : MonoBehaviour
{
    private AppData appData;
    private WindowControlsOverlayView controlsOverlay;

    private bool isActive;
    private bool maximized;
    /// <summary>
    /// This is the window rect captured just before maximizing; it is meaningful only while
    /// restoreRectValid is true.
    /// </summary>
    private RectInt restoreRect;
    private bool restoreRectValid;
    /// <summary>
    /// A value of -1 means no first click is pending.
    /// </summary>
    private float lastLeftClickTime = -1f;
    private Vector2 lastLeftClickPos;
    private const int ROUND_RADIUS = 24;
    private const float DOUBLE_CLICK_WINDOW_S = 0.4f;
    private const float DOUBLE_CLICK_MAX_DRIFT_PX = 6f;

    public bool IsMaximized => maximized;

    public void Initialize(AppData appData)
    {
        this.appData = appData;
    }

    public void OnEnter()
    {
        EnsureOverlay();

        if (controlsOverlay != null)
        {
            controlsOverlay.gameObject.SetActive(true);
        }

        isActive = true;
    }

    public void OnExit()
    {
        isActive = false;
        // Only the state is reset here; the window itself is not resized back.
        maximized = false;
        restoreRectValid = false;

        if (controlsOverlay != null)
        {
            controlsOverlay.SetMaximizedState(false);
            controlsOverlay.gameObject.SetActive(false);
        }
    }

    public void OnExternalResizeStart()
    {
        if (!isActive || !maximized)
        {
            return;
        }

        // A manual resize ends the maximized state, so the next toggle captures the new size
        // instead of snapping back to the old rect.
        maximized = false;
        restoreRectValid = false;

        if (controlsOverlay != null)
        {
            controlsOverlay.SetMaximizedState(false);
        }
    }

    /// <summary>
    /// The pre-maximize rect is returned only while maximized with a captured rect; otherwise the
    /// fallback is returned.
    /// </summary>
    public RectInt SavedWindowedRect(RectInt fallback)
    {
        if (!maximized || !restoreRectValid)
        {
            return fallback;
        }

        return restoreRect;
    }

    // ===========================================
    // lifecycle + input
    // ===========================================

    private void Update()
    {
        if (!isActive)
        {
            return;
        }

        UpdateDoubleClickToggleMaximize();
    }

    private void UpdateDoubleClickToggleMaximize()
    {
        // left-click (mouse down)
        if (!Input.GetMouseButtonDown(0))
        {
            return;
        }

        // clicks on UI elements never count toward a double-click
        if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject())
        {
            // Resetting here means a UI click between two clicks breaks the pair.
            lastLeftClickTime = -1f;
            return;
        }

        // Unscaled time keeps the double-click window independent of Time.timeScale.
        float now = Time.unscaledTime;
        Vector2 pos = Input.mousePosition;

        // does the second click occur within the double-click window (time)
        if (lastLeftClickTime > 0f && (now - lastLeftClickTime) <= DOUBLE_CLICK_WINDOW_S)
        {
            // check for the second click in a double-click (position)
            if ((pos - lastLeftClickPos).sqrMagnitude <= DOUBLE_CLICK_MAX_DRIFT_PX * DOUBLE_CLICK_MAX_DRIFT_PX)
            {
                // For example, a first click at t=1.00 at (100,100) and a second at t=1.30 at
                // (104,103) toggle: 0.30 ≤ 0.4 seconds, and the drift squared is 16+9=25 ≤ 36.
                ToggleMaximize();
                // The pending click is cleared so that a third quick click starts a new pair
                // instead of toggling again.
                lastLeftClickTime = -1f;
                return;
            }
        }

        // otherwise treat this click as the first of a possible double-click
        lastLeftClickTime = now;
        // A second click that comes too late or lands too far away becomes the new first click.
        lastLeftClickPos = pos;
    }

    // ===========================================
    // window control
    // ===========================================

    private void ToggleMaximize()
    {
        if (appData == null)
        {
            return;
        }

        if (!WindowsAPI.TryGetMainWindowHandle(out IntPtr handle))
        {
            return;
        }

        if (!maximized)
        {
            // If the rect can't be read, the state still becomes maximized with no resize and no
            // new restore rect.
            if (WindowsAPI.TryGetWindowRect(handle, out RectInt currentRect))
            {
                restoreRect = currentRect;
                restoreRectValid = true;

                // The rect's center picks the monitor; for example, x=100, y=50, w=800, h=600
                // gives (500,350).
                Vector2Int center = new Vector2Int(
                    currentRect.x + (currentRect.width / 2),
                    currentRect.y + (currentRect.height / 2)
                );

                if (WindowsAPI.TryGetMonitorWorkArea(center, out RectInt workArea))
                {
                    // The window fills the work area rather than the full monitor bounds.
                    WindowsAPI.SetWindowRect(handle, workArea.x, workArea.y, workArea.width, workArea.height);
                }
            }

            maximized = true;
        }
        else if (restoreRectValid)
        {
            WindowsAPI.SetWindowRect(
                handle,
                restoreRect.x,
                restoreRect.y,
                restoreRect.width,
                restoreRect.height
            );
            maximized = false;
        }

        // Corner styling follows the final state, even when the toggle changed nothing.
        if (maximized)
        {
            WindowsAPI.ClearWindowRegion(handle);
            WindowsAPI.SetRoundedCorners(handle, false);
        }
        else
        {
            // A windowed window gets 24-pixel rounded corners; a maximized one has its region
            // cleared and rounding turned off.
            WindowsAPI.SetRoundedCornersExact(handle, ROUND_RADIUS);
        }

        if (controlsOverlay != null)
        {
            controlsOverlay.SetMaximizedState(maximized);
        }
    }

    // ===========================================
    // allocation
    // ===========================================

    private void EnsureOverlay()
    {
        if (controlsOverlay != null)
        {
            return;
        }
        GameObject overlayObject = new GameObject("WindowControlsOverlay", typeof(RectTransform));
        // Parenting without keeping the world position places the overlay in this object's local
        // UI layout.
        overlayObject.transform.SetParent(transform, false);

        controlsOverlay = overlayObject.AddComponent<WindowControlsOverlayView>();
        // The overlay's button shares the double-click toggle.
        controlsOverlay.Initialize(() => ToggleMaximize());
    }
}
