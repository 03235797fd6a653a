/*
 * Copies a mono AudioClip's samples into a new float array and returns its frequency as
 * sampleRate. Clips with any other channel count throw ArgumentException.
 */
using System;
using UnityEngine;

public static class AudioClipConverter
{
    public static float[] GetMonoSamples(AudioClip clip, out int sampleRate)
    {
        if (clip.channels != 1)
            throw new ArgumentException($"Expected mono AudioClip but got {clip.channels} channels.", nameof(clip));

        sampleRate = clip.frequency;
        float[] samples = new float[clip.samples];
        clip.GetData(samples, 0);
        return samples;
    }
}
