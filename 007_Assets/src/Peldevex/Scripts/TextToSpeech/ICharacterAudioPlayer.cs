using Unity.Collections;

/// <summary>Plays the character's streamed speech audio.</summary>
public interface ICharacterAudioPlayer
{
    void StartPlay(NativeArray<float> audioSamples, int sampleRate, bool isLast = false);
    void AppendSamples(NativeArray<float> audioSamples, bool isLast = false);
    void Interrupt();
    bool IsFinished();
    /// Seconds of audio left to play; -1 when unknown.
    float RemainingTimeSec { get; }
    /// Seconds played since the output started; null when unknown.
    double? TotalPlayedSeconds { get; }
}
