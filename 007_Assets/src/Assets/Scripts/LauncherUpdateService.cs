using System;
using System.Diagnostics;
using UnityEngine;

/// <summary>
/// Integrated-updater wiring. The launcher + repair own discovery, download,
/// verification and staged install (see Launcher/INTERFACE.md); this script
/// only asks it whether an update exists and hands control over to install
/// one. The launcher is the single source of truth for the update manifest.
/// </summary>
public static class LauncherUpdateService
{
    public const string StatusUpToDate        = "upToDate";
    public const string StatusUpdateAvailable = "updateAvailable";
    public const string StatusError           = "error";

    const string LauncherExeName = "AnimateLauncher.exe";
    const int CheckTimeoutMs = 30000;
    static bool checkInFlight;

    /// <summary>
    /// Runs `AnimateLauncher.exe --check-only` and reports the result on the
    /// main thread. Never throws: any failure comes back as
    /// (StatusError, "", reason).
    /// </summary>
    public static async void CheckForUpdates(Action<string, string, string> onResult)
    {
        // Single-flight on the main thread: concurrent checks would race on the
        // same job-object/temp I/O and let a slower run's result land last.
        if (checkInFlight) return;

        // checkInFlight is set only after the launcher is found, so a missing launcher never
        // leaves the flag stuck. A call made while a check is running gets no callback at all.
        var launcher = FindLauncherExe();
        if (launcher == null)
        {
            onResult?.Invoke(StatusError, "", "AnimateLauncher.exe not found next to the player");
            return;
        }
        checkInFlight = true;

        string stdout = "", stderr = "";
        int exitCode = -1;
        bool timedOut = false;
        try
        {
            // The blocking wait runs on a pool thread; after the await, execution resumes on
            // Unity's main-thread context, so onResult fires on the main thread.
            await System.Threading.Tasks.Task.Run(() =>
            {
                // UseShellExecute=false so stdout/stderr stay capturable; the
                // launcher is a WinExe, so no console window appears anyway.
                using (var proc = Process.Start(new ProcessStartInfo
                       {
                           FileName = launcher,
                           Arguments = "--check-only",
                           UseShellExecute = false,
                           RedirectStandardOutput = true,
                           RedirectStandardError = true,
                           CreateNoWindow = true,
                       }))
                {
                    // Read both pipes concurrently BEFORE WaitForExit: a child
                    // that fills a pipe buffer (~64KB) before exiting would
                    // otherwise hang both WaitForExit implementations.
                    var outTask = proc.StandardOutput.ReadToEndAsync();
                    var errTask = proc.StandardError.ReadToEndAsync();
                    // Capped at CheckTimeoutMs (30 s). On timeout the child is killed, and any
                    // partial output is ignored in favour of the timeout error.
                    if (!proc.WaitForExit(CheckTimeoutMs))
                    {
                        timedOut = true;
                        try { proc.Kill(); } catch { }
                    }
                    proc.WaitForExit(); // flush async invocation of Exited
                    // Blocking on Result is fine here: the process has exited or been killed, so
                    // both pipes reach end of stream.
                    stdout = outTask.Result;
                    stderr = errTask.Result;
                    exitCode = proc.ExitCode;
                }
            });
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning($"[LauncherUpdate] --check-only failed to run: {e.Message}");
            // The flag is cleared on both paths before onResult runs, so the callback may start a
            // new check.
            checkInFlight = false;
            onResult?.Invoke(StatusError, "", e.Message);
            return;
        }
        checkInFlight = false;

        if (timedOut)
        {
            onResult?.Invoke(StatusError, "", "Update check timed out");
            return;
        }

        var status = StatusError;
        var newVersion = "";
        var reason = "";
        var parsed = false;
        // The first recognised line wins and any other output lines are skipped. Example:
        // "UPDATE_AVAILABLE 1.4.2" gives updateAvailable with newVersion "1.4.2".
        foreach (var rawLine in stdout.Split('\n'))
        {
            // Trim also drops the \r left behind when \r\n output is split on \n.
            var line = rawLine.Trim();
            if (line == "UP_TO_DATE" || line == "NOT_INSTALLED")
            {
                // A fresh-machine NOT_INSTALLED means no install to update yet —
                // i.e. nothing to complain about; treat it as up to date.
                status = StatusUpToDate;
                parsed = true;
                break;
            }
            if (line.StartsWith("UPDATE_AVAILABLE"))
            {
                status = StatusUpdateAvailable;
                // A bare "UPDATE_AVAILABLE" still counts as available, with an empty newVersion.
                newVersion = line.Substring("UPDATE_AVAILABLE".Length).Trim();
                parsed = true;
                break;
            }
        }
        // The exit code matters only when no line was recognised; a parsed line is used even after
        // a nonzero exit.
        if (!parsed)
        {
            // Empty/garbled stdout + nonzero exit = couldn't run or check —
            // surface stderr or the exit code rather than silently looking fine.
            reason = !string.IsNullOrEmpty(stderr)
                ? stderr.Trim()
                : $"Launcher exited with code {exitCode} and no result";
            UnityEngine.Debug.LogWarning($"[LauncherUpdate] check gave no result (exit {exitCode}): {reason}");
        }
        else
        {
            UnityEngine.Debug.Log($"[LauncherUpdate] check result: {status} {newVersion}");
        }
        onResult?.Invoke(status, newVersion, reason);
    }

