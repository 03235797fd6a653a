using System;
using System.Threading.Tasks;
using System.Windows;

namespace AnimateLauncher;

/// <summary>
/// The two starts LauncherUpdateService uses: `--check-only` prints one line and exits;
/// `--wait-pid &lt;pid&gt;` waits for the app to exit, installs the update in UpdateProgressWindow and relaunches the app.
/// With no argument (the start-on-login command WindowsStartup registers) it starts the installed app.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            var updater = Updater.FromLauncherFolder(AppContext.BaseDirectory);
            if (args.Length == 0)
            {
                updater.StartApp();
                return 0;
            }
            if (args.Length == 1 && args[0] == "--check-only")
            {
                Console.WriteLine(updater.Check());
                return 0;
            }
            if (args.Length == 2 && args[0] == "--wait-pid" && int.TryParse(args[1], out int pid))
                return Update(updater, pid);

            Console.Error.WriteLine("usage: AnimateLauncher [--check-only | --wait-pid <pid>]");
            return 2;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }

    private static int Update(Updater updater, int pid)
    {
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var window = new UpdateProgressWindow();
        window.Loaded += async (_, _) =>
        {
            int exitCode = 0;
            try
            {
                await Task.Run(() =>
                {
                    window.SetStatus("Waiting for Animates to close...");
                    Updater.WaitForExit(pid);
                    if (updater.Check() != "UP_TO_DATE")
                        updater.Install(window.ReportDownloadProgress, window.SetApplying);
                });
                updater.StartApp();
            }
            catch (Exception e)
            {
                MessageBox.Show(window, e.Message, "Animates update failed");
                exitCode = 1;
            }
            app.Shutdown(exitCode);
        };
        return app.Run(window);
    }
}
