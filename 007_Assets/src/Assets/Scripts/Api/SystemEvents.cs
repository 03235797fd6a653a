/*
 * Watches Windows for changes to display layout, work area, resume from sleep and session lock or
 * unlock, through a hidden tool window, and raises the matching events on the Unity main thread.
 * WndProc only records each message as a volatile flag. Poll, which must be called repeatedly
 * after Init, clears each flag and raises its event. A burst of display flags is merged into one
 * DisplayLayoutChanged by pushing a deadline forward. Shutdown unregisters the session
 * notifications, destroys the window and clears the display, lock and unlock state, so Init can
 * build everything again.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

// Surface the Windows events that move monitors under the
// companion and remove the session (lock screen, sleep, display changes).
public static class WindowsSystemEvents
{
    // Debounce window so a DisplaySettingsChanged storm (plug/unplug) coalesces
    // into one DisplayLayoutChanged.
    private const float SettleDelaySec = 0.5f;
    /// <summary>
    /// Init unregisters this class name before registering it, because Shutdown leaves the class
    /// registered and RegisterClassEx fails for a name that is already registered.
    /// </summary>
    private const string ClassName = "AniMateSystemEvents";

    private const uint WM_DESTROY = 0x0002;
    private const uint WM_SETTINGCHANGE = 0x001A;
    private const uint WM_DISPLAYCHANGE = 0x007E;
    private const uint WM_POWERBROADCAST = 0x0218;
    private const uint WM_WTSSESSION_CHANGE = 0x02B1;

    /// <summary>
    /// Matched against the wParam of WM_SETTINGCHANGE, which carries the SPI code of the setting
    /// that changed.
    /// </summary>
    private const int SPI_SETWORKAREA = 47;          // WM_SETTINGCHANGE SPI id (taskbar move)
    private const int PBT_APMRESUMEAUTOMATIC = 0x0012;
    private const int PBT_APMRESUMESUSPEND = 0x0007;
    private const int WTS_SESSION_LOCK = 0x7;
    private const int WTS_SESSION_UNLOCK = 0x8;
    private const int NOTIFY_FOR_THIS_SESSION = 0;

    /// <summary>
    /// The unchecked cast is needed because 0x80000000 is above int.MaxValue; the bit pattern is
    /// passed through as the style.
    /// </summary>
    private const int WS_POPUP = unchecked((int)0x80000000);
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int DESKTOP_SWITCHDESKTOP = 0x0100;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEX
    {
        public uint cbSize;
        public uint style;
        public IntPtr lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public IntPtr hInstance;
        public IntPtr hIcon;
        public IntPtr hCursor;
        public IntPtr hbrBackground;
        public string lpszMenuName;
        public string lpszClassName;
        public IntPtr hIconSm;
    }

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern ushort RegisterClassEx(ref WNDCLASSEX lpwcx);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool UnregisterClass(string lpClassName, IntPtr hInstance);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateWindowEx(
        int dwExStyle, string lpClassName, string lpWindowName, int dwStyle,
        int x, int y, int nWidth, int nHeight,
        IntPtr hWndParent, IntPtr hMenu, IntPtr hInstance, IntPtr lpParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyWindow(IntPtr hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr DefWindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string lpModuleName);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSRegisterSessionNotification(IntPtr hWnd, int dwFlags);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSUnRegisterSessionNotification(IntPtr hWnd);

    // Secure Desktop probe: cannot open the input desktop while the lock
    // screen, UAC, or a secure-attention screen is active.
    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr OpenInputDesktop(int dwFlags, bool fInherit, int dwDesiredAccess);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseDesktop(IntPtr hDesktop);

    private static IntPtr hwnd = IntPtr.Zero;
    private static WindowsAPI.WndProcDelegate wndProc; // keep the delegate rooted (GC)
    private static bool initialized;
    private static bool sessionNotificationsRegistered;

    /// <summary>
    /// The flags are volatile because WndProc writes them and Poll reads and clears them.
    /// </summary>
    private static volatile bool displayDirty;   // set on the WndProc thread
    private static volatile bool lockPending;
    private static volatile bool unlockPending;
    private static volatile bool resumePending;
    /// <summary>
    /// A value of -1 means no display change is pending; a positive value is the Time.unscaledTime
    /// at which DisplayLayoutChanged fires.
    /// </summary>
    private static float displaySettleAt = -1f;

    public static event Action DisplayLayoutChanged;
    public static event Action SessionLocked;
    public static event Action SessionUnlocked;
    public static event Action SystemResumed;

    /// <summary>
    /// WndProc sets this at once, so it can already be true or false before Poll raises
    /// SessionLocked or SessionUnlocked.
    /// </summary>
    public static bool IsSessionLocked { get; private set; }

    public static void Init()
    {
        // initialized is set before any native call, so a failed CreateWindowEx is not retried by
        // later Init calls.
        if (initialized) return;
        if (!WindowsAPI.IsSupportedRuntime) return;
        initialized = true;

        // Hidden tool window that receives the display/power/session messages.
        IntPtr hInstance = GetModuleHandle(null);
        // The delegate is stored in a static field before its function pointer is taken, so the
        // pointer stays valid after Init returns.
        wndProc = WndProc;
        IntPtr procPtr = Marshal.GetFunctionPointerForDelegate(wndProc);

        UnregisterClass(ClassName, hInstance);
        // Only the size, procedure, instance and class name are set; every other field is left at
        // zero.
        var wc = new WNDCLASSEX
        {
            cbSize = (uint)Marshal.SizeOf<WNDCLASSEX>(),
            lpfnWndProc = procPtr,
            hInstance = hInstance,
            lpszClassName = ClassName
        };
        RegisterClassEx(ref wc);

        hwnd = CreateWindowEx(WS_EX_TOOLWINDOW, ClassName, "", WS_POPUP,
                              0, 0, 0, 0,
                              IntPtr.Zero, IntPtr.Zero, hInstance, IntPtr.Zero);
        if (hwnd == IntPtr.Zero)
        {
            Debug.LogWarning("[SystemEvents] CreateWindowEx failed — display/session notifications unavailable.");
            return;
        }

        // The lock state is read before registering for notifications, so it is correct even if
        // the session locked before Init.
        IsSessionLocked = QueryLockedNow();
        sessionNotificationsRegistered = WTSRegisterSessionNotification(hwnd, NOTIFY_FOR_THIS_SESSION);
        if (!sessionNotificationsRegistered)
            Debug.LogWarning("[SystemEvents] WTSRegisterSessionNotification failed — lock/unlock will not be detected.");

        Debug.Log($"[SystemEvents] Ready (hwnd=0x{hwnd.ToInt64():X}, locked={IsSessionLocked}).");
    }

    public static void Shutdown()
    {
        if (!initialized) return;
        initialized = false;

        if (hwnd != IntPtr.Zero)
        {
            // Notifications are unregistered while the window handle is still valid, before
            // DestroyWindow runs.
            if (sessionNotificationsRegistered)
            {
                WTSUnRegisterSessionNotification(hwnd);
                sessionNotificationsRegistered = false;
            }
            DestroyWindow(hwnd);
            hwnd = IntPtr.Zero;
        }

        displayDirty = false;
        lockPending = false;
        unlockPending = false;
        displaySettleAt = -1f;
    }

    /// <summary>
    /// Drains pending flags, invokes subscribers on the Unity main thread, and
    /// fires DisplayLayoutChanged after the debounce window.
    /// </summary>
    public static void Poll()
    {
        if (!initialized) return;

        // Each flag is cleared before its event is raised, so a flag that WndProc sets again
        // during the callback waits for the next Poll. Within one Poll the order is lock, then
        // unlock, then resume.
        if (lockPending)    { lockPending = false;    Debug.Log("[SystemEvents] Session LOCKED.");    SafeInvoke(SessionLocked, "SessionLocked"); }
        if (unlockPending)  { unlockPending = false;  Debug.Log("[SystemEvents] Session UNLOCKED.");  SafeInvoke(SessionUnlocked, "SessionUnlocked"); }
        if (resumePending)  { resumePending = false;  Debug.Log("[SystemEvents] System RESUMED from sleep."); SafeInvoke(SystemResumed, "SystemResumed"); }

        if (displayDirty)
        {
            displayDirty = false;
            // Worked example: a flag seen at 10.0 sets the deadline to 10.5. Another flag at 10.3
            // moves it to 10.8, so the event fires once, on the first Poll at or after 10.8.
            // Unscaled time keeps Time.timeScale out of this.
            displaySettleAt = Time.unscaledTime + SettleDelaySec;
        }
        // The check for a value above zero skips the -1 value that means nothing is pending.
        if (displaySettleAt > 0f && Time.unscaledTime >= displaySettleAt)
        {
            displaySettleAt = -1f;
            Debug.Log("[SystemEvents] Display layout changed (settled).");
            SafeInvoke(DisplayLayoutChanged, "DisplayLayoutChanged");
        }
    }

    private static void SafeInvoke(Action evt, string name)
    {
        if (evt == null) return;
        // Each subscriber is called inside its own try, so one that throws is logged and the rest
        // still run.
        foreach (Delegate d in evt.GetInvocationList())
        {
            try { ((Action)d).Invoke(); }
            catch (Exception e) { Debug.LogError($"[SystemEvents] {name} subscriber threw: {e}"); }
        }
    }

    // Only sets flags; subscribers are invoked later from Poll().
    private static IntPtr WndProc(IntPtr h, uint msg, IntPtr wParam, IntPtr lParam)
    {
        switch (msg)
        {
            case WM_DISPLAYCHANGE:
                displayDirty = true;
                break;
            case WM_SETTINGCHANGE:
                if (wParam.ToInt64() == SPI_SETWORKAREA) displayDirty = true; // taskbar moved
                break;
            case WM_POWERBROADCAST:
                // Resume also marks the display as changed, so the layout is checked again after
                // waking.
                if (wParam.ToInt32() == PBT_APMRESUMEAUTOMATIC || wParam.ToInt32() == PBT_APMRESUMESUSPEND)
                {
                    displayDirty = true;
                    resumePending = true;
                }
                break;
            case WM_WTSSESSION_CHANGE:
                if (wParam.ToInt32() == WTS_SESSION_LOCK) { IsSessionLocked = true;  lockPending = true; }
                else if (wParam.ToInt32() == WTS_SESSION_UNLOCK) { IsSessionLocked = false; unlockPending = true; }
                break;
            case WM_DESTROY:
                // The handle is cleared here because the window is already being destroyed.
                hwnd = IntPtr.Zero;
                break;
        }
        // Every message, handled or not, is passed on to DefWindowProc.
        return DefWindowProc(h, msg, wParam, lParam);
    }

    private static bool QueryLockedNow()
    {
        IntPtr desktop = OpenInputDesktop(0, false, DESKTOP_SWITCHDESKTOP);
        // If the input desktop cannot be opened, the session counts as locked. This also covers
        // the UAC and secure-attention screens, not only the lock screen.
        if (desktop == IntPtr.Zero) return true;
        CloseDesktop(desktop);
        return false;
    }
}
