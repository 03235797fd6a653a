/*
 * Plays character voice audio by forwarding sample batches to NativeApi. StartPlay resets the
 * counters and sends the first batch with isFirst set, AppendSamples sends later batches, and
 * Interrupt tells the native side to stop. RemainingTimeSec is estimated from the samples sent and
 * the wall-clock time since StartPlay, not from real playback progress. On Android, batches get
 * short linear fades at the session edges, written into the caller's NativeArray in place before
 * it is sent.
 */
using System;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;

public class NativeCharacterAudioPlayer : MonoBehaviour, ICharacterAudioPlayer
{
    private int SampleRate { get; set; }

    /// <summary>
    /// At 48000 Hz this gives 48000 * 20 / 1000 = 960 fade samples.
    /// </summary>
    const int FadeMs = 20;

    bool isPlaying = false;
    float playStartTime = 0;
    int totalSamplesSent = 0;

    bool edgeFadeEnabled;

    void Awake()
    {
        edgeFadeEnabled = Application.platform == RuntimePlatform.Android;
    }

    public void StartPlay(NativeArray<float> audioSamples, int sampleRate, bool isLast = false)
    {
        SampleRate = sampleRate;
        totalSamplesSent = audioSamples.Length;
        playStartTime = Time.realtimeSinceStartup;
        isPlaying = true;
        ApplyEdgeFades(audioSamples, sampleRate, fadeIn: true, fadeOut: isLast);
        SendToNative(audioSamples, true);
    }

    public void AppendSamples(NativeArray<float> audioSamples, bool isLast = false)
    {
        totalSamplesSent += audioSamples.Length;
        // This reuses the rate stored by StartPlay. If StartPlay never ran, the rate is 0 and no
        // fade is applied.
        ApplyEdgeFades(audioSamples, SampleRate, fadeIn: false, fadeOut: isLast);
        SendToNative(audioSamples, false);
    }

    public void Interrupt()
    {
        // With isPlaying false, RemainingTimeSec returns 0, so IsFinished becomes true at once.
        isPlaying = false;
        NativeApi.SendInferenceAudioInterrupt();
    }

    public bool IsFinished()
    {
        return RemainingTimeSec <= 0;
    }

    public float RemainingTimeSec
    {
        get
        {
            if (!isPlaying || SampleRate == 0) return 0;
            float elapsed = Time.realtimeSinceStartup - playStartTime;
            // For example, 96000 samples at 48000 Hz give 2 s. After 0.5 s have elapsed, 1.5 s
            // remain.
            float totalDuration = (float)totalSamplesSent / SampleRate;
            return Mathf.Max(0, totalDuration - elapsed);
        }
    }

    public double? TotalPlayedSeconds => null;

    private unsafe static void SendToNative(NativeArray<float> audioSamples, bool isFirst)
    {
        // The raw read-only pointer is valid only while the NativeArray is allocated.
        NativeApi.SendInferenceAudioBatch((IntPtr)NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(audioSamples),
            audioSamples.Length, isFirst);
    }

    /// <summary>
    /// Fade the session boundaries: fade-in on the first clip, fade-out on
    /// the final one, and nothing in between. The native side only knows
    /// "start/continue" via isFirst.
    /// </summary>
    private void ApplyEdgeFades(NativeArray<float> samples, int sampleRate, bool fadeIn, bool fadeOut)
    {
        if (!edgeFadeEnabled) return;
        if (!fadeIn && !fadeOut) return;
        if (sampleRate <= 0 || samples.Length == 0) return;

        // The result is at least 2 samples, so the ramp denominator below is never zero.
        int fadeSamples = Mathf.Max(2, sampleRate * FadeMs / 1000);
        // When fading both edges, don't fade more than half of the clip, or in/out overlap.
        int limit = (fadeIn && fadeOut) ? samples.Length / 2 : samples.Length;
        fadeSamples = Mathf.Min(fadeSamples, limit);
        // This catches clips shorter than 2 samples, or 4 when both edges fade, after the limit is
        // applied.
        if (fadeSamples < 2) return;

        // The ramp runs from 0 to 1 inclusive. With 960 fade samples, sample 0 gets gain 0 and
        // sample 959 gets 959/959 = 1.
        float invDen = 1f / (fadeSamples - 1);
        if (fadeIn)
        {
            for (int i = 0; i < fadeSamples; i++)
                samples[i] *= i * invDen;
        }
        if (fadeOut)
        {
            // The fade-out mirrors the fade-in, so the clip's last sample ends at gain 0.
            int start = samples.Length - fadeSamples;
            for (int i = 0; i < fadeSamples; i++)
                samples[start + i] *= 1f - i * invDen;
        }
    }
}
