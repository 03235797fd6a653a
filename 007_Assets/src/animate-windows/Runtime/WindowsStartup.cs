using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

/// <summary>
/// Start-on-login enrollment (HKCU\...\Run). Enabled means the Run value is
/// present and Explorer's StartupApproved entry does not mark it disabled.
/// </summary>
public static class WindowsStartup
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string StartupApprovedKeyPath =
        @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    private const string LauncherExeName = "AnimateLauncher.exe";

    private const int KEY_READ = 0x20019;
    private const int KEY_WRITE = 0x20006;
    private const int REG_SZ = 1;
    private const int ERROR_SUCCESS = 0;
    private static readonly IntPtr HKEY_CURRENT_USER = new IntPtr(unchecked((int)0x80000001));

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetModuleFileNameW(IntPtr hModule, StringBuilder lpFilename, uint nSize);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int RegOpenKeyExW(IntPtr hKey, string lpSubKey, int ulOptions, int samDesired, out IntPtr phkResult);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int RegCreateKeyExW(IntPtr hKey, string lpSubKey, int reserved, string lpClass,
        int dwOptions, int samDesired, IntPtr lpSecurityAttributes, out IntPtr phkResult, out int lpdwDisposition);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int RegQueryValueExW(IntPtr hKey, string lpValueName, IntPtr lpReserved,
        out int lpType, byte[] lpData, ref int lpcbData);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int RegSetValueExW(IntPtr hKey, string lpValueName, int reserved, int dwType,
        byte[] lpData, int cbData);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int RegDeleteValueW(IntPtr hKey, string lpValueName);

    [DllImport("advapi32.dll")]
    private static extern int RegCloseKey(IntPtr hKey);

    public static bool IsSupported => true;

    public static bool IsEnabled()
    {
        try
        {
            // A Run value that is missing, not REG_SZ, or empty counts as disabled.
            if (!TryReadString(RunKeyPath, ValueName, out var run) || string.IsNullOrEmpty(run))
                return false;
            // An Explorer Task Manager "Startup" disable leaves the Run value
            // in place but marks it disabled in StartupApproved — treat as off
            // so the UI and the actual login behavior agree.
            return !IsDisabledByExplorer();
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[WindowsStartup] Could not read the Run key: {e}");
            return false;
        }
    }

    public static bool SetEnabled(bool enabled)
    {
        try
        {
            if (enabled)
            {
                var command = ResolveStartupCommand();
                if (string.IsNullOrEmpty(command))
                {
                    Debug.LogWarning("[WindowsStartup] Could not resolve the executable to register — skipping.");
                    return false;
                }
                if (!WriteString(RunKeyPath, ValueName, command))
                    return false;
                // Re-enabling must clear any Explorer-side disable so the user's
                // toggle actually takes.
                DeleteValue(StartupApprovedKeyPath, ValueName);
                Debug.Log($"[WindowsStartup] Registered start-on-login: {command}");
            }
            else
            {
                // Both values are removed, so a later enable starts without a leftover Explorer
                // disable flag.
                DeleteValue(RunKeyPath, ValueName);
                DeleteValue(StartupApprovedKeyPath, ValueName);
                Debug.Log("[WindowsStartup] Removed start-on-login registration.");
            }
            return true;
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[WindowsStartup] Could not write the Run key: {e}");
            return false;
        }
    }

    /// <summary>
    /// Per-user value name: the running executable's file name without extension,
    /// falling back to the product name.
    /// </summary>
    private static string ValueName
    {
        get
        {
            // The value name follows the current executable name; for example, Foo.exe gives
            // "Foo". A registration stored under another name is neither read nor removed here.
            var exe = CurrentExePath();
            if (!string.IsNullOrEmpty(exe))
                return Path.GetFileNameWithoutExtension(exe);
            return Application.productName;
        }
    }

    /// <summary>
    /// The command line to register: the AnimateLauncher.exe next to the build
    /// when it exists, else this exe.
    /// </summary>
    private static string ResolveStartupCommand()
    {
        var self = CurrentExePath();
        // A null result reaches SetEnabled's empty check, and nothing is written.
        if (string.IsNullOrEmpty(self)) return null;
        try
        {
            var dir = Path.GetDirectoryName(self);
            if (!string.IsNullOrEmpty(dir))
            {
                var launcher = Path.Combine(dir, LauncherExeName);
                if (File.Exists(launcher))
                    return Quote(launcher);
            }
        }
        catch (Exception e) { Debug.LogWarning($"[WindowsStartup] Could not probe for {LauncherExeName}: {e.Message}"); }
        // Also reached when the launcher probe throws, so registration falls back to this
        // executable.
        return Quote(self);
    }

    /// <summary>
    /// The executable that is actually running: ask Windows first — it is exact
    /// and immune to install renames — falling back to deriving it from
    /// Application.dataPath (Unity's <build>_Data folder).
    /// </summary>
    private static string CurrentExePath()
    {
        try
        {
            var sb = new StringBuilder(600);
            // IntPtr.Zero asks for the path of the running process's own executable module.
            if (GetModuleFileNameW(IntPtr.Zero, sb, (uint)sb.Capacity) > 0)
                return sb.ToString();
        }
        catch (Exception e) { Debug.LogWarning($"[WindowsStartup] GetModuleFileName failed: {e.Message}"); }

        try
        {
            var data = Application.dataPath; // <dir>\<buildname>_Data
            var dir = Path.GetDirectoryName(data);
            var dataFolder = Path.GetFileName(data);
            if (!string.IsNullOrEmpty(dir) && dataFolder != null && dataFolder.EndsWith("_Data"))
                return Path.Combine(dir, dataFolder.Substring(0, dataFolder.Length - "_Data".Length) + ".exe");
        }
        catch (Exception e) { Debug.LogWarning($"[WindowsStartup] Could not derive the exe path from dataPath: {e.Message}"); }

        return null;
    }

    /// <summary>Quote the path so a build dir containing spaces is unambiguous.</summary>
    private static string Quote(string path) => '"' + path + '"';

    // ----- StartupApproved (Explorer Task Manager startup disable) -----

    private static bool IsDisabledByExplorer()
    {
        // A missing or empty StartupApproved entry means Explorer has not disabled the value.
        if (!TryReadBinary(StartupApprovedKeyPath, ValueName, out var data) || data == null || data.Length == 0)
            return false;
        // byte[0] with bit 0 set = disabled.
        return (data[0] & 0x01) != 0;
    }

    // ----- Win32 registry helpers (HKCU, no privileges needed) -----

    private static bool TryReadString(string subKey, string valueName, out string value)
    {
        value = null;
        if (!TryReadRaw(subKey, valueName, out var data, out var type) || data == null) return false;
        // Any other value type, for example REG_EXPAND_SZ, counts as absent, so IsEnabled reports
        // off.
        if (type != REG_SZ) return false;
        // REG_SZ is UTF-16LE with a trailing NUL terminator.
        int chars = data.Length / 2;
        var s = Encoding.Unicode.GetString(data, 0, chars * 2);
        // Stops at the first NUL, so the value reads the same whether or not the stored data ends
        // with a terminator.
        var nul = s.IndexOf('\0');
        value = nul >= 0 ? s.Substring(0, nul) : s;
        return true;
    }

    private static bool TryReadBinary(string subKey, string valueName, out byte[] value)
    {
        return TryReadRaw(subKey, valueName, out value, out _);
    }

    private static bool TryReadRaw(string subKey, string valueName, out byte[] data, out int type)
    {
        data = null;
        type = 0;
        if (RegOpenKeyExW(HKEY_CURRENT_USER, subKey, 0, KEY_READ, out var hKey) != ERROR_SUCCESS)
            return false;
        try
        {
            int size = 0;
            // The first query passes no buffer to learn the byte size. A value of zero bytes is
            // treated as missing.
            if (RegQueryValueExW(hKey, valueName, IntPtr.Zero, out type, null, ref size) != ERROR_SUCCESS || size <= 0)
                return false;
            var buf = new byte[size];
            // size is passed by ref again. If the value grew after the size query, this call fails
            // and the read reports false.
            if (RegQueryValueExW(hKey, valueName, IntPtr.Zero, out type, buf, ref size) != ERROR_SUCCESS)
                return false;
            data = buf;
            return true;
        }
        finally { RegCloseKey(hKey); }
    }

    private static bool WriteString(string subKey, string valueName, string value)
    {
        // RegCreateKeyExW opens the key when it exists and creates it otherwise, so the first
        // enable on a profile without the key still works.
        if (RegCreateKeyExW(HKEY_CURRENT_USER, subKey, 0, null, 0, KEY_WRITE, IntPtr.Zero, out var hKey, out _)
            != ERROR_SUCCESS)
        {
            Debug.LogWarning($"[WindowsStartup] RegCreateKeyEx failed for HKCU\\{subKey}");
            return false;
        }
        try
        {
            // REG_SZ: UTF-16LE + explicit NUL terminator (cbData covers the NUL).
            var bytes = Encoding.Unicode.GetBytes(value + "\0");
            // cbData counts bytes including the terminator: "abc" is written as 8 bytes.
            int rc = RegSetValueExW(hKey, valueName, 0, REG_SZ, bytes, bytes.Length);
            if (rc != ERROR_SUCCESS)
            {
                Debug.LogWarning($"[WindowsStartup] RegSetValueEx failed (rc={rc}) for {valueName}");
                return false;
            }
            return true;
        }
        finally { RegCloseKey(hKey); }
    }

    private static void DeleteValue(string subKey, string valueName)
    {
        if (RegOpenKeyExW(HKEY_CURRENT_USER, subKey, 0, KEY_WRITE, out var hKey) != ERROR_SUCCESS)
            return; // key/value already absent
        try { RegDeleteValueW(hKey, valueName); } // ERROR_FILE_NOT_FOUND is the desired end state
        finally { RegCloseKey(hKey); }
    }
}
