using System;
using UnityEngine;

/// <summary>
/// Owns the app's Windows tray icon: tags the main window with the app's
/// AUMID, creates the icon and routes its clicks.
///   - left click  -> show the main window (during onboarding, re-send
///                    the UI mode to Electron instead)
///   - right click -> Electron context menu (during onboarding, same as
///                    left click)
/// </summary>
public class SystemTrayIcon : MonoBehaviour
{
    public Action onStartSpeaking;

    public Action onStopSpeaking;

    public Action onOpenSettings;

    public Action onQuit;

    public Action<string> onSubmitText;
    /// <summary>
    /// When null, the onboarding checks fail and clicks take the normal paths.
    /// </summary>
    public AppData appData;

    private bool initialized;

    private void Start()
    {
        // On failure, initialized stays false: no icon is created, Update does nothing, and Start
        // is not retried.
        bool foundWindow = WindowsAPI.TryGetMainTopLevelWindowHandle(out nint h);

        if (!foundWindow)
        {
            return;
        }

        // App identity for the window, shared by the tray icon.
        WindowsAPI.SetWindowAppUserModelId(h, "RaldaBex.Animate");
        // Tray add.
        WindowsAPI.CreateTrayIcon(h, "Animates");
        initialized = true;
    }

    private void OnApplicationQuit()
    {
        // Eager destroy; the OS would clean it up on process exit
        // anyway, but an explicit delete lets the icon disappear
        // deterministically instead of lingering as a ghost until the
        // next tray refresh.
        WindowsAPI.DestroyTrayIcon();
    }

    private void OnDestroy()
    {
        // Also runs when Start created no icon, and on a normal quit after OnApplicationQuit has
        // already destroyed it.
        WindowsAPI.DestroyTrayIcon();
    }

    private void Update()
    {
        if (!initialized) return;

        // Drain captured tray events and forward them.
        WindowsAPI.PumpTrayMessages();

        if (WindowsAPI.TrayGotLeftClick)
        {
            // Flags are cleared before handling, so each click is handled exactly once.
            WindowsAPI.TrayGotLeftClick = false;
            HandleTrayActivation();
        }
        if (WindowsAPI.TrayGotRightClick)
        {
            WindowsAPI.TrayGotRightClick = false;
            // During onboarding, right click behaves like left click.
            if (appData != null && IsOnboardingMode(appData.uiMode))
            {
                HandleTrayActivation();
                return;
            }
            // Opens at the tray click position rather than the current cursor.
            OpenContextMenu(WindowsAPI.TrayClickX, WindowsAPI.TrayClickY);
        }
    }

    // Tray right-click → Electron context menu. Gated by
    // ElectronUI.IsConnected so Electron-less flows still work.
    private void OpenContextMenu(int screenX, int screenY)
    {
        ElectronProcessManager electron = FindAnyObjectByType<WindowsUIController>()?.ElectronUI;
        if (electron != null && electron.IsConnected)
        {
            electron.SendShowContextMenu(screenX, screenY);
        }
    }
    private void HandleTrayActivation()
    {
        // During onboarding, re-send the current UI mode to Electron.
        // All other modes show the main window.
        if (appData != null && IsOnboardingMode(appData.uiMode))
        {
            ElectronProcessManager electron = FindAnyObjectByType<WindowsUIController>()?.ElectronUI;
            if (electron != null && electron.IsConnected)
            {
                // Electron receives the mode as its token string, not the enum.
                electron.SendUiMode(WindowsUIController.ElectronModeToken(appData.uiMode));
            }

            return;
        }

        // Shown only outside onboarding.
        WindowsAPI.ShowMainWindow();
    }

    private static bool IsOnboardingMode(AppData.UIMode mode)
        => mode == AppData.UIMode.PreOnboarding || mode == AppData.UIMode.OnboardingRight;
}
