/*
 * Owns a native ASR handle created with an original and a new frequency plus filter settings.
 * Reset clears its native state, and Dispose or the finalizer releases it once.
 */
using System;

public sealed class AudioCPP : IDisposable
{
    IntPtr handle;

    public AudioCPP(
        int origFreq,
        int newFreq,
        int lowpassWidth = 6,
        double rolloff = 0.99,
        int windowType = 0,
        double kaiserBeta = 0.0)
    {
        handle = AnimationPluginFunctions.ASR_Create(origFreq, newFreq, lowpassWidth, rolloff, windowType, kaiserBeta);
    }

    public void Reset()
    {
        AnimationPluginFunctions.ASR_Reset(handle);
    }

    public int GetMaxOutputLength(int inputLength)
    {
        return AnimationPluginFunctions.ASR_GetMaxOutputLength(handle, inputLength);
    }

    /// <summary>
    /// Null input or output is replaced by an empty array with length 0, and the result is whatever
    /// count ASR_Process reports. GetMaxOutputLength gives the native bound for sizing output.
    /// </summary>
    public int ProcessChunk(float[] input, float[] output)
    {
        int inLen = input == null ? 0 : input.Length;
        int outLen = output == null ? 0 : output.Length;

        return AnimationPluginFunctions.ASR_Process(handle, input ?? Array.Empty<float>(), inLen, output ?? Array.Empty<float>(), outLen);
    }

    public void Dispose()
    {
        if (handle != IntPtr.Zero)
        {
            AnimationPluginFunctions.ASR_Destroy(handle);
            handle = IntPtr.Zero;
        }

        GC.SuppressFinalize(this);
    }

    ~AudioCPP() => Dispose();
}
