using System;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>One read of the foreground window: its title plus the process that
/// owns it (lowercased, no exe suffix — "chrome", "msedge", "spotify", ...).</summary>
public struct ForegroundInfo
{
    public bool valid;                 // false → no foreground window (desktop/task view/no session)
    public int pid;
    public string processName;         // lowercase, exe stripped
    public string title;

    public static readonly ForegroundInfo None = new ForegroundInfo { valid = false, pid = 0, processName = string.Empty, title = string.Empty };
}

/// <summary>
/// Windows foreground-window reader. Resolves the foreground window's title AND
/// owning PID in one cheap read (GetWindowText / GetWindowThreadProcessId) — no COM,
/// no audio, no UI automation.
///
/// Get() is the only call site the detector needs for the foreground window.
/// </summary>
public static class ActivityForegroundInfo
{
    [DllImport("user32.dll")]
    static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

    /// <summary>Title + process of the current foreground window. No valid window
    /// → ForegroundInfo.None (valid=false).</summary>
    public static ForegroundInfo Get()
    {
        IntPtr hWnd = GetForegroundWindow();
        if (hWnd == IntPtr.Zero)
            return ForegroundInfo.None;

        var titleSb = new StringBuilder(512);
        GetWindowText(hWnd, titleSb, titleSb.Capacity);

        uint pid;
        GetWindowThreadProcessId(hWnd, out pid);

        return new ForegroundInfo
        {
            valid = true,
            pid = (int)pid,
            processName = ProcessNameForPid((int)pid),
            title = titleSb.ToString(),
        };
    }

    // pid → lowercased exe name (no ".exe"). Process names are stable for a process's
    // lifetime, so cache per pid; empty result also cached (avoids re-querying dead
    // pids every 400ms frame). The dictionary grows only with distinct process
    // lifetimes touched (dozens), never bounded by frame rate.
    static readonly System.Collections.Generic.Dictionary<int, string> NameCache = new System.Collections.Generic.Dictionary<int, string>();
    static readonly object NameCacheLock = new object();

    // PROCESS_QUERY_LIMITED_INFORMATION works even for elevated processes.
    const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    public static string ProcessNameForPid(int processId)
    {
        if (processId <= 0)
            return string.Empty;

        string cachedName;
        lock (NameCacheLock)
        {
            if (NameCache.TryGetValue(processId, out cachedName))
                return cachedName;
        }

        IntPtr hProcess = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, (uint)processId);
        string resolvedName = string.Empty;

        if (hProcess != IntPtr.Zero)
        {
            try
            {
                var nameSb = new StringBuilder(512);
                uint capacity = (uint)nameSb.Capacity;

                if (QueryFullProcessImageName(hProcess, 0, nameSb, ref capacity) && nameSb.Length > 0)
                {
                    int lastSeparatorIndex = nameSb.ToString().LastIndexOf('\\');
                    string baseName = lastSeparatorIndex >= 0
                        ? nameSb.ToString().Substring(lastSeparatorIndex + 1)
                        : nameSb.ToString();

                    // Drop the .exe suffix; lowercase for the process-name comparisons.
                    if (baseName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                        baseName = baseName.Substring(0, baseName.Length - 4);

                    resolvedName = baseName.ToLowerInvariant();
                }
            }
            finally
            {
                CloseHandle(hProcess);
            }
        }
        // else: pid may have exited between query and resolution; resolvedName stays empty

        lock (NameCacheLock)
        {
            NameCache[processId] = resolvedName;
        }
        return resolvedName;
    }

    // ── P/Invoke (kernel32) ──
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(IntPtr hProcess);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool QueryFullProcessImageName(IntPtr hProcess, uint flags, StringBuilder lpExeName, ref uint lpdwSize);
}
