// The stand-in engine is one process-wide player: tests that drive it must not run at the same time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// Runs side by side on one machine share no player folder (Application's paths, the PlayerPrefs it saves): each test
// process keeps its own temp folder.
static class TestProcess
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init()
    {
        string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "animates-tests-" + System.Environment.ProcessId);
        System.IO.Directory.CreateDirectory(folder);
        System.Environment.SetEnvironmentVariable("TMPDIR", folder);
        System.AppDomain.CurrentDomain.ProcessExit += (_, _) => System.IO.Directory.Delete(folder, true);
    }
}
