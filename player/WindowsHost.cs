using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;

// The desktop host script's user at the Windows desktop, as Windows hears them (user32, shell32):
// `key <name> down|up` (a KeyCode name: F2, LeftControl, …), `mouse <x> <y> [down|up]` (the cursor to screen pixel x,y,
// then the left button), `tray click|rclick` (the app's tray icon), `foreground "<title>" <process name>` (another
// application's window comes to the front: a running process of that name, started if there is none); `window` prints
// where the app's main window is.
public static class WindowsHost
{
    [DllImport("user32.dll")] static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);
    [DllImport("user32.dll")] static extern void mouse_event(uint flags, uint dx, uint dy, uint data, UIntPtr extra);
    [DllImport("user32.dll")] static extern bool SetCursorPos(int x, int y);
    // Stand-in exports (stubs/native/win32): what only a user can do on Windows.
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr StandInForegroundWindow(string title, uint pid);
    [DllImport("shell32.dll")] static extern bool StandInClickTrayIcon(uint buttonUp);

    // Does the command; false when it is not one of these.
    public static bool Do(string[] words)
    {
        switch (words[0])
        {
            case "key":
                keybd_event((byte)WindowsAPI.KeyCodeToVk(Enum.Parse<KeyCode>(words[1], true)), 0, words[2] == "up" ? 2u : 0u, UIntPtr.Zero); // KEYEVENTF_KEYUP
                return true;
            case "mouse":
                SetCursorPos(int.Parse(words[1]), int.Parse(words[2]));
                if (words.Length > 3) mouse_event(words[3] == "up" ? 4u : 2u, 0, 0, 0, UIntPtr.Zero); // MOUSEEVENTF_LEFTUP / LEFTDOWN
                return true;
            case "tray":
                if (!StandInClickTrayIcon(words[1] == "rclick" ? 0x205u : 0x202u)) Console.WriteLine("[Host] no tray icon"); // WM_RBUTTONUP / WM_LBUTTONUP
                return true;
            case "foreground":
                string rest = string.Join(" ", words[1..]);
                StandInForegroundWindow(rest[..rest.LastIndexOf(' ')].Trim().Trim('"'), (uint)App(rest[(rest.LastIndexOf(' ') + 1)..]).Id);
                return true;
            case "window":
                WindowsAPI.TryGetWindowRect(WindowsAPI.MainHwnd, out RectInt r);
                Console.WriteLine($"[Host] main window {r.width}x{r.height} at {r.x},{r.y}" + (WindowsAPI.IsVisible(WindowsAPI.MainHwnd) ? "" : " (hidden)"));
                return true;
            default:
                return false;
        }
    }

    // A process named `name`: a copy of sleep under that name when none runs, ended when the host exits.
    static Process App(string name)
    {
        Process running = Process.GetProcessesByName(name).FirstOrDefault();
        if (running != null) return running;
        string exe = Path.Combine(Path.GetTempPath(), "AnimatesPlayer", "apps", name);
        Directory.CreateDirectory(Path.GetDirectoryName(exe));
        File.Copy("/bin/sleep", exe, true);
        Process app = Process.Start(exe, "infinity");
        AppDomain.CurrentDomain.ProcessExit += (_, _) => app.Kill();
        return app;
    }
}
