/*
 * Adapts the character audio player interface to an NAudioPcmOutput. StartPlay flushes queued
 * audio, re-creates the native output only when the sample rate, channel count or device changed,
 * then queues the first chunk. AppendSamples queues later chunks and raises ReceivedSamples with
 * each one. The rate stored by StartPlay feeds later configs and the played-time figure.
 */
using System;
using Unity.Collections;
using UnityEngine;

public class NAudioCharacterAudioPlayer : MonoBehaviour, ICharacterAudioPlayer
{
    public event Action<NativeArray<float>> ReceivedSamples;
    public int SampleRate => sampleRate;

    public NAudioPcmOutput audioOutput;
    public string deviceId = "";
    private int sampleRate = 24000;
    private int channels = 1;

    public void Init()
    {
        audioOutput.InitOutput(GetNAudioConfig(deviceId, sampleRate, channels));
    }

    public void StartPlay(NativeArray<float> audioSamples, int sampleRate, bool isLast = false)
    {
        audioOutput.ClearBuffer();
        this.sampleRate = sampleRate;
        audioOutput.InitIfNeeded(GetNAudioConfig(deviceId, sampleRate, channels));
        audioOutput.PushSamples(audioSamples);
    }

    public void AppendSamples(NativeArray<float> audioSamples, bool isLast = false)
    {
        audioOutput.PushSamples(audioSamples);
        ReceivedSamples?.Invoke(audioSamples);
    }

    public void Interrupt()
    {
        audioOutput.ClearBuffer();
    }

    public bool IsFinished() => audioOutput.IsFinished;

    public float RemainingTimeSec => -1f;

    /// <summary>
    /// Played frames divided by the last sample rate: 48000 frames at 24000 Hz gives 2.0 seconds.
    /// </summary>
    public double? TotalPlayedSeconds => (double)NativeAudioRender.TotalPlayedFrames / (double)sampleRate;

    private NAudioPcmOutput.NAudioConfig GetNAudioConfig(string deviceId, int sampleRate, int channels)
    {
        return new NAudioPcmOutput.NAudioConfig(deviceId, sampleRate, channels, 5f);
    }
}
