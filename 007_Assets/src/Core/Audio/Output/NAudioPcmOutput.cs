using System;
using UnityEngine;
using Unity.Collections;

/// <summary>
/// Samples may be pushed from any thread, including Unity's audio thread; they wait in the ring
/// under _lock and are forwarded to NativeAudioRender in Update on the main thread.
/// </summary>
public class NAudioPcmOutput : MonoBehaviour
{
    [Serializable]
    public struct NAudioConfig
    {
        [Tooltip("Core Audio render endpoint ID. Empty = Windows default output.")]
        public string deviceId;
        [Tooltip("PCM sample rate (Hz) of the data you will feed.")]
        public int sampleRate;
        [Tooltip("Number of channels in PCM data (e.g. 2 = stereo).")]
        public int channels;
        [Tooltip("How much audio to buffer internally (seconds). Larger = safer, more latency.")]
        [Range(0.1f, 5f)] public float bufferDurationSeconds;

        public NAudioConfig(string deviceId, int sampleRate, int channels, float bufferDurationSeconds)
        {
            this.deviceId = deviceId;
            this.sampleRate = sampleRate;
            this.channels = channels;
            this.bufferDurationSeconds = bufferDurationSeconds;
        }
    }

    public NAudioConfig startConfig = new NAudioConfig("", 24000, 1, 2f);

    [Tooltip("Start the device automatically on Start().")]
    public bool autoStart = true;

    private readonly object _lock = new object();

    private int configuredSampleRate;
    private int configuredChannels;
    private string activeDeviceId = "";
    private bool muted;
    private float desiredVolume = 1f;
    private bool deviceLossReported;

    // Ring buffer holding samples until they are sent to the native renderer; grows on demand.
    private float[] _ring = new float[4096];
    private int _ringHead;       // protected by _lock (written & read under _lock)
    private int _ringCount;      // protected by _lock
    private float[] tempArray;
    private float[] _nativeTempBuf; // Reusable buffer for NativeArray → float[] copy

    /// <summary>True when both the ring buffer and native render queue are empty.</summary>
    public bool IsFinished
    {
        get
        {
            lock (_lock)
            {
                return _ringCount == 0 && NativeAudioRender.QueuedSamples == 0;
            }
        }
    }

    void Start()
    {
        if (autoStart)
        {
            InitOutput(startConfig);
        }
    }

    void OnDestroy()
    {
        DisposeOutput();
    }

    /// <summary>Append at the tail; grows the ring if needed. Caller holds _lock.</summary>
    private void RingPush(float[] data, int offset, int count)
    {
        if (count <= 0) return;
        // Grow before computing writePos, because growing unwraps the ring and moves the head to
        // 0.
        RingEnsureCapacity(_ringCount + count);
        // Example: length 4096, head 4000, count 50 gives writePos 4050; pushing 100 writes 46 at
        // the end and 54 from index 0.
        int writePos = (_ringHead + _ringCount) % _ring.Length;
        int first = Math.Min(count, _ring.Length - writePos);
        Array.Copy(data, offset, _ring, writePos, first);
        if (first < count) Array.Copy(data, offset + first, _ring, 0, count - first);
        _ringCount += count;
    }

    // Samples the native side did not accept are re-queued at the ring HEAD
    // so they are sent before any newer samples.
    private void RingPushFront(float[] data, int offset, int count)
    {
        if (count <= 0) return;
        RingEnsureCapacity(_ringCount + count);
        // C# % keeps the sign of the dividend, hence the second modulo: head 10, count 30, length
        // 4096 gives (-20 + 4096) % 4096 = 4076.
        _ringHead = ((_ringHead - count) % _ring.Length + _ring.Length) % _ring.Length;
        int first = Math.Min(count, _ring.Length - _ringHead);
        Array.Copy(data, offset, _ring, _ringHead, first);
        if (first < count) Array.Copy(data, offset + first, _ring, 0, count - first);
        _ringCount += count;
    }

    /// <summary>Pop up to maxCount from the head into dest. Caller holds _lock.</summary>
    private int RingRead(float[] dest, int maxCount)
    {
        // Reads at most what the ring holds, so a larger maxCount is harmless.
        int toRead = Math.Min(maxCount, _ringCount);
        int first = Math.Min(toRead, _ring.Length - _ringHead);
        Array.Copy(_ring, _ringHead, dest, 0, first);
        if (first < toRead) Array.Copy(_ring, 0, dest, first, toRead - first);
        _ringHead = (_ringHead + toRead) % _ring.Length;
        _ringCount -= toRead;
        return toRead;
    }

    private void RingEnsureCapacity(int needed)
    {
        if (needed <= _ring.Length) return;
        // Doubles at least, so repeated small pushes do not reallocate every time; contents are
        // copied in order starting at index 0.
        var bigger = new float[Math.Max(_ring.Length * 2, needed)];
        if (_ringCount > 0)
        {
            int first = Math.Min(_ringCount, _ring.Length - _ringHead);
            Array.Copy(_ring, _ringHead, bigger, 0, first);
            if (first < _ringCount) Array.Copy(_ring, 0, bigger, first, _ringCount - first);
        }
        _ring = bigger;
        _ringHead = 0;
    }

