using System;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

/// <summary>
/// Native audio renderer for voice playback on a chosen output endpoint.
/// Push decoded PCM with Push.
/// </summary>
public static class NativeAudioRender
{
    /// <summary>
    /// Same native library as NativeAudioMic; one AudioCapture build serves capture, render and the
    /// aux stream.
    /// </summary>
    private const string Dll = "AudioCapture";
    private const int NameBufferBytes = 512;

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int AudioRender_GetEndpointCount();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int AudioRender_GetEndpointId(int index, StringBuilder buf, int bufBytes);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int AudioRender_GetEndpointName(int index, StringBuilder buf, int bufBytes);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int AudioRender_GetDefaultEndpointId(StringBuilder buf, int bufBytes);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int AudioRender_Start(string endpointId, int sampleRate, int channels);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int AudioRender_Push(float[] samples, int count);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern void AudioRender_Stop();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int AudioRender_IsRendering();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int AudioRender_WasDeviceLost();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int AudioRender_GetDeviceEpoch();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int AudioRender_GetQueuedSamples();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern void AudioRender_Clear();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int AudioRender_GetPlayedFrames();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int AudioRender_SetSessionVolume(float volume);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int AudioRender_GetSessionVolume(out float volume);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int AudioRender_GetActiveEndpointName(StringBuilder buf, int bufBytes);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr AudioCapture_GetLastError();

    /// <summary>
    /// Last error message reported by the native plugin — shown in the
    /// start-failure log lines.
    /// </summary>
    public static string LastError
    {
        get
        {
            try
            {
                IntPtr p = AudioCapture_GetLastError();
                // A null pointer or any exception gives "", so the start-failure logs still
                // format.
                return p == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(p) ?? "";
            }
            catch (Exception)
            {
                return "";
            }
        }
    }

    /// <summary>
    /// The ID that Start was asked for, with "" meaning the Windows default. The name the native
    /// side actually opened comes from ActiveEndpointName.
    /// </summary>
    public static string ActiveEndpointId { get; private set; } = "";

    /// <summary>
    /// Sample rate / channels the active stream was started with. Zero after
    /// Stop.
    /// </summary>
    public static int ActiveSampleRate { get; private set; }
    public static int ActiveChannels { get; private set; }

    /// <summary>
    /// Returns false — with the message in LastError — when the start fails.
    /// </summary>
    public static bool Start(string endpointId, int sampleRate, int channels)
    {
        try
        {
            // The native queue (and its played-frames counter) restarts with
            // every open — bank this session's count before it does, so the
            // counter stays monotonic across re-opens.
            int priorPlayed = PlayedFramesSinceReset();
            int rc = AudioRender_Start(endpointId ?? "", sampleRate, channels);
            // A drop in the counter across the native start means the queue was reset. Example:
            // with 4800 frames played and the counter reading 0 after the start, 4800 is banked
            // unless Stop already banked it.
            if (PlayedFramesSinceReset() < priorPlayed)
            {
                if (!playedFramesBankedAtStop) bankedPlayedFrames += priorPlayed;
                // Cleared even when the start fails, because the counted frames are now in the
                // bank.
                playedFramesBankedAtStop = false;
            }
            if (rc == 0)
            {
                // After a successful open, the new native counter is live and counts toward
                // TotalPlayedFrames.
                playedFramesBankedAtStop = false;
                ActiveEndpointId = endpointId ?? "";
                ActiveSampleRate = sampleRate;
                ActiveChannels = channels;

                Debug.Log($"[NativeAudioRender] rendering on '{ActiveEndpointName}' " +
                          $"({sampleRate} Hz/{channels}ch)");
                // A successful start clears any speaker failure recorded by an earlier one.
                AudioDeviceHealth.ClearSpeaker();
                return true;
            }

            // Read immediately after the failed call, so the message belongs to this start.
            string message = LastError;
            // rc is logged as 8-digit hex; for example, -1 appears as FFFFFFFF.
            Debug.LogWarning($"[NativeAudioRender] start failed rc=0x{rc:X8} {message}");
            AudioDeviceHealth.ReportSpeakerOpenFailure(rc, endpointId ?? "", message);
            return false;
        }
        catch (DllNotFoundException e)
        {
            // A missing plugin is logged as an error here, while every other wrapper in this class
            // silently returns a default.
            Debug.LogError($"[NativeAudioRender] AudioCapture plugin missing: {e.Message}");
            return false;
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[NativeAudioRender] start threw: {e.Message}");
            return false;
        }
    }

