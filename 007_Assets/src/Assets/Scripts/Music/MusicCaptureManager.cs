using System;
using UnityEngine;

public class MusicCaptureManager : IDisposable
{
    private IAudioCaptureSource _audioCapture;

    /// <summary>
    /// These return zero or false after Dispose, because the analysers are nulled.
    /// </summary>
    public float CurrentBpm => _bpmDetector?.CurrentBpm ?? 0f;
    public bool HasBpmResult => _bpmDetector?.HasResult ?? false;
    // True while the capture source reports audible samples.
    public bool HasAudioActivity => _audioCapture?.HasAudioActivity ?? false;

    public bool IsMusic => _classifier?.IsMusic ?? false;
    public float MusicConfidence => _classifier?.MusicConfidence ?? 0f;
    public bool HasMusicVerdict => _classifier?.HasVerdict ?? false;
    private volatile bool _bpmEnabled;

    public bool BpmAnalysisEnabled
    {
        get => _bpmEnabled;
        set
        {
            if (_bpmEnabled == value) return;
            if (value)
            {
                // The reset happens under the lock before the flag turns on, so the first fed
                // buffer starts a fresh estimate.
                lock (_analysisLock) { _bpmDetector?.Reset(); }
            }
            _bpmEnabled = value;
        }
    }

    private volatile bool _disposed;
    private readonly object _analysisLock = new();

    private SpotifyBpmDetector _bpmDetector;
    private MusicSpeechClassifier _classifier;

    private int _capturedPid;
    private bool _captureRequested;
    private float _nextRetryTime;
    private const float RetryDelaySec = 15f;

    private bool _loggedFirstStartSuccess;
    private volatile bool _loggedFirstNonEmptyBuffer;

    public MusicCaptureManager()
        : this(ActivityPlatform.CreateAudioCaptureSource()) { }

    /// <summary>
    /// Test seam: constructs the manager over an arbitrary audio source so
    /// the Update() decision logic and the analysis-and-reset path can be
    /// driven without the native per-pid capture library.
    /// </summary>
    public MusicCaptureManager(IAudioCaptureSource audioCapture)
    {
        _audioCapture = audioCapture;
        _bpmDetector = new SpotifyBpmDetector();
        _classifier = new MusicSpeechClassifier();
        _audioCapture.OnAudioCaptured += OnAudioCaptured;
    }

    // spotifyPlaying/appleMusicPlaying must be RAW (ungated) signals from the
    // platform managers — never a "tracking" count.
    public void Update(bool spotifyPlaying, int spotifyPid,
                       bool appleMusicPlaying, int appleMusicPid)
    {
        int captureTargetPid = 0;
        // Spotify wins when both players report playing.
        if (spotifyPlaying && spotifyPid > 0)
        {
            captureTargetPid = spotifyPid;
        }
        else if (appleMusicPlaying && appleMusicPid > 0)
        {
            captureTargetPid = appleMusicPid;
        }

        if (captureTargetPid > 0)
        {
            if (_audioCapture.IsCapturing)
            {
                // Switching players resets the analysis, so the old player's audio never mixes
                // into the new estimate.
                if (_capturedPid != captureTargetPid)
                {
                    _audioCapture.StopCapture();
                    ResetAnalysis();
                    StartCapture(captureTargetPid);
                }
            // 15 s back-off after a failed start — otherwise we re-create the
            // per-pid tap every frame.
            }
            else if (!_captureRequested && Time.realtimeSinceStartup >= _nextRetryTime)
            {
                StartCapture(captureTargetPid);
            }
        }
        else if (_audioCapture.IsCapturing)
        {
            _audioCapture.StopCapture();
            // Stopping resets only the classifier; BPM state is cleared on a player switch,
            // ResetBpm, or when BPM analysis is enabled again.
            lock (_analysisLock) { _classifier?.Reset(); }
        }
    }

    // Full reset of the BPM detector and the music/speech classifier.
    public void ResetBpm()
    {
        ResetAnalysis();
    }

    public void Dispose()
    {
        // Set first, so callbacks arriving during teardown return early.
        _disposed = true;
        if (_audioCapture != null)
        {
            _audioCapture.OnAudioCaptured -= OnAudioCaptured;
            _audioCapture.Dispose();
            _audioCapture = null;
        }
        // The same lock as Feed, so an in-flight callback finishes before the analysers are
        // dropped.
        lock (_analysisLock)
        {
            _bpmDetector = null;
            _classifier = null;
        }
    }

    private void OnAudioCaptured(float[] mono, int sampleRate)
    {
        // Empty buffers are dropped before the one-shot log, so the log always describes a
        // non-empty buffer.
        if (_disposed || mono.Length == 0) return;
        // One-shot: the tap is alive and the sample format is valid once a
        // single NON-EMPTY buffer has been drained and fed.
        if (!_loggedFirstNonEmptyBuffer)
        {
            _loggedFirstNonEmptyBuffer = true;
            double energy = 0;
            for (int i = 0; i < mono.Length; i++)
            {
                energy += (double)mono[i] * mono[i];
            }
            float rms = (float)Math.Sqrt(energy / mono.Length);
            Debug.Log("[MusicCapture] First non-empty buffer drained: " +
$"pid={_capturedPid} samples={mono.Length} sampleRate={sampleRate} rms={rms:F4}");
        }
        lock (_analysisLock)
        {
            // Re-checked under the lock, because Dispose may have run between the first check and
            // acquiring it.
            if (_disposed) return;
            // Classifier is fed unconditionally — it must run even with BPM
            // analysis off, so the audible audio can be told apart as music
            // or speech.
            _classifier?.Feed(mono, sampleRate);

            // When BPM analysis is off, only the BPM detector is skipped.
            if (!_bpmEnabled) return;
            _bpmDetector?.Feed(mono, sampleRate);
        }
    }

    // Shared by the pid switch in Update() and ResetBpm(): everything tied
    // to the currently captured player's audio.
    private void ResetAnalysis()
    {
        lock (_analysisLock)
        {
            _bpmDetector?.Reset();
            _classifier?.Reset();
        }
    }

    private void StartCapture(int pid)
    {
        _captureRequested = true;
        if (_audioCapture.StartCapture(pid))
        {
            // _capturedPid changes only on success; after a failure it keeps the previous value.
            _capturedPid = pid;
            if (!_loggedFirstStartSuccess)
            {
                _loggedFirstStartSuccess = true;
                Debug.Log($"[MusicCapture] StartCapture OK pid={pid}. " +
                          $"Watch for TCC \"Audio Recording\" prompt on first call.");
            }
        }
        else
        {
            // Example: a failure at 100 s blocks the next attempt until 115 s.
            _nextRetryTime = Time.realtimeSinceStartup + RetryDelaySec;
            Debug.LogWarning($"[MusicCapture] Audio capture start FAILED for pid={pid}. " +
                             $"Will retry in 15s. Possible causes: " +
                             $"Audio Recording TCC denied; macOS < 14.4 falls back to " +
                             $"ScreenCaptureKit; target process exited mid-call.");
        }
        _captureRequested = false;
    }
}
