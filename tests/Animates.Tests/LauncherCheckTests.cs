using System.IO;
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
        string launcherDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        string installDir = Path.Combine(launcherDir, "Animates");
        string sourceDir = Path.Combine(launcherDir, "source");
        Directory.CreateDirectory(installDir);
        Directory.CreateDirectory(sourceDir);
        File.WriteAllText(Path.Combine(launcherDir, Updater.SettingFile), sourceDir + "\n");
        File.WriteAllText(Path.Combine(sourceDir, Updater.VersionFile), available + "\n");
        if (installed != null) File.WriteAllText(Path.Combine(installDir, Updater.VersionFile), installed);
        try
        {
            Assert.Equal(expected, Updater.FromLauncherFolder(launcherDir).Check());
        }
        finally
        {
            Directory.Delete(launcherDir, true);
        }
    }
}