    void Update()
    {
        // Hold _lock across read and push so the ring cannot change in between.
        lock (_lock)
        {
            // While nothing is rendering, queued samples are discarded rather than kept. Device
            // loss is reported once until the next successful InitOutput.
            if (!NativeAudioRender.IsRendering)
            {
                if (!deviceLossReported && NativeAudioRender.WasDeviceLost)
                {
                    deviceLossReported = true;
                    AudioDeviceHealth.ReportSpeakerUnavailable(activeDeviceId);
                }
                _ringHead = 0;
                _ringCount = 0;
                return;
            }

            if (_ringCount <= 0) return;

            // The whole ring is sent each frame; tempArray only ever grows.
            int totalToSend = _ringCount;
            if (tempArray == null || tempArray.Length < totalToSend)
                tempArray = new float[totalToSend];
            RingRead(tempArray, totalToSend);

            int sent = NativeAudioRender.Push(tempArray, totalToSend);
            // Push returns how many samples it accepted. The rest go back to the head so they stay
            // ahead of anything pushed later.
            if (sent < totalToSend)
            {
                RingPushFront(tempArray, sent, totalToSend - sent);
            }
        }
    }

    /// <summary>Creates the Core Audio render path, disposing any previous one first.</summary>
    public void InitOutput(NAudioConfig config)
    {
        lock (_lock)
        {
            // Disposing first means an invalid config or a failed Start leaves the output stopped
            // with rate and channels at 0, so the next InitIfNeeded tries again.
            DisposeOutput();
            if (config.sampleRate <= 0 || config.channels <= 0)
            {
                Debug.LogError("[NAudioPcmOutput] Invalid audio config (sampleRate/channels).");
                return;
            }

            configuredSampleRate = config.sampleRate;
            configuredChannels = config.channels;

            if (!NativeAudioRender.Start(config.deviceId ?? "", config.sampleRate, config.channels))
                return;
            activeDeviceId = config.deviceId ?? "";
            deviceLossReported = false;
            // A new session starts at its own volume, so the stored volume is applied again.
            NativeAudioRender.SetSessionVolume(desiredVolume);
        }
    }

    public void InitIfNeeded(NAudioConfig config)
    {
        // The device restarts only when rate, channels or device differ; a null deviceId compares
        // as "".
        if (NativeAudioRender.IsRendering
            && configuredSampleRate == config.sampleRate
            && configuredChannels == config.channels
            && string.Equals(activeDeviceId, config.deviceId ?? "", StringComparison.Ordinal))
        {
            return;
        }

        InitOutput(config);
    }

    public void ClearBuffer()
    {
        _ringHead = 0;
        _ringCount = 0;
        NativeAudioRender.Clear();
    }

    public void DisposeOutput()
    {
        try
        {
            NativeAudioRender.Stop();
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[NAudioPcmOutput] Error during dispose: {e}");
        }
        finally
        {
            activeDeviceId = "";
            configuredSampleRate = 0;
            configuredChannels = 0;
        }
    }

    /// <summary>Copy PCM samples into the ring buffer (sent on Unity's thread in Update).</summary>
    public void PushSamples(float[] data)
    {
        lock (_lock)
        {
            // While muted, the same number of zero samples is queued, so the queue length and
            // IsFinished track the real audio.
            if (muted)
            {
                PushSilence(data.Length);
                return;
            }
            RingPush(data, 0, data.Length);
        }
    }

    /// <summary>Copy from a NativeArray into the ring buffer.</summary>
    public void PushSamples(NativeArray<float> data)
    {
        lock (_lock)
        {
            if (muted)
            {
                PushSilence(data.Length);
                return;
            }
            // This scratch buffer is shared with PushSilence; both use it only while holding
            // _lock.
            if (_nativeTempBuf == null || _nativeTempBuf.Length < data.Length)
                _nativeTempBuf = new float[data.Length];
            NativeArray<float>.Copy(data, _nativeTempBuf, data.Length);
            RingPush(_nativeTempBuf, 0, data.Length);
        }
    }

    /// <summary>Push a silent run of `count` samples (in place of real audio when muted).
    /// Reuses the shared scratch buffer — avoids allocating a float[] per call. Caller holds _lock.</summary>
    private void PushSilence(int count)
    {
        if (_nativeTempBuf == null || _nativeTempBuf.Length < count)
            _nativeTempBuf = new float[count];
        Array.Clear(_nativeTempBuf, 0, count);
        RingPush(_nativeTempBuf, 0, count);
    }

    public void SetVolume(float volume)
    {
        // Kept even while nothing renders, so InitOutput applies it to the next session.
        desiredVolume = Mathf.Clamp01(volume);
        if (NativeAudioRender.IsRendering)
            NativeAudioRender.SetSessionVolume(desiredVolume);
    }

    public void SetMuted(bool value)
    {
        lock (_lock)
        {
            muted = value;
        }
    }
}
