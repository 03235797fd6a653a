using System;

/// <summary>Captures the audio a music player process outputs (mono samples and their sample rate).</summary>
public interface IAudioCaptureSource : IDisposable
{
    event Action<float[], int> OnAudioCaptured;
    bool IsCapturing { get; }
    /// True while the captured audio is audible.
    bool HasAudioActivity { get; }
    bool StartCapture(int pid);
    void StopCapture();
}
