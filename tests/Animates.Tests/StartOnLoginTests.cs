using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

// J22: the start-on-login toggle writes and clears HKCU\...\Run\<exe name> through advapi32 (the registry
// stand-in), and an Explorer "disabled" mark made outside the app turns it off until the app enables it again.
public class StartOnLoginTests
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    static readonly UIntPtr HKEY_CURRENT_USER = new UIntPtr(0x80000001u);
    const uint RRF_RT_ANY = 0xFFFF;

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    static extern int RegGetValueW(UIntPtr hkey, string subKey, string value, uint flags, out uint type, byte[] data, ref uint dataLen);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    static extern int RegCreateKeyExW(UIntPtr hKey, string subKey, int reserved, string cls, int options, int sam, IntPtr security, out IntPtr result, out int disposition);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    static extern int RegSetValueExW(IntPtr hKey, string name, int reserved, int type, byte[] data, int size);

    [DllImport("advapi32.dll")]
    static extern int RegCloseKey(IntPtr hKey);

    static string ExeName => Path.GetFileNameWithoutExtension(Environment.ProcessPath);

    static byte[] Read(string key, string value)
    {
        uint size = 0;
        if (RegGetValueW(HKEY_CURRENT_USER, key, value, RRF_RT_ANY, out _, null, ref size) != 0) return null;
        var data = new byte[size];
        return RegGetValueW(HKEY_CURRENT_USER, key, value, RRF_RT_ANY, out _, data, ref size) == 0 ? data : null;
    }

    [Fact]
    public void ToggleWritesRunValueAndExplorerDisableIsAdopted()
    {
        Assert.True(WindowsStartup.SetEnabled(true));
        Assert.True(WindowsStartup.IsEnabled());
        byte[] run = Read(RunKey, ExeName);
        Assert.NotNull(run);
        Assert.Equal("\"" + Environment.ProcessPath + "\"", Encoding.Unicode.GetString(run).TrimEnd('\0'));

        // Task Manager disables the entry: the Run value stays, StartupApproved marks it off.
        Assert.Equal(0, RegCreateKeyExW(HKEY_CURRENT_USER, ApprovedKey, 0, null, 0, 0x20006, IntPtr.Zero, out var key, out _));
        Assert.Equal(0, RegSetValueExW(key, ExeName, 0, 3 /* REG_BINARY */, new byte[] { 3, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0 }, 12));
        RegCloseKey(key);
        Assert.False(WindowsStartup.IsEnabled());

        // Enabling again clears Explorer's mark.
        Assert.True(WindowsStartup.SetEnabled(true));
        Assert.True(WindowsStartup.IsEnabled());
        Assert.Null(Read(ApprovedKey, ExeName));

        Assert.True(WindowsStartup.SetEnabled(false));
        Assert.False(WindowsStartup.IsEnabled());
        Assert.Null(Read(RunKey, ExeName));
    }
}
