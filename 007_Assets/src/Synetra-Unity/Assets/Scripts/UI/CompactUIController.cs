/*
 * Each frame, UpdateView restores the picture-in-picture size from PlayerPrefs once and saves it
 * when the app leaves that mode. It shows the canvas only in the Compact, CompactWithBackground
 * and Holographic modes. While visible, a right-click asks the connected Electron UI to show its
 * context menu at the cursor. Initialize must run before UpdateView, because UpdateView uses
 * canvasGroup without a null check.
 */
using System;
using UnityEngine;

/// <summary>
/// Drives the compact UI canvas: toggles its visibility for the compact modes,
/// persists the PiP window size and opens the external context menu on right-click.
/// </summary>
public sealed class CompactUIController : MonoBehaviour
{
    // ===========================================
    // variables (serialized fields, then private instance)
    // ===========================================

    public CornerResizeOverlay resizeCornersOverlay;

    private Canvas canvas;
    private CanvasGroup canvasGroup;
    private bool initialized;
    private bool wasVisible;
    private bool pipSizeLoaded;            // restored PiP bounds from PlayerPrefs on first update
    private AppData.UIMode prevUIMode;     // remembered so we can persist PiP size on exit
    private Action onStartSpeaking;
    private Action onStopSpeaking;
    private Action onEnterPiP;
    private Action<KeyCode, KeyCode> onPTTKeyChanged;
    private Action<string> onMicChanged;
    private Action<string> onSpeakerChanged;
    private Action onLogout;
    private Action onRecharge;

    // ===========================================
    // initialization + callbacks
    // ===========================================

    public void Initialize()
    {
        canvas = GetComponent<Canvas>();
        canvasGroup = GetComponent<CanvasGroup>();
        if (canvasGroup == null) canvasGroup = gameObject.AddComponent<CanvasGroup>();
        // The component lookups run on every call; only the log line below is guarded by
        // initialized.
        if (initialized) return;
        initialized = true;
        Debug.Log("[CompactUI] Initialized.");
    }

    public void SetCallbacks(Action micDown, Action micUp, Action enterPiP = null)
    {
        onStartSpeaking = micDown;
        onStopSpeaking = micUp;
        onEnterPiP = enterPiP;
    }

    public void SetSettingsCallbacks(Action<KeyCode, KeyCode> pttChanged, Action<string> micChanged, Action<string> speakerChanged, Action logout = null, Action recharge = null)
    {
        onPTTKeyChanged = pttChanged;
        onMicChanged = micChanged;
        onSpeakerChanged = speakerChanged;
        onLogout = logout;
        onRecharge = recharge;
    }

    // ===========================================
    // public (UpdateView)
    // ===========================================

    public void UpdateView(AppData appData)
    {
        // The first call overwrites whatever size AppData holds with the stored values, or with
        // 200 by 300 when nothing was saved.
        if (!pipSizeLoaded)
        {
            appData.pipWidth = PlayerPrefs.GetInt("PiP_Width", 200);
            appData.pipHeight = PlayerPrefs.GetInt("PiP_Height", 300);
            pipSizeLoaded = true;
        }
        // The size is saved only on the frame that leaves PiP. For example, PiP last frame and
        // Compact now writes once; on the next frame prevUIMode is Compact, so nothing more is
        // written.
        if (prevUIMode == AppData.UIMode.PictureInPicture && appData.uiMode != prevUIMode)
        {
            PlayerPrefs.SetInt("PiP_Width", appData.pipWidth);
            PlayerPrefs.SetInt("PiP_Height", appData.pipHeight);
        }
        prevUIMode = appData.uiMode;

        bool visible = appData.uiMode == AppData.UIMode.Compact
            || appData.uiMode == AppData.UIMode.CompactWithBackground
            || appData.uiMode == AppData.UIMode.Holographic;
        // wasVisible starts false, so an invisible mode on the first frame leaves the canvas
        // untouched. After that, the canvas is changed only on a change of visibility.
        if (visible != wasVisible)
        {
            wasVisible = visible;
            // Disabling raycast blocking together with the canvas keeps a hidden compact UI from
            // catching clicks.
            if (canvas != null) canvas.enabled = visible;
            canvasGroup.interactable = visible;
            canvasGroup.blocksRaycasts = visible;
        }
        if (!visible) return;

        if (Input.GetMouseButtonDown(1))
        {
            OpenContextMenu(appData);
        }
    }

    // ===========================================
    // context menu
    // ===========================================

    private void OpenContextMenu(AppData appData)
    {
        // The owner is found by a scene search on each right-click. If it is missing, disconnected
        // or the cursor position can't be read, the click is dropped.
        WindowsUIController owner = FindAnyObjectByType<WindowsUIController>();
        ElectronProcessManager electronUI = owner != null ? owner.ElectronUI : null;
        if (electronUI != null && electronUI.IsConnected && WindowsAPI.TryGetCursorScreenPos(out Vector2Int cursorPos))
        {
            // The cursor position comes from the Windows API in screen coordinates, not from
            // Unity's bottom-left mouse coordinates.
            electronUI.SendShowContextMenu(cursorPos.x, cursorPos.y);
        }
    }

    public void OpenSettingsWindow(AppData appData)
    {
        ElectronProcessManager electronUI = null;
        WindowsUIController owner = FindAnyObjectByType<WindowsUIController>();
        if (owner != null) electronUI = owner.ElectronUI;
        // This does nothing when there is no owner or the Electron UI is not connected.
        if (electronUI != null && electronUI.IsConnected)
        {
            electronUI.SendShowSettings();
        }
    }

}
