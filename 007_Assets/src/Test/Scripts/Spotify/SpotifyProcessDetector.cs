/*
 * Reports whether Spotify is installed, judged by three fixed executable paths, and whether a
 * process named Spotify is running and with which id. Both running queries share one cache that is
 * refreshed at most once every five seconds, and the installed check falls back to that cache.
 */
using System.Diagnostics;
using System.IO;
using UnityEngine;
using System.Threading.Tasks;

/// <summary>
/// Detects whether Spotify is installed and whether the process is currently running.
/// Process check is cached and updated off-thread to avoid Process.GetProcesses
/// showing up in Unity Profiler spikes.
/// </summary>
public static class SpotifyProcessDetector
{
    /// <summary>
    /// These are volatile because the background scan writes them while callers read them; a pid of
    /// -1 means no process was found.
    /// </summary>
    private static volatile bool cachedRunning;
    private static volatile int cachedPid = -1;
    /// <summary>
    /// Negative infinity makes the first call always refresh, and it marks that call as the first
    /// check.
    /// </summary>
    private static float lastCheckTime = float.NegativeInfinity;
    private const float CacheSeconds = 5f;

    public static bool IsSpotifyInstalled()
    {
        try
        {
            string appData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            string localAppData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            var paths = new[]
            {
                Path.Combine(appData, "Spotify", "Spotify.exe"),
                Path.Combine(localAppData, "Microsoft", "WindowsApps", "Spotify.exe"),
                Path.Combine(localAppData, "Spotify", "Spotify.exe")
            };

            foreach (var p in paths)
            {
                if (File.Exists(p)) return true;
            }

            // With no executable at any listed path, a running process still counts as installed.
            return IsSpotifyRunning();
        }
        catch
        {
            return false;
        }
    }

    public static bool IsSpotifyRunning()
    {
        RefreshIfStale();
        return cachedRunning;
    }

    public static int GetSpotifyProcessId()
    {
        RefreshIfStale();
        return cachedPid;
    }

    private static void RefreshIfStale()
    {
        float now = Time.realtimeSinceStartup;
        if (now - lastCheckTime < CacheSeconds)
            return;

        bool firstCheck = float.IsNegativeInfinity(lastCheckTime);
        // The time is stamped before the scan starts, so calls within five seconds reuse the
        // cached values instead of starting overlapping scans.
        lastCheckTime = now;
        Task scan = Task.Run(() =>
        {
            try
            {
                var processes = Process.GetProcesses();
                try
                {
                    int found = -1;
                    foreach (var p in processes)
                    {
                        // Reading ProcessName can throw for a process that exits mid-scan; such
                        // entries are skipped so the search continues.
                        try
                        {
                            if (p.ProcessName.Equals("Spotify", System.StringComparison.OrdinalIgnoreCase))
                            {
                                found = p.Id;
                                break;
                            }
                        }
                        catch
                        {
                        }
                    }

                    cachedRunning = found != -1;
                    cachedPid = found;
                }
                finally
                {
                    // Each Process is disposed in finally, so its handle is released even when
                    // matching throws.
                    foreach (var p in processes)
                        p.Dispose();
                }
            }
            catch
            {
                cachedRunning = false;
                cachedPid = -1;
            }
        });
        // Only the first call blocks until the scan ends, so startup sees real values rather than
        // false and -1; later calls return the previous result and pick up the new one on a later
        // call.
        if (firstCheck)
            scan.Wait();
    }
}