    /// <summary>Returns samples written.</summary>
    public static int Push(float[] samples, int count)
    {
        // Returns the count the native side reports; 0 for null samples, a non-positive count or
        // an exception.
        if (samples == null || count <= 0) return 0;
        try
        {
            return AudioRender_Push(samples, count);
        }
        catch (Exception)
        {
            return 0;
        }
    }

    public static void Stop()
    {
        // Bank BEFORE tearing down, so the session's drained frames are
        // already counted when the new stream's counter starts from zero.
        bankedPlayedFrames += PlayedFramesSinceReset();
        // Tells TotalPlayedFrames and the next Start that the current native count is already in
        // the bank.
        playedFramesBankedAtStop = true;
        try { AudioRender_Stop(); }
        catch (Exception) { }
        // Reset even when the native stop throws, so the Active* properties always read as stopped
        // after Stop.
        ActiveEndpointId = "";
        ActiveSampleRate = 0;
        ActiveChannels = 0;
    }

    public static void Clear()
    {
        // Banks the count before the native queue is cleared.
        bankedPlayedFrames += PlayedFramesSinceReset();
        try { AudioRender_Clear(); }
        catch (Exception) { }
    }

    // The native counter resets on every open; this banks the played frames
    // across opens.
    private static long bankedPlayedFrames;

    // True while the current native count has already been banked by Stop.
    private static bool playedFramesBankedAtStop;

    /// <summary>
    /// Example: a bank of 4800 plus a live count of 960 gives 5760. After Stop, the flag keeps the
    /// already-banked live count from being added twice.
    /// </summary>
    public static long TotalPlayedFrames => bankedPlayedFrames + (playedFramesBankedAtStop ? 0 : PlayedFramesSinceReset());

    private static int PlayedFramesSinceReset()
    {
        try
        {
            // Returns 0 when the call fails, which the check in Start reads as a reset.
            return AudioRender_GetPlayedFrames();
        }
        catch (Exception)
        {
            return 0;
        }
    }

    public static bool IsRendering
    {
        get
        {
            try { return AudioRender_IsRendering() != 0; }
            catch (Exception) { return false; }
        }
    }

    /// <summary>True while the rendering endpoint is gone.</summary>
    public static bool WasDeviceLost
    {
        get
        {
            try { return AudioRender_WasDeviceLost() != 0; }
            catch (Exception) { return false; }
        }
    }

    /// <summary>
    /// Native device-change counter; the routers compare it between frames
    /// to detect device topology changes.
    /// </summary>
    public static int DeviceEpoch
    {
        get
        {
            // Returns 0 on failure. The routers only compare for change, so a plugin that never
            // loads never triggers a re-resolve.
            try { return AudioRender_GetDeviceEpoch(); }
            catch (Exception) { return 0; }
        }
    }

    public static int QueuedSamples
    {
        get
        {
            // Returns 0 on failure, the same value as an empty queue.
            try { return AudioRender_GetQueuedSamples(); }
            catch (Exception) { return 0; }
        }
    }

    // --- Session volume ---

    /// <summary>Sets the session volume, clamped to 0..1.</summary>
    public static void SetSessionVolume(float volume)
    {
        try { AudioRender_SetSessionVolume(Mathf.Clamp01(volume)); }
        catch (Exception) { }
    }

