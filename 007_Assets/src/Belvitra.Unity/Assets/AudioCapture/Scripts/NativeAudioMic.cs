/*
 * Wraps the microphone functions of the AudioCapture native library. It lists capture endpoints as
 * parallel ID/name arrays, reads the default and active endpoint IDs, starts and stops capture,
 * and pulls captured samples into a caller's float buffer. Every wrapper catches exceptions from
 * its native call, including a missing library, and returns an empty string, false or zero
 * instead. A host with no plugin therefore looks like a host with no microphone. MicPreference and
 * MicRouting use the endpoint arrays, DefaultEndpointId, WasDeviceLost and IsCapturing to choose
 * the mic and to decide when to re-open it.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

/// <summary>
/// Native microphone capture. Pull audio by calling Read each frame — no
/// callback marshaling.
/// </summary>
public static class NativeAudioMic
{
    private const string Dll = "AudioCapture";
    /// <summary>
    /// One value is used as both the StringBuilder capacity and the bufBytes argument, so the
    /// native getter is told the size of the buffer it was given.
    /// </summary>
    private const int IdBufferBytes = 512;

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int AudioMic_GetEndpointCount();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int AudioMic_GetEndpointId(int index, StringBuilder buf, int bufBytes);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int AudioMic_GetEndpointName(int index, StringBuilder buf, int bufBytes);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int AudioMic_GetDefaultEndpointId(StringBuilder buf, int bufBytes);
    /// <summary>
    /// The endpoint ID is marshaled as an ANSI char pointer (LPStr).
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int AudioMic_Start(
        [MarshalAs(UnmanagedType.LPStr)] string endpointId);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern void AudioMic_Stop();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int AudioMic_IsCapturing();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int AudioMic_GetSampleRate();
    /// <summary>
    /// [In, Out] copies the array back after the call, so samples the native side writes show up in
    /// the managed buffer.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int AudioMic_Read([In, Out] float[] buf, int maxSamples);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int AudioMic_WasDeviceLost();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] private static extern int AudioMic_GetActiveEndpointId(StringBuilder buf, int bufBytes);

    /// <summary>
    /// Only a positive return counts as success. A zero or negative return, or any exception,
    /// yields "".
    /// </summary>
    private static string Read(Func<StringBuilder, int, int> call)
    {
        try
        {
            var sb = new StringBuilder(IdBufferBytes);
            return call(sb, IdBufferBytes) > 0 ? sb.ToString() : "";
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// Capture endpoints as parallel ID/name arrays. False when no plugin is
    /// present or zero endpoints are active.
    /// </summary>
    public static bool TryGetEndpoints(out string[] ids, out string[] labels)
    {
        ids = Array.Empty<string>();
        labels = Array.Empty<string>();
        try
        {
            int count = AudioMic_GetEndpointCount();
            // Zero endpoints is reported as failure, and the out arrays stay empty. MicRouting
            // then skips re-resolving for that settle window.
            if (count <= 0) return false;

            var idArr = new string[count];
            var nameArr = new string[count];
            for (int i = 0; i < count; i++)
            {
                // Each lambda gets its own copy of the loop index.
                int index = i;
                idArr[i] = Read((sb, bytes) => AudioMic_GetEndpointId(index, sb, bytes));
                nameArr[i] = Read((sb, bytes) => AudioMic_GetEndpointName(index, sb, bytes));
            }

            // The out arrays are replaced only after every entry is read, so an exception mid-loop
            // leaves callers with the empty arrays.
            ids = idArr;
            labels = nameArr;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Current Windows default capture endpoint ID ("" if unavailable).</summary>
    public static string DefaultEndpointId => Read(AudioMic_GetDefaultEndpointId);

    /// <summary>Endpoint the live stream is actually on ("" if unavailable).</summary>
    public static string ActiveEndpointId => Read(AudioMic_GetActiveEndpointId);

    /// <summary>False if capture could not start on this endpoint ("" = default).</summary>
    public static bool Start(string endpointId)
    {
        try
        {
            // Null becomes "", which selects the default endpoint. The native side reports success
            // with 0.
            return AudioMic_Start(endpointId ?? "") == 0;
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[NativeAudioMic] start failed: {e.Message}");
            return false;
        }
    }

    public static void Stop()
    {
        try { AudioMic_Stop(); }
        catch (Exception) { }
    }

    public static bool IsCapturing
    {
        get
        {
            try { return AudioMic_IsCapturing() != 0; }
            catch (Exception) { return false; }
        }
    }

    public static int SampleRate
    {
        get
        {
            try { return AudioMic_GetSampleRate(); }
            catch (Exception) { return 0; }
        }
    }

    /// <summary>True while the open stream's endpoint is gone.</summary>
    public static bool WasDeviceLost
    {
        get
        {
            try { return AudioMic_WasDeviceLost() != 0; }
            catch (Exception) { return false; }
        }
    }

    /// <summary>Read captured samples into buffer; returns sample count.</summary>
    public static int Read(float[] buffer, int maxSamples)
    {
        if (buffer == null || maxSamples <= 0) return 0;
        try
        {
            // The request is clamped to the buffer length. For example, a 480-sample buffer with
            // maxSamples 1024 asks the native side for at most 480 samples.
            return AudioMic_Read(buffer, Mathf.Min(maxSamples, buffer.Length));
        }
        catch (Exception)
        {
            return 0;
        }
    }
}
