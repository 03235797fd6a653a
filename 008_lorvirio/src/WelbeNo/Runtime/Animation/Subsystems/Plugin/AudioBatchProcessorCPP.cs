/*
 * Feeds audio chunks to a native batch processor linked to an AnimationGenerationCPP handle, and
 * raises OnAudioDataReadyBatch for each AudioBatch the native code hands back. Callbacks reach the
 * object through a thread-static field that is set only while ProcessAudioDelta or Finish runs on
 * the calling thread. A batch delivered at any other time is disposed and dropped.
 */
using System;
using System.Buffers;
using System.Runtime.InteropServices;
using AOT;
using UnityEngine;

public sealed class AudioBatchProcessorCPP : IDisposable
{
    IntPtr handle;
    GCHandle callbackHandle;

    /// <summary>
    /// ThreadStatic, so each thread sees only the processor it is currently driving.
    /// </summary>
    [ThreadStatic]
    static AudioBatchProcessorCPP _callbackTarget;

    public event Action<AudioBatch> OnAudioDataReadyBatch;

    public AudioBatchProcessorCPP(AnimationGenerationCPP generation, int inputSampleRate = 24000)
    {
        handle = AnimationPluginFunctions.ABP_Create(inputSampleRate, generation.Handle);
        if (handle == IntPtr.Zero)
        {
            throw new InvalidOperationException("ABP_Create failed");
        }

        var cb = new AnimationPluginFunctions.ABP_BatchCallback(OnBatchCallbackStatic);
        callbackHandle = GCHandle.Alloc(cb);
        AnimationPluginFunctions.ABP_SetBatchCallback(handle, cb);
    }

    /// <summary>
    /// The encoded batch is wrapped before the target check so it can be disposed when there is no
    /// target. Otherwise the audio is copied into a rented array, or Array.Empty for length zero.
    /// The AudioBatch is built with useRentedArrayPool set and handed to the event handlers.
    /// </summary>
    [MonoPInvokeCallback(typeof(AnimationPluginFunctions.ABP_BatchCallback))]
    static void OnBatchCallbackStatic(
        string speechID,
        IntPtr encodedBatch,
        IntPtr originalAudio,
        int originalAudioLength,
        int originalSampleRate,
        int isFirstGeneration,
        int isLastGeneration)
    {
        var encodedBatchCpp = EncodedAudioBatchCPP.FromNativeHandle(encodedBatch);

        var inst = _callbackTarget;

        if (inst == null)
        {
            encodedBatchCpp?.Dispose();
            return;
        }

        float[] originalAudioArr = originalAudioLength > 0
            ? ArrayPool<float>.Shared.Rent(originalAudioLength)
            : Array.Empty<float>();

        if (originalAudioLength > 0)
            Marshal.Copy(originalAudio, originalAudioArr, 0, originalAudioLength);

        var batch = new AudioBatch(
            originalAudioArr,
            originalAudioLength,
            originalSampleRate,
            null,
            0,
            encodedBatchCpp,
            isFirstGeneration == 1,
            isLastGeneration == 1,
            speechID,
            useRentedArrayPool: true);

        inst.OnAudioDataReadyBatch?.Invoke(batch);
    }

    /// <summary>
    /// Null or empty deltas return without a native call, and a null inputSampleRate is sent as 0.
    /// The finally block clears the target even if the native call throws.
    /// </summary>
    public void ProcessAudioDelta(string speechID, float[] audioDelta, int? inputSampleRate = null)
    {
        if (audioDelta == null || audioDelta.Length == 0)
            return;

        _callbackTarget = this;
        try
        {
            AnimationPluginFunctions.ABP_ProcessAudioDelta(
                handle,
                speechID,
                audioDelta,
                audioDelta.Length,
                inputSampleRate ?? 0);
        }
        finally
        {
            _callbackTarget = null;
        }
    }

    /// <summary>
    /// Sets the target the same way, so any batch the native finish emits on this thread reaches
    /// the event.
    /// </summary>
    public void Finish(string speechID)
    {
        _callbackTarget = this;
        try
        {
            AnimationPluginFunctions.ABP_Finish(handle, speechID);
        }
        finally
        {
            _callbackTarget = null;
        }
    }

    public void Reset()
    {
        AnimationPluginFunctions.ABP_Reset(handle);
    }

    public void Dispose()
    {
        if (handle != IntPtr.Zero)
        {
            AnimationPluginFunctions.ABP_Destroy(handle);
            handle = IntPtr.Zero;
        }

        if (callbackHandle.IsAllocated) callbackHandle.Free();
        GC.SuppressFinalize(this);
    }

    ~AudioBatchProcessorCPP() => Dispose();
}