    /// <summary>
    /// Reads the session volume, clamped to 0..1. False when unreadable.
    /// </summary>
    public static bool TryGetSessionVolume(out float volume)
    {
        // Defaults to 1, so a failed read reports full volume.
        volume = 1f;
        try
        {
            // Any non-zero native return counts as unreadable.
            if (AudioRender_GetSessionVolume(out float level) != 0) return false;
            volume = Mathf.Clamp01(level);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Endpoint name the native session opened on (diagnostics).</summary>
    public static string ActiveEndpointName => Read(AudioRender_GetActiveEndpointName);

    /// <summary>
    /// Output endpoints as parallel ID/name arrays. True with empty arrays
    /// when no endpoint is renderable; false on failure.
    /// </summary>
    public static bool TryGetEndpoints(out string[] ids, out string[] labels)
    {
        ids = Array.Empty<string>();
        labels = Array.Empty<string>();
        try
        {
            int count = AudioRender_GetEndpointCount();
            // Zero devices is "plugin loaded, nothing renderable" — a valid
            // result, not a failure.
            if (count <= 0) return count == 0;

            var idArr = new string[count];
            var nameArr = new string[count];
            for (int i = 0; i < count; i++)
            {
                int index = i;
                idArr[i] = Read((sb, bytes) => AudioRender_GetEndpointId(index, sb, bytes));
                nameArr[i] = Read((sb, bytes) => AudioRender_GetEndpointName(index, sb, bytes));
            }

            ids = idArr;
            labels = nameArr;
            return true;
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[NativeAudioRender] enumerating endpoints failed: {e.Message}");
            return false;
        }
    }

    /// <summary>Current Windows default output endpoint ID ("" if unavailable).</summary>
    public static string DefaultEndpointId => Read(AudioRender_GetDefaultEndpointId);

    private static string Read(Func<StringBuilder, int, int> fn)
    {
        try
        {
            var sb = new StringBuilder(NameBufferBytes);
            // Only a negative return counts as failure here, unlike NativeAudioMic's reader, where
            // 0 also gives "".
            return fn(sb, NameBufferBytes) < 0 ? "" : sb.ToString();
        }
        catch (Exception)
        {
            return "";
        }
    }

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int AudioRenderAux_Start(
        string endpointId, int sampleRate, int channels);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int AudioRenderAux_Push(float[] samples, int count);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern void AudioRenderAux_Stop();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int AudioRenderAux_IsRendering();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int AudioRenderAux_GetQueuedSamples();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern void AudioRenderAux_Clear();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern void AudioRenderAux_SetGain(float gain);

    /// <summary>
    /// Start the auxiliary output stream. False on failure, with the same
    /// error logging as Start.
    /// </summary>
    public static bool AuxStart(string endpointId, int sampleRate, int channels)
    {
        try
        {
            // The aux stream keeps no Active* state, no played-frame bank and no device-health
            // report; those follow the main stream only.
            int rc = AudioRenderAux_Start(endpointId ?? "", sampleRate, channels);
            if (rc == 0) return true;
            Debug.LogWarning($"[NativeAudioRender] aux start failed rc=0x{rc:X8} {LastError}");
            return false;
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[NativeAudioRender] aux start threw: {e.Message}");
            return false;
        }
    }

    /// <summary>Returns samples written.</summary>
    public static int AuxPush(float[] samples, int count)
    {
        // Same contract as Push.
        if (samples == null || count <= 0) return 0;
        try
        {
            return AudioRenderAux_Push(samples, count);
        }
        catch (Exception)
        {
            return 0;
        }
    }

    public static void AuxStop()
    {
        try { AudioRenderAux_Stop(); }
        catch (Exception) { }
    }

    public static void AuxClear()
    {
        try { AudioRenderAux_Clear(); }
        catch (Exception) { }
    }

    public static bool AuxIsRendering
    {
        get
        {
            try { return AudioRenderAux_IsRendering() != 0; }
            catch (Exception) { return false; }
        }
    }

    public static int AuxQueuedSamples
    {
        get
        {
            try { return AudioRenderAux_GetQueuedSamples(); }
            catch (Exception) { return 0; }
        }
    }

    /// <summary>Aux-stream gain, clamped to 0..1.</summary>
    public static void AuxSetGain(float gain)
    {
        try { AudioRenderAux_SetGain(Mathf.Clamp01(gain)); }
        catch (Exception) { }
    }
}