    /// <summary>
    /// Spawns the launcher in normal mode with --wait-pid for this process, then
    /// quits so the launcher can repair/install the release and re-launch. Does
    /// not block: the launcher downloads the update itself before installing, and
    /// re-launches Animates when done (reopening the project this player serves).
    /// Returns false only if the spawn fails.
    /// </summary>
    public static bool InstallUpdateAndRestart()
    {
        var launcher = FindLauncherExe();
        if (launcher == null)
        {
            UnityEngine.Debug.LogError("[LauncherUpdate] AnimateLauncher.exe not found — cannot install update");
            return false;
        }
        try
        {
            // Disposing frees only the handle; the Id has already been passed to the launcher.
            using (var self = Process.GetCurrentProcess())
            {
                // The launcher is left running past this player's quit; --wait-pid has it wait for
                // this process to exit.
                Process.Start(new ProcessStartInfo
                {
                    FileName = launcher,
                    Arguments = $"--wait-pid {self.Id}",
                    WorkingDirectory = System.IO.Path.GetDirectoryName(launcher),
                    UseShellExecute = false,
                });
            }
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError($"[LauncherUpdate] failed to start launcher: {e.Message}");
            return false;
        }
        UnityEngine.Debug.Log("[LauncherUpdate] launcher spawned — quitting for update handoff");
        // Quit happens only after a successful spawn, so a failed start leaves the player running.
        UnityEngine.Application.Quit();
        return true;
    }

    /// <summary>
    /// If the launcher's enforced update gate had to close the player mid-session
    /// (it wrote a marker instead of force-closing while an update was discovered),
    /// surface that on the next player start: the in-app banner is session-local,
    /// so without this the banish would look like an "Exited Animates" handoff.
    /// Consumes the marker (deletes it after reading).
    /// </summary>
    public static void ReportUpdateOverLivePlayerMarker()
    {
        try
        {
            var path = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Animates", "update-over-live-player.log");
            // No marker is the normal case, and nothing is logged.
            if (!System.IO.File.Exists(path)) return;
            var contents = System.IO.File.ReadAllText(path);
            // Deleted before logging so the message appears only once. If Delete throws, the catch
            // logs a warning and the marker stays for the next start.
            System.IO.File.Delete(path);
            UnityEngine.Debug.LogError($"[LauncherUpdate] an update was applied while a player was running:\n{contents}");
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning($"[LauncherUpdate] live-player marker check failed: {e.Message}");
        }
    }

    /// <summary>
    /// Looks for AnimateLauncher.exe in the folder above <c>Application.dataPath</c>
    /// and up to two further levels up. <c>Application.dataPath</c> is
    /// <c>&lt;data&gt;/Animates/Animate_Data</c>.
    /// </summary>
    static string FindLauncherExe()
    {
        var dir = System.IO.Path.GetDirectoryName(UnityEngine.Application.dataPath);
        // Checks three folders: the parent of dataPath and its next two ancestors. It stops early
        // at a root, where GetDirectoryName yields null.
        for (int i = 0; i < 3 && !string.IsNullOrEmpty(dir); i++)
        {
            var candidate = System.IO.Path.Combine(dir, LauncherExeName);
            if (System.IO.File.Exists(candidate)) return candidate;
            dir = System.IO.Path.GetDirectoryName(dir);
        }
        return null;
    }
}
