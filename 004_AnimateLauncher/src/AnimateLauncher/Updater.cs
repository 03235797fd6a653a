using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

namespace AnimateLauncher;

/// <summary>
/// The launcher's update work, without WPF. The update source is one folder, named on the one line of
/// update-source.txt next to the launcher, holding version.txt and Animates.zip. The app is installed in
/// the launcher's folder (Animate.exe and Animate_Data beside AnimateLauncher.exe, its version in version.txt),
/// where the player finds the launcher: next to its exe (WindowsStartup) and above its data path (LauncherUpdateService).
/// </summary>
internal class Updater
{
    public const string SettingFile = "update-source.txt";
    public const string VersionFile = "version.txt";
    public const string PackageFile = "Animates.zip";
    public const string AppExe = "Animate.exe";

    private readonly string _installDir;
    private readonly string _sourceDir;

    public Updater(string installDir, string sourceDir)
    {
        _installDir = installDir;
        _sourceDir = sourceDir;
    }

    public static Updater FromLauncherFolder(string launcherDir) =>
        new(launcherDir, File.ReadAllText(Path.Combine(launcherDir, SettingFile)).Trim());

    /// <summary>
    /// The line --check-only prints for LauncherUpdateService: NOT_INSTALLED, UP_TO_DATE or UPDATE_AVAILABLE &lt;version&gt;.
    /// </summary>
    public string Check()
    {
        if (!File.Exists(Path.Combine(_installDir, VersionFile))) return "NOT_INSTALLED";
        string available = ReadVersion(_sourceDir);
        return ReadVersion(_installDir) == available ? "UP_TO_DATE" : "UPDATE_AVAILABLE " + available;
    }

    public static void WaitForExit(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            process.WaitForExit();
        }
        catch (ArgumentException) { } // already exited
    }

    /// <summary>
    /// Copies the package from the source (reporting percent and total bytes), then extracts it over the install folder.
    /// </summary>
    public void Install(Action<int, long> onProgress, Action onApplying)
    {
        string version = ReadVersion(_sourceDir);
        string package = Path.Combine(Path.GetTempPath(), PackageFile);
        using (var from = File.OpenRead(Path.Combine(_sourceDir, PackageFile)))
        using (var to = File.Create(package))
        {
            long total = from.Length, copied = 0;
            int read, lastPercent = -1;
            var buffer = new byte[81920];
            while ((read = from.Read(buffer, 0, buffer.Length)) > 0)
            {
                to.Write(buffer, 0, read);
                copied += read;
                int percent = (int)(copied * 100 / total);
                if (percent != lastPercent) onProgress(lastPercent = percent, total);
            }
        }

        onApplying();
        ZipFile.ExtractToDirectory(package, _installDir, overwriteFiles: true);
        File.WriteAllText(Path.Combine(_installDir, VersionFile), version);
        File.Delete(package);
    }

    public void StartApp() =>
        Process.Start(new ProcessStartInfo(Path.Combine(_installDir, AppExe)) { WorkingDirectory = _installDir });

    private static string ReadVersion(string dir) => File.ReadAllText(Path.Combine(dir, VersionFile)).Trim();
}
