using System;
using System.Text;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using UnityEngine;

/// <summary>
/// One snapshot of what the controller needs to decide an activity. All fields are
/// plain values (no COM) so the pipeline can treat this as an immutable value.
/// </summary>
public struct DetectionContext
{
    /// <summary>PID of a native music process with an ACTIVE default-device audio
    /// session (Spotify/Apple Music), else 0. Presence of this audio session IS
    /// music playing — low-latency, no classifier involved.</summary>
    public int musicAppPid;

    /// <summary>PID of a browser with an ACTIVE default-device audio session, else 0.
    /// An active session can't say WHAT is playing (could be music OR a video), so the
    /// controller combines it with the music classifier and the foreground title.</summary>
    public int browserAudioPid;

    /// <summary>Foreground window's process is a browser.</summary>
    public bool foregroundIsBrowser;

    /// <summary>Foreground window title looks like YouTube.</summary>
    public bool foregroundIsYouTube;

    /// <summary>Foreground window title looks like a news site or channel
    /// (NewsSiteMatcher).</summary>
    public bool foregroundIsNews;

    public static readonly DetectionContext None = default;

    /// <summary>True if any ACTIVE audio SESSION exists on the default render device
    /// (a native music app, or a browser's audio session). Says "there's audio",
    /// not "what kind".</summary>
    public bool AnyAudio => musicAppPid > 0 || browserAudioPid > 0;
}

/// <summary>
/// WASAPI render-endpoint session enumeration (NAudio.CoreAudioApi) plus the
/// foreground window read.
///
/// Detect() is the only API the controller uses.
///
/// Threading: MMDeviceEnumerator/SessionCollection/AudioSessionControl are COM
/// objects and must live on one thread. They run on a dedicated background
/// thread (ScanLoop) that updates volatile fields; Detect() is just a field read.
/// </summary>
public class ActivityDetector : IActivityDetector
{
    // process names (no exe suffix), compared case-insensitively
    static readonly string[] MusicAppProcessNames = { "spotify", "applemusic" };
    static readonly string[] BrowserProcessNames = { "chrome", "msedge", "brave", "opera", "vivaldi", "firefox" };

    // ── background scan thread (own MTA apartment) ──
    Thread scanThread;
    volatile bool scanRunning = false;
    volatile int bgMusicPid = 0;
    volatile int bgBrowserPid = 0;
    volatile bool loggedDiag = false;

    const int ScanIntervalMs = 400;

    /// <summary>Cheap single-frame read: foreground window (Win32) + the last
    /// background WASAPI scan. The scan thread is started on first call.</summary>
    public DetectionContext Detect()
    {
        EnsureScanThread();

        DetectionContext ctx = DetectionContext.None;

        // ── foreground window ──
        var info = ActivityForegroundInfo.Get();
        if (info.valid && IsBrowser(info.processName))
        {
            ctx.foregroundIsBrowser = true;
            ctx.foregroundIsYouTube = LooksLikeYouTube(info.title);
            ctx.foregroundIsNews = NewsSiteMatcher.IsNewsTitle(info.title);
        }

        ctx.musicAppPid = bgMusicPid;
        ctx.browserAudioPid = bgBrowserPid;

        return ctx;
    }

    /// <summary>Stop the background scan thread and join it. Idempotent — safe to
    /// call when no thread was ever started. Called from the controller's OnDestroy.</summary>
    public void Dispose()
    {
        scanRunning = false;
        if (scanThread != null)
        {
            try { scanThread.Join(600); } catch { }
            scanThread = null;
        }
    }

    // ====================================================================
    // background scan thread
    // ====================================================================

    /// <summary>
    /// Start the background audio-session scanner thread if not already running.
    /// Called lazily from Detect().
    /// </summary>
    void EnsureScanThread()
    {
        if (scanThread != null) return;
        scanRunning = true;
        scanThread = new Thread(ScanLoop) { IsBackground = true, Name = "ActivityAudioScan" };
        scanThread.SetApartmentState(ApartmentState.MTA);
        scanThread.Start();
    }

    /// <summary>
    /// Background scanner: enumerate the default render device's audio sessions
    /// every ~400ms, updating bgMusicPid / bgBrowserPid.
    /// </summary>
    void ScanLoop()
    {
        while (scanRunning)
        {
            try
            {
                int newMusicPid = 0, newBrowserPid = 0;

                var sbDiag = loggedDiag ? null : new StringBuilder();

                using (var enumerator = new MMDeviceEnumerator())
                using (var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
                {
                    SessionCollection sessions = device.AudioSessionManager.Sessions;
                    int count = sessions?.Count ?? 0;
                    for (int i = 0; i < count; i++)
                    {
                        AudioSessionControl session = sessions[i];
                        try
                        {
                            int pid = (int)session.GetProcessID;
                            string procName = ActivityForegroundInfo.ProcessNameForPid(pid);
                            if (sbDiag != null)
                                sbDiag.Append($"{pid}/{procName}/{session.State} ");

                            // Continuous audio-session presence only. Do NOT OR in
                            // GetPeakValue > 0: peak meters freeze at their last
                            // value after a player stops, which would keep the session
                            // counted as "playing" forever. State is the live truth.
                            if (session.State != AudioSessionState.AudioSessionStateActive)
                                continue;

                            if (pid <= 0 || string.IsNullOrEmpty(procName)) continue;

                            if (newMusicPid == 0 && IsMusicApp(procName))
                                newMusicPid = pid;
                            else if (newBrowserPid == 0 && IsBrowser(procName))
                                newBrowserPid = pid;
                        }
                        finally
                        {
                            session.Dispose();
                        }
                    }

                    if (!loggedDiag)
                    {
                        loggedDiag = true;
                        Debug.Log($"[ActivityDetector] scan apt={Thread.CurrentThread.GetApartmentState()} " +
                                  $"sessionCount={count} [{sbDiag}]");
                    }
                }

                bgMusicPid = newMusicPid;
                bgBrowserPid = newBrowserPid;
            }
            catch (Exception ex)
            {
                if (!loggedDiag)
                {
                    loggedDiag = true;
                    Debug.LogWarning($"[ActivityDetector] bg scan failed: {ex.Message}");
                }
            }

            Thread.Sleep(ScanIntervalMs);
        }
    }

    static bool IsMusicApp(string proc)
    {
        for (int i = 0; i < MusicAppProcessNames.Length; i++)
            if (proc.Equals(MusicAppProcessNames[i], StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    static bool IsBrowser(string proc)
    {
        for (int i = 0; i < BrowserProcessNames.Length; i++)
            if (proc.Equals(BrowserProcessNames[i], StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>YouTube title convention: `<video title> - YouTube` (hyphen or em-dash)
    /// in the window title. Null/empty titles can't match.</summary>
    static bool LooksLikeYouTube(string title)
    {
        if (string.IsNullOrEmpty(title)) return false;
        return title.IndexOf("- YouTube", StringComparison.OrdinalIgnoreCase) >= 0
            || title.IndexOf("— YouTube", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
