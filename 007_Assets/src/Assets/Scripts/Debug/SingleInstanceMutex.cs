using System;
using System.Threading;
using UnityEngine;

/// <summary>
/// Enforces single-instance Animates via a process-wide OS-level mutex. RuntimeInitializeOnLoad
/// BeforeSceneLoad fires BEFORE any Playable/AC/OLP initialization — that ordering matters,
/// becuase acquiring the mutex after a second process had already spawned WebView2 ×N during
/// boot was the 2026-05-13 67-process regression root cause.
///
/// Procedure:
///   1. Open or create "Local\\RaldaBex.Animate.SingleInstance" with Mutex.WaitOne(0).
///   2. If acquired: keep ownership for the whole process lifetime; release on application quit.
///   3. If not acquired: another Animate is already booting / running. Exit immediately with
///      a concise log line. The duplicate's OS process is already created, but no further
///      subsystems (WebView2, Playable graph, HTTP listeners, ffmpeg) will be spun up because
///      we Application.Quit before the scene loads.
///
/// Mutex name has been stable since early 2026; safe to leave alone. Scope is per-Windows-user
/// (no "Global\\" prefix) so multiple users on the same affective machine each get their own
/// Animate. Two Animates boots in the same user session can never coexist post-this patch.
/// </summary>
public static class SingleInstanceMutex
{
    /// <summary>
    /// Local\ scope makes this per user session; two sessions under different logins each hold
    /// their own copy of this mutex.
    /// </summary>
    const string MutexName = "Local\\RaldaBex.Animate.SingleInstance";
    static Mutex held;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Acquire()
    {
        try
        {
            // Created unowned so ownership comes only from the zero-timeout WaitOne below; an
            // existing mutex of this name is simply opened here.
            var m = new Mutex(initiallyOwned: false, name: MutexName);
            // WaitOne(TimeSpan.Zero) is non-blocking: returns immediately with true=acquired,
            // throws AbandonedMutexException if previous owner crashed without release (still
            // implicitly owned). Both outcomes here mean "we own it now".
            bool acquired;
            try { acquired = m.WaitOne(TimeSpan.Zero); }
            catch (AbandonedMutexException)
            {
                acquired = true;
                Debug.LogWarning("[SingleInstanceMutex] Adopted abandoned mutex — previous Animate session exited uncleanly.");
            }

            if (!acquired)
            {
                Debug.LogError(
                    "[SingleInstanceMutex] Another Animate instance is already running. " +
                    "Exiting to avoid pipe / state collision.");
                // This handle never owned the mutex, so disposing it is enough; nothing needs
                // releasing before the quit.
                m.Dispose();
                // Exit code 2 marks the duplicate-instance exit, distinct from a normal quit.
                Application.Quit(2);
                return;
            }

            // The static field keeps the handle, and so the ownership, for the process lifetime.
            // ReleaseMutex must run on the owning thread, and the quitting handler runs on the
            // main thread that acquired it here.
            held = m;
            Application.quitting += Release;
            Debug.Log("[SingleInstanceMutex] Acquired " + MutexName);
        }
        catch (Exception e)
        {
            // Don't break boot if the named mutex API is unavailable for some reason.
            Debug.LogWarning($"[SingleInstanceMutex] Could not acquire mutex: {e.Message}. Continuing without it.");
        }
    }

    static void Release()
    {
        // Null when acquisition failed or Release already ran, so a repeated call does nothing.
        if (held == null) return;
        try { held.ReleaseMutex(); } catch { /* may not own if adopted-abandoned + already released */ }
        try { held.Dispose(); } catch { }
        held = null;
    }
}
