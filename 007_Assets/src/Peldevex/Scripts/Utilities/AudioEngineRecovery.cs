using System.Collections;
using System.Runtime.InteropServices;
using UnityEngine;

/// <summary>
/// Watchdog for Unity's audio engine. When the engine logs that it failed to initialize the output
/// device (or a recovery is requested), the audio settings are reset with a backoff of 5 s, 15 s,
/// 30 s, 60 s and 120 s; once those attempts are exhausted the loop stops until the next failure.
/// </summary>
public static class AudioEngineRecovery
{
    /// <summary>
    /// A process started within this much system uptime counts as a boot launch.
    /// </summary>
    const long BootLaunchUptimeMs = 120_000;

    const string FmodOutputFailure = "FMOD failed to initialize the output device";

    [DllImport("kernel32.dll")]
    static extern ulong GetTickCount64();

    /// <summary>
    /// Wait before each reset attempt.
    /// </summary>
    static readonly float[] RetryDelaysSec = { 5f, 15f, 30f, 60f, 120f };

    static bool hooked;
    static bool loopRunning;
    static volatile bool failureSeen;
    /// <summary>
    /// Stays long.MaxValue until Init runs, so IsBootLaunch reads false before then.
    /// </summary>
    static long startupUptimeMs = long.MaxValue;

    /// <summary>
    /// True while the engine is declared down, from a detected failure until a successful reset.
    /// </summary>
    public static bool OutputEngineDown { get; private set; }

    /// <summary>
    /// True when the process started shortly after system boot (see BootLaunchUptimeMs).
    /// Init() captures the uptime at startup.
    /// </summary>
    public static bool IsBootLaunch => startupUptimeMs < BootLaunchUptimeMs;

    /// <summary>
    /// Fires (on the main thread) each time the engine comes back after an outage.
    /// </summary>
    public static event System.Action Recovered;

    /// <summary>Start the watchdog. Idempotent. Call once, at startup.</summary>
    public static void Init(MonoBehaviour host)
    {
        // Without this guard a second Init would add a second log handler and start a second Watch
        // loop.
        if (hooked) return;
        hooked = true;
        // Captured before IsBootLaunch is read below.
        startupUptimeMs = GetTickCount64Safe();
        // Threaded callback, so messages logged off the main thread are seen too.
        Application.logMessageReceivedThreaded += OnLog;
        host.StartCoroutine(Watch(host));
        if (IsBootLaunch)
            Debug.Log($"[AudioEngineRecovery] boot launch (uptime {startupUptimeMs / 1000}s) — will re-probe audio once endpoints settle");
    }

    static long GetTickCount64Safe()
    {
        try { return (long)GetTickCount64(); }
        catch (System.Exception) { }
        return System.Environment.TickCount; // only used for a 2 min window
    }

    /// <summary>
    /// Treat the engine as failed without waiting for a log line.
    /// </summary>
    public static void RequestRecovery()
    {
        failureSeen = true;
    }

    /// <summary>
    /// Flags a failure when the engine reports that it could not initialize the output device.
    /// Plain log messages are ignored.
    /// </summary>
    static void OnLog(string condition, string stackTrace, LogType type)
    {
        // Only warnings, errors, asserts and exceptions are searched for the failure text.
        if (type == LogType.Log) return;
        // Ordinal substring match, because the logged message can carry more text around the
        // phrase.
        if (condition != null && condition.IndexOf(FmodOutputFailure, System.StringComparison.Ordinal) >= 0)
        {
            failureSeen = true; // read on main; actual recovery work runs there via the coroutine
        }
    }

    static IEnumerator Watch(MonoBehaviour host)
    {
        // Skip the startup frames; init runs after the first scene is live.
        yield return new WaitForSecondsRealtime(2f);
        while (true)
        {
            // While a RecoverLoop runs, the flag is left for that loop to consume, so only one
            // recovery runs at a time.
            if (failureSeen && !loopRunning)
            {
                // Cleared before the loop starts, so the same failure does not start a second loop
                // on the next poll.
                failureSeen = false;
                OutputEngineDown = true;
                AudioDeviceHealth.ReportOutputEngineDown();
                host.StartCoroutine(RecoverLoop());
            }
            // Realtime waits, so a timeScale of 0 does not stall the watchdog.
            yield return new WaitForSecondsRealtime(1f);
        }
    }

    static IEnumerator RecoverLoop()
    {
        loopRunning = true;
        try
        {
            for (var attempt = 0; attempt < RetryDelaysSec.Length; attempt++)
            {
                // The delays add up to 5 + 15 + 30 + 60 + 120 = 230 s across five attempts before
                // giving up.
                yield return new WaitForSecondsRealtime(RetryDelaysSec[attempt]);
                failureSeen = false; // a failure after THIS reset is the next loop's evidence
                bool ok;
                try
                {
                    ok = AudioSettings.Reset(AudioSettings.GetConfiguration());
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning($"[AudioEngineRecovery] AudioSettings.Reset threw: {e.Message}");
                    ok = false;
                }
                yield return null; // let a failure logged by this reset arrive before judging it
                // Success needs both a true Reset and no failure logged during the frame that
                // follows it.
                if (ok && !failureSeen)
                {
                    Debug.Log($"[AudioEngineRecovery] audio engine recovered on attempt {attempt + 1}");
                    OutputEngineDown = false;
                    AudioDeviceHealth.ClearOutputEngineDown();
                    // A throwing subscriber is logged and does not stop the coroutine before it
                    // reaches yield break.
                    try { Recovered?.Invoke(); }
                    catch (System.Exception e) { Debug.LogException(e); }
                    yield break;
                }
                Debug.LogWarning($"[AudioEngineRecovery] audio engine still down after attempt {attempt + 1}"
                    + $" (reset={ok}); next retry in {(attempt + 1 < RetryDelaysSec.Length ? RetryDelaysSec[attempt + 1] : 0f):F0}s");
            }
            Debug.LogError("[AudioEngineRecovery] audio engine did not recover — giving up until restart");
        }
        finally
        {
            // Reset on every exit, so Watch can start a new loop on the next failure. A failure
            // seen during the final attempt is dropped here.
            loopRunning = false;
            failureSeen = false;
        }
    }
}
