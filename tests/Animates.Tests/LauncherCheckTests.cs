using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using AnimateLauncher;
using Xunit;

namespace Animates.Tests;

public class LauncherCheckTests
{
    [Theory]
    [InlineData(null, "1.2.0", "NOT_INSTALLED")]
    [InlineData("1.2.0", "1.2.0", "UP_TO_DATE")]
    [InlineData("1.1.0", "1.2.0", "UPDATE_AVAILABLE 1.2.0")]
    public void CheckOnlyPrintsALineLauncherUpdateServiceParses(string installed, string available, string expected)
    {
        string launcherDir = NewLauncherFolder(available);
        if (installed != null) File.WriteAllText(Path.Combine(launcherDir, Updater.VersionFile), installed);
        try
        {
            Assert.Equal(expected, Updater.FromLauncherFolder(launcherDir).Check());
        }
        finally
        {
            Directory.Delete(launcherDir, true);
        }
    }

    // J30/J55/J22: the launcher installs the package where it stands; its no-argument start (the start-on-login command)
    // starts the installed app, whose desktop boot registers start-on-login: the launcher beside the player's exe.
    // The package is the player's build, Animate.exe starting its desktop app as the Unity player would.
    [Fact]
    public void TheInstalledAppStartedByTheLauncherRegistersTheLauncherToStartOnLogin()
    {
        string launcherDir = NewLauncherFolder("1.0.0");
        try
        {
            string launcherExe = Path.Combine(launcherDir, "AnimateLauncher.exe");
            File.WriteAllText(launcherExe, "");
            string package = Path.Combine(launcherDir, "source", Updater.PackageFile);
            ZipFile.CreateFromDirectory(Path.GetDirectoryName(typeof(Render).Assembly.Location)!, package, CompressionLevel.Fastest, false);
            using (ZipArchive zip = ZipFile.Open(package, ZipArchiveMode.Update))
            {
                ZipArchiveEntry exe = zip.CreateEntry(Updater.AppExe);
                exe.ExternalAttributes = 0b111_101_101 << 16;
                using var writer = new StreamWriter(exe.Open());
                writer.Write("#!/bin/sh\nTMPDIR=\"$PWD\" exec ./Player desktop --frames 30 > player.log 2>&1\n"); // a first run: no prefs of earlier runs
            }

            var updater = Updater.FromLauncherFolder(launcherDir);
            updater.Install((_, _) => { }, () => { });
            Assert.Equal("UP_TO_DATE", updater.Check());
            updater.StartApp(); // Program's no-argument start

            string log = Path.Combine(launcherDir, "player.log");
            var clock = Stopwatch.StartNew();
            while (!(File.Exists(log) && File.ReadAllText(log).Contains("[Player] frame 30")) && clock.Elapsed.TotalSeconds < 60)
            {
                System.Threading.Thread.Sleep(100);
            }
            Assert.Contains($"[WindowsStartup] Registered start-on-login: \"{launcherExe}\"", File.ReadAllText(log));
        }
        finally
        {
            Directory.Delete(launcherDir, true);
        }
    }

    // A launcher folder with update-source.txt naming its "source" folder, which offers `available`.
    static string NewLauncherFolder(string available)
    {
        string launcherDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        string sourceDir = Path.Combine(launcherDir, "source");
        Directory.CreateDirectory(sourceDir);
        File.WriteAllText(Path.Combine(launcherDir, Updater.SettingFile), sourceDir + "\n");
        File.WriteAllText(Path.Combine(sourceDir, Updater.VersionFile), available + "\n");
        return launcherDir;
    }
}
