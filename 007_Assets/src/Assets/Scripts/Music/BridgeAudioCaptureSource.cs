using System;
using System.Diagnostics;
using System.Threading;

/// <summary>
/// Audio capture source fed from outside rather than by a native capture
/// library: each mono chunk is handed in through
/// SubmitChunk(samples, sampleRate) and forwarded to OnAudioCaptured while
/// capturing.
///
/// StartCapture/StopCapture are just gates on the incoming stream; they
/// never start or stop the upstream delivery.
/// </summary>
public class BridgeAudioCaptureSource : IAudioCaptureSource
{
    public event Action<float[], int> OnAudioCaptured;

    public bool IsCapturing { get; private set; }

    private const int DefaultSampleRate = 48000;

    // RMS above which a chunk counts as audible.
    private const float ActivityRmsFloor = 0.0015f;

    private volatile bool hasAudioActivity;
    public bool HasAudioActivity => hasAudioActivity;

    private int sampleRate = DefaultSampleRate;

    // Time of the last chunk with audible samples, tracked regardless of
    // capture/gate state.
    private long lastAudibleTimestamp = long.MinValue / 2; // sentinel: no audible chunk yet
    public double SecondsSinceAudibleChunk =>
        (Stopwatch.GetTimestamp() - Interlocked.Read(ref lastAudibleTimestamp))
        / (double)Stopwatch.Frequency;

    public bool StartCapture(int pid)
    {
        if (IsCapturing) return true;
        hasAudioActivity = false;
        IsCapturing = true;
        return true;
    }

    public void StopCapture()
    {
        IsCapturing = false;
        hasAudioActivity = false;
    }

    /// <summary>
    /// Delivery entry point. The audible-chunk timestamp is updated even
    /// while not capturing; the chunk itself is only forwarded while
    /// capturing.
    /// </summary>
    public void SubmitChunk(float[] samples, int chunkSampleRate)
    {
        if (samples == null || samples.Length == 0) return;

        double energy = 0;
        for (int i = 0; i < samples.Length; i++)
        {
            energy += (double)samples[i] * samples[i];
        }
        // Example: 480 samples all at 0.002 give an RMS of 0.002, above the 0.0015 floor, so the
        // chunk is audible.
        float chunkRms = (float)Math.Sqrt(energy / samples.Length);

        if (chunkRms > ActivityRmsFloor)
        {
            Interlocked.Exchange(ref lastAudibleTimestamp, Stopwatch.GetTimestamp());
        }

        if (!IsCapturing) return; // stopped: drop, like the other sources

        // No resampling here: the chunk's own rate is passed on.
        if (chunkSampleRate > 0) sampleRate = chunkSampleRate;
        // This reflects only the latest forwarded chunk.
        hasAudioActivity = chunkRms > ActivityRmsFloor;
        OnAudioCaptured?.Invoke(samples, sampleRate);
    }

    public void Dispose()
    {
        StopCapture();
    }

    // The host's side (NativeApi): its music goes to the source made last; dance mode says the host plays music.
    static BridgeAudioCaptureSource hostSource;

    public static bool DanceMode { get; private set; }

    public BridgeAudioCaptureSource()
    {
        // Each new instance replaces the static; only the most recent one receives host music.
        hostSource = this;
    }

    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.SetDanceModeDelegate))]
    public static void SetDanceMode(bool enabled)
    {
        UnityEngine.Debug.Log($"Unity: SetDanceMode {enabled}");
        DanceMode = enabled;
    }

    [AOT.MonoPInvokeCallback(typeof(HostNativeAPI.SubmitMusicAudioDelegate))]
    public static unsafe void SubmitMusicAudio(IntPtr samples, int samplesLength, int sampleRate)
    {
        // ToArray copies the native buffer, so no reference to the host's memory is kept after
        // return.
        hostSource?.SubmitChunk(new ReadOnlySpan<float>((void*)samples, samplesLength).ToArray(), sampleRate);
    }
}
