/*
 * Holds audio as a float sample array with its sample rate. It is built by copying caller samples,
 * or by filling silence, into one static shared list. That list is created on first use, cleared
 * on each call and freed only by DisposeShared, so each result is valid only until the next call.
 */
using Unity.Collections;
using UnityEngine;
using UnityEngine.Scripting;

public struct AIAudioData
{
    /// <summary>
    /// sampleRate 0 marks missing audio, which GetDuration reports as -1.
    /// </summary>
    public static AIAudioData EMPTY = new()
    {
        sampleRate = 0
    };
    
    public NativeArray<float> audioSamples;
    public int sampleRate;
    
    public static NativeList<float> TEMP_AUDIO_SAMPLES;
    
    public static void DisposeShared()
    {
        if (TEMP_AUDIO_SAMPLES.IsCreated)
            TEMP_AUDIO_SAMPLES.Dispose();
    }

    public float GetDuration()
    {
        if(sampleRate == 0)
            return -1;
        // For example, 48000 samples at 24000 Hz give 2 seconds.
        return audioSamples.Length * 1f / sampleRate;
    }

    public static unsafe AIAudioData CreateOnSharedArray(float[] samples, int samplesLength, int sampleRate)
    {
        if (!TEMP_AUDIO_SAMPLES.IsCreated)
            TEMP_AUDIO_SAMPLES = new NativeList<float>(samplesLength, Allocator.Persistent);
        TEMP_AUDIO_SAMPLES.Clear();
        // Only the first samplesLength entries are copied, so samples must hold at least that
        // many.
        fixed(float* p_samples = samples)
            TEMP_AUDIO_SAMPLES.AddRange(p_samples, samplesLength);
        return new AIAudioData
        {
            audioSamples = TEMP_AUDIO_SAMPLES.AsArray(),
            sampleRate = sampleRate
        };
    }
    
    public static AIAudioData CreateOnSharedArray(NativeArray<float> samples, int sampleRate)
    {
        if (!TEMP_AUDIO_SAMPLES.IsCreated)
            TEMP_AUDIO_SAMPLES = new NativeList<float>(samples.Length, Allocator.Persistent);
        TEMP_AUDIO_SAMPLES.Clear();
        TEMP_AUDIO_SAMPLES.AddRange(samples);
        return new AIAudioData
        {
            audioSamples = TEMP_AUDIO_SAMPLES.AsArray(),
            sampleRate = sampleRate
        };
    }

    public static AIAudioData CreateSilence(int sampleRate, int samplesCount)
    {
        if (!TEMP_AUDIO_SAMPLES.IsCreated)
            TEMP_AUDIO_SAMPLES = new NativeList<float>(samplesCount, Allocator.Persistent);
        TEMP_AUDIO_SAMPLES.Clear();
        // Zeros are appended one at a time, e.g. 16000 samples at 16000 Hz make one second of
        // silence.
        for(var i = 0; i < samplesCount; i++)
            TEMP_AUDIO_SAMPLES.Add(0f);
        return new AIAudioData
        {
            audioSamples = TEMP_AUDIO_SAMPLES.AsArray(),
            sampleRate = sampleRate
        };
    }
}
