/*
 * Wraps a native animation-generation object and turns its asynchronous results into managed
 * NativeResult values. The constructor creates the native handle and registers five static
 * callbacks. Their delegates are pinned with GCHandles, and the callbacks reach the live object
 * through the static _instance. Request methods start face, body, context and in-between work on
 * the native side. The callbacks copy returned frames and audio into pooled arrays, or wrap
 * returned context handles, and then enqueue a NativeResult for the caller to drain from results.
 * Consumers own what they dequeue: pooled arrays go back through FreeDataArrays, and context
 * wrappers need Dispose.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Threading.Tasks;
using AOT;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;

public sealed class AnimationGenerationCPP : IDisposable
{
    /// <summary>
    /// Native object created by ACC_Create. Every plugin call below passes it, and it is zero after
    /// Dispose.
    /// </summary>
    IntPtr handle;

    /// <summary>
    /// Each GCHandle keeps one callback delegate reachable for as long as native code may hold its
    /// function pointer. Dispose frees them only after the native object is destroyed.
    /// </summary>
    GCHandle inbetweenCallbackHandle;
    GCHandle faceBatchCallbackHandle;
    GCHandle bodyBatchCallbackHandle;
    GCHandle faceContextCallbackHandle;
    GCHandle bodyContextCallbackHandle;
    /// <summary>
    /// Static callbacks get no instance argument, so they look up this field. Only the most
    /// recently constructed object receives results, and once Dispose sets it to null, later
    /// callbacks drop their data.
    /// </summary>
    static AnimationGenerationCPP _instance;
    internal IntPtr Handle => handle;

    /// <summary>
    /// Filled by the callbacks in arrival order, one entry per callback. The caller dequeues
    /// entries and releases their arrays or contexts.
    /// </summary>
    public Queue<NativeResult> results = new Queue<NativeResult>();

    public AnimationGenerationCPP()
    {
        // Set before any callback is registered, so a result delivered at any point afterwards
        // finds this object.
        _instance = this;
        handle = AnimationPluginFunctions.ACC_Create();

        // Each delegate is created, pinned with GCHandle.Alloc, then handed to the plugin. Without
        // the handle the collector could reclaim the delegate while native code still calls it.
        var inbetweenCallback = new AnimationPluginFunctions.ACC_InBetweenResultCallback(OnInBetweenResultCallbackStatic);
        inbetweenCallbackHandle = GCHandle.Alloc(inbetweenCallback);
        AnimationPluginFunctions.ACC_SetInBetweenResultCallback(handle, inbetweenCallback);

        var faceCb = new AnimationPluginFunctions.ACC_FaceBatchResultCallback(OnFaceBatchResultCallbackStatic);
        faceBatchCallbackHandle = GCHandle.Alloc(faceCb);
        AnimationPluginFunctions.ACC_SetFaceBatchResultCallback(handle, faceCb);

        var bodyCb = new AnimationPluginFunctions.ACC_BodyBatchResultCallback(OnBodyBatchResultCallbackStatic);
        bodyBatchCallbackHandle = GCHandle.Alloc(bodyCb);
        AnimationPluginFunctions.ACC_SetBodyBatchResultCallback(handle, bodyCb);

        var faceCtxCb = new AnimationPluginFunctions.ACC_FaceContextResultCallback(OnFaceContextResultCallbackStatic);
        faceContextCallbackHandle = GCHandle.Alloc(faceCtxCb);
        AnimationPluginFunctions.ACC_SetFaceContextResultCallback(handle, faceCtxCb);

        var bodyCtxCb = new AnimationPluginFunctions.ACC_BodyContextResultCallback(OnBodyContextResultCallbackStatic);
        bodyContextCallbackHandle = GCHandle.Alloc(bodyCtxCb);
        AnimationPluginFunctions.ACC_SetBodyContextResultCallback(handle, bodyCtxCb);
    }

    /// <summary>
    /// Hands control to ACC_PollCallbacks with this object's handle; results show up in results
    /// through the static callbacks.
    /// </summary>
    public void PollCalbacks()
    {
        AnimationPluginFunctions.ACC_PollCallbacks(handle);
    }

    /// <summary>
    /// Marked with MonoPInvokeCallback because ahead-of-time compiled Unity builds can only call
    /// static methods back from native code. When success is zero it enqueues a failed SPEAKING
    /// FACE entry. Otherwise it copies faceFramesLength frame floats and originalAudioLength audio
    /// floats into rented arrays.
    /// </summary>
    [MonoPInvokeCallback(typeof(AnimationPluginFunctions.ACC_FaceBatchResultCallback))]
    static void OnFaceBatchResultCallbackStatic(
        string speechID,
        IntPtr faceFrames,
        int faceFramesLength,
        IntPtr originalAudio,
        int originalAudioLength,
        int originalSampleRate,
        int frameCount, int success,
        int isFirstGeneration,
        int isLastGeneration,
        float avgRolloutMs)
    {
        UnityInferenceLogger.Log(
            $"OnFaceBatchResultCallbackStatic received speechId:{speechID} success:{success} " +
            $"faceFrames:{faceFramesLength} audio:{originalAudioLength} sampleRate:{originalSampleRate} " +
            $"frameCount:{frameCount} first:{isFirstGeneration} last:{isLastGeneration} " +
            $"avgRolloutMs:{avgRolloutMs:F3}");
        var inst = _instance;
        // Without a live instance the result is dropped and nothing is rented.
        if (inst == null) return;
        if (success == 0)
        {
            UnityInferenceLogger.LogWarning("OnFaceBatchResultCallbackStatic failed speechId:" + speechID);
            inst.results.Enqueue(NativeResult.Failed(
                speechID,
                AnimationGenerationController.AnimationGenerationType.SPEAKING,
                BatchBranch.FACE));
            return;
        }

        // Rent can return a longer array than asked for, e.g. 1024 elements for a request of 1000.
        // The true lengths therefore travel with the result in faceFramesLength and
        // originalAudioLength, and the result owns these arrays until FreeDataArrays returns them.
        float[] faceFramesArr = ArrayPool<float>.Shared.Rent(faceFramesLength);
        float[] originalAudioArr = ArrayPool<float>.Shared.Rent(originalAudioLength);

        // A zero length skips the copy, so a null pointer with length zero is never read.
        if (faceFramesLength > 0)
            Marshal.Copy(faceFrames, faceFramesArr, 0, faceFramesLength);
        if (originalAudioLength > 0)
            Marshal.Copy(originalAudio, originalAudioArr, 0, originalAudioLength);

        inst.results.Enqueue(new NativeResult
        {
            speechID = speechID,
            success = true,
            generationType = AnimationGenerationController.AnimationGenerationType.SPEAKING,
            branch = BatchBranch.FACE,
            face = new FaceBatchResult
            {
                faceFrames = faceFramesArr,
                faceFramesLength = faceFramesLength,
                frameCount = frameCount,
                originalAudio = originalAudioArr,
                originalAudioLength = originalAudioLength,
                originalSampleRate = originalSampleRate,
                isFirstGeneration = isFirstGeneration == 1,
                isLastGeneration = isLastGeneration == 1,
                avgRolloutMs = avgRolloutMs
            }
        });
    }

    /// <summary>
    /// Same failure path as the face callback, but for BODY. On success the raw frame floats are
    /// copied into a temporary rented array and converted by AnimationGeneratorDataConverter into
    /// position and rotation arrays. The temporary array is then returned to the pool before the
    /// result is enqueued.
    /// </summary>
    [MonoPInvokeCallback(typeof(AnimationPluginFunctions.ACC_BodyBatchResultCallback))]
    static void OnBodyBatchResultCallbackStatic(
    string speechID,
    IntPtr bodyFrames,
    int bodyFramesLength,
    int frameCount, int success,
    int isFirstGeneration,
    int isLastGeneration,
    float avgRolloutMs)
    {
        UnityInferenceLogger.Log(
            $"OnBodyBatchResultCallbackStatic received speechId:{speechID} success:{success} " +
            $"bodyFrames:{bodyFramesLength} frameCount:{frameCount} first:{isFirstGeneration} " +
            $"last:{isLastGeneration} avgRolloutMs:{avgRolloutMs:F3}");

        var inst = _instance;
        if (inst == null)
            return;

        if (success == 0)
        {
            UnityInferenceLogger.LogWarning("OnBodyBatchResultCallbackStatic failed speechId:" + speechID);
            inst.results.Enqueue(NativeResult.Failed(
                speechID,
                AnimationGenerationController.AnimationGenerationType.SPEAKING,
                BatchBranch.BODY));
            return;
        }

        float[] bodyFramesArr = ArrayPool<float>.Shared.Rent(bodyFramesLength);

        if (bodyFramesLength > 0)
            Marshal.Copy(bodyFrames, bodyFramesArr, 0, bodyFramesLength);

        // bodyFramesLength is passed explicitly because the rented array can be longer than the
        // data.
        AnimationGeneratorDataConverter.ConvertGeneratedAnimation(
            bodyFramesArr,
            bodyFramesLength,
            out var outPositions,
            out var outRotations,
            out int outFrameCount);

        // The raw buffer goes back to the pool here; only the converted arrays travel with the
        // result.
        ArrayPool<float>.Shared.Return(bodyFramesArr);
        inst.results.Enqueue(new NativeResult
        {
            speechID = speechID,
            success = true,
            generationType = AnimationGenerationController.AnimationGenerationType.SPEAKING,
            branch = BatchBranch.BODY,
            body = new BodyBatchResult
            {
                positions = outPositions,
                rotations = outRotations,
                frameCount = frameCount,
                isFirstGeneration = isFirstGeneration == 1,
                isLastGeneration = isLastGeneration == 1,
                avgRolloutMs = avgRolloutMs
            }
        });
    }

    /// <summary>
    /// Delivers a face generation context. The handle is wrapped first, so the native context is
    /// still destroyed when no instance exists, and a zero handle gives a null context. The
    /// enqueued CONTEXT entry owns the wrapper. Success is any non-zero value and is recorded
    /// whether or not a context came back.
    /// </summary>
    [MonoPInvokeCallback(typeof(AnimationPluginFunctions.ACC_FaceContextResultCallback))]
    static void OnFaceContextResultCallbackStatic(
        string speechID,
        ulong requestID,
        int success,
        IntPtr ctxOut)
    {
        var ctx = FaceGenerationContextCPP.FromNativeHandle(ctxOut);
        var inst = _instance;
        if (inst == null)
        {
            ctx?.Dispose();
            return;
        }
        inst.results.Enqueue(new NativeResult
        {
            speechID = speechID,
            success = success != 0,
            generationType = AnimationGenerationController.AnimationGenerationType.CONTEXT,
            branch = BatchBranch.FACE,
            contextRequestID = requestID,
            faceContext = ctx
        });
    }

    /// <summary>
    /// Body counterpart of the face context callback, with the same ownership rules: the context is
    /// disposed here when no instance exists, and otherwise owned by the enqueued CONTEXT entry.
    /// </summary>
    [MonoPInvokeCallback(typeof(AnimationPluginFunctions.ACC_BodyContextResultCallback))]
    static void OnBodyContextResultCallbackStatic(
        string speechID,
        ulong requestID,
        int success,
        IntPtr ctxOut)
    {
        var ctx = BodyGenerationContextCPP.FromNativeHandle(ctxOut);
        var inst = _instance;
        if (inst == null)
        {
            ctx?.Dispose();
            return;
        }
        inst.results.Enqueue(new NativeResult
        {
            speechID = speechID,
            success = success != 0,
            generationType = AnimationGenerationController.AnimationGenerationType.CONTEXT,
            branch = BatchBranch.BODY,
            contextRequestID = requestID,
            bodyContext = ctx
        });
    }

    /// <summary>
    /// Enqueues in-between results as INBETWEEN BODY entries. Frames are read one float at a time
    /// through UnsafeUtility.ReadArrayElement rather than Marshal.Copy. With bodyFramesLength zero
    /// the loop does not run and the pointer is never read.
    /// </summary>
    [MonoPInvokeCallback(typeof(AnimationPluginFunctions.ACC_InBetweenResultCallback))]
    static unsafe void OnInBetweenResultCallbackStatic(
        string speechID,
        IntPtr bodyFrames,
        int bodyFramesLength,
        int frameCount, int success,
        float avgRolloutMs)
    {
        var inst = _instance;
        if (inst == null) return;

        if (success == 0)
        {
            inst.results.Enqueue(NativeResult.Failed(
                speechID,
                AnimationGenerationController.AnimationGenerationType.INBETWEEN,
                BatchBranch.BODY));
            return;
        }

        float[] framesArray = ArrayPool<float>.Shared.Rent(bodyFramesLength);

        for (int i = 0; i < bodyFramesLength; i++)
        {
            framesArray[i] = UnsafeUtility.ReadArrayElement<float>(bodyFrames.ToPointer(), i);
        }

        // Converted the same way as speaking body frames, and the temporary buffer is returned
        // right after.
        AnimationGeneratorDataConverter.ConvertGeneratedAnimation(
            framesArray, bodyFramesLength,
            out var outPositions,
            out var outRotations,
            out int outFrameCount);

        ArrayPool<float>.Shared.Return(framesArray);

        inst.results.Enqueue(new NativeResult
        { 
            speechID = speechID,
            success = true,
            generationType = AnimationGenerationController.AnimationGenerationType.INBETWEEN,
            branch = BatchBranch.BODY,
            body = new BodyBatchResult
            {
                positions = outPositions,
                rotations = outRotations,
                frameCount = frameCount,
                avgRolloutMs = avgRolloutMs
            }
        });
    }

    /// <summary>
    /// One queued result, where generationType and branch tell which fields apply. face is used for
    /// SPEAKING FACE, and body for SPEAKING or INBETWEEN BODY. faceContext or bodyContext, together
    /// with contextRequestID, are used for CONTEXT entries. Entries built by Failed carry only the
    /// identifying fields.
    /// </summary>
    public struct NativeResult
    {
        public string speechID;
        public AnimationGenerationController.AnimationGenerationType generationType;
        public BatchBranch branch;
        public bool success;

        public ulong contextRequestID;
        public FaceGenerationContextCPP faceContext;
        public BodyGenerationContextCPP bodyContext;

        public FaceBatchResult face;
        public BodyBatchResult body;

        /// <summary>
        /// Returns both branches' pooled arrays. The unused branch has null arrays, so its call
        /// does nothing. Because this is a struct, only this copy's fields are cleared; other
        /// copies still reference the returned arrays.
        /// </summary>
        public void FreeDataArrays()
        {
            face.FreeDataArrays();
            body.FreeDataArrays();
        }

        public static NativeResult Failed(
            string speechID,
            AnimationGenerationController.AnimationGenerationType generationType,
            BatchBranch branch)
        {
            return new NativeResult
            {
                speechID = speechID,
                generationType = generationType,
                branch = branch,
                success = false
            };
        }
    }

    /// <summary>
    /// Synchronous load; a non-zero native result means success.
    /// </summary>
    public bool LoadModels() => AnimationPluginFunctions.ACC_LoadModels(handle) != 0;

    /// <summary>
    /// Starts native loading, then polls ACC_IsLoaded every 50 ms until it reports non-zero.
    /// Cancellation during a delay makes Task.Delay throw OperationCanceledException. Cancellation
    /// seen at the loop check returns normally even though loading has not finished.
    /// </summary>
    public async ValueTask LoadModelsAsync(CancellationToken ct)
    {
        AnimationPluginFunctions.ACC_LoadModelsAsync(handle);
        while (!ct.IsCancellationRequested)
        {
            if (AnimationPluginFunctions.ACC_IsLoaded(handle) != 0)
                return;
            await Task.Delay(50, ct);
        }
    }

    public bool IsLoaded => AnimationPluginFunctions.ACC_IsLoaded(handle) != 0;
    public void SetAcceleration(string acceleration) =>
        AnimationPluginFunctions.ACC_SetAcceleration(handle, acceleration);

    /// <summary>
    /// Null arrays are sent with length 0; e.g. SetNoiseData(b, null, d) passes faceNoise as null
    /// with length 0.
    /// </summary>
    public void SetNoiseData(float[] bodyNoise, float[] faceNoise, float[] denoiseNoise) =>
        AnimationPluginFunctions.ACC_SetNoiseData(
            handle,
            bodyNoise, bodyNoise != null ? bodyNoise.Length : 0,
            faceNoise, faceNoise != null ? faceNoise.Length : 0,
            denoiseNoise, denoiseNoise != null ? denoiseNoise.Length : 0);

    /// <summary>
    /// A null start array is replaced by an empty one with length 0, so the native side always
    /// receives an array. Nothing is returned here; CONTEXT entries in results carry the request ID
    /// the native side reports.
    /// </summary>
    public void RequestFaceGenerationContext(string speechID, ulong requestID, float[] startFaceFrames) =>
        AnimationPluginFunctions.ACC_RequestFaceGenerationContext(
            handle, speechID, requestID,
            startFaceFrames ?? Array.Empty<float>(),
            startFaceFrames != null ? startFaceFrames.Length : 0);

    /// <summary>
    /// Same null handling as the face request, with normalizeStartFrames sent as 1 or 0.
    /// </summary>
    public void RequestBodyGenerationContext(
        string speechID,
        ulong requestID,
        float[] startBodyFrames,
        bool normalizeStartFrames) =>
        AnimationPluginFunctions.ACC_RequestBodyGenerationContext(
            handle, speechID, requestID,
            startBodyFrames ?? Array.Empty<float>(),
            startBodyFrames != null ? startBodyFrames.Length : 0,
            normalizeStartFrames ? 1 : 0);

    /// <summary>
    /// Calls the native face step for one audio batch and wraps the returned context handle, or
    /// returns null when the native call returns zero. ctxIn and batch.encodedBatch are
    /// dereferenced, so both must be non-null. The returned wrapper belongs to the caller, and
    /// ctxIn is not disposed here.
    /// </summary>
    public FaceGenerationContextCPP GenerateFaceFromBatch(
        string speechID,
        FaceGenerationContextCPP ctxIn,
        AudioBatch batch,
        AnimationGenerationConfig generationConfig,
        bool collectTiming)
    {
        IntPtr result;

        // When faceStyleMix has entries, the Mix entry point receives parallel style and weight
        // arrays. Otherwise only faceStyle is sent.
        if (StyleMix.HasEntries(generationConfig.faceStyleMix))
        {
            // The styles array length is sent as the entry count for both arrays.
            StyleMix.ToArrays(generationConfig.faceStyleMix, out var faceStyleMixStyles, out var faceStyleMixWeights);

            result = AnimationPluginFunctions.ACC_GenerateFaceFromBatchMix(
                handle,
                speechID,
                ctxIn.Handle,
                batch.encodedBatch.Handle,
                batch.originalAudio,
                batch.originalAudioLength,
                batch.originalSampleRate,
                batch.isFirstGeneration ? 1 : 0,
                batch.isLastGeneration ? 1 : 0,
                generationConfig.faceDenoiseSteps,
                generationConfig.faceStyle,
                faceStyleMixStyles,
                faceStyleMixWeights,
                faceStyleMixStyles.Length,
                generationConfig.seed,
                collectTiming ? 1 : 0);
        }
        else
        {
            result = AnimationPluginFunctions.ACC_GenerateFaceFromBatch(
                handle,
                speechID,
                ctxIn.Handle,
                batch.encodedBatch.Handle,
                batch.originalAudio,
                batch.originalAudioLength,
                batch.originalSampleRate,
                batch.isFirstGeneration ? 1 : 0,
                batch.isLastGeneration ? 1 : 0,
                generationConfig.faceDenoiseSteps,
                generationConfig.faceStyle,
                generationConfig.seed,
                collectTiming ? 1 : 0);
        }

        return FaceGenerationContextCPP.FromNativeHandle(result);
    }

    /// <summary>
    /// Body counterpart of GenerateFaceFromBatch. It makes the same mix-or-single choice using
    /// bodyStyleMix and adds targetPos and targetYaw, but passes no audio samples. It returns a new
    /// wrapper or null, owned by the caller.
    /// </summary>
    public BodyGenerationContextCPP GenerateBodyFromBatch(
        string speechID,
        BodyGenerationContextCPP ctxIn,
        AudioBatch batch,
        float[] targetPos,
        float targetYaw,
        AnimationGenerationConfig generationConfig,
        bool collectTiming)
    {
        IntPtr result;

        if (StyleMix.HasEntries(generationConfig.bodyStyleMix))
        {
            StyleMix.ToArrays(generationConfig.bodyStyleMix, out var bodyStyleMixStyles, out var bodyStyleMixWeights);

            result = AnimationPluginFunctions.ACC_GenerateBodyFromBatchMix(
                handle,
                speechID,
                ctxIn.Handle,
                batch.encodedBatch.Handle,
                batch.isFirstGeneration ? 1 : 0,
                batch.isLastGeneration ? 1 : 0,
                targetPos,
                targetYaw,
                generationConfig.bodyDenoiseSteps,
                generationConfig.bodyStyle,
                bodyStyleMixStyles,
                bodyStyleMixWeights,
                bodyStyleMixStyles.Length,
                generationConfig.seed,
                collectTiming ? 1 : 0);
        }
        else
        {
            result = AnimationPluginFunctions.ACC_GenerateBodyFromBatch(
                handle,
                speechID,
                ctxIn.Handle,
                batch.encodedBatch.Handle,
                batch.isFirstGeneration ? 1 : 0,
                batch.isLastGeneration ? 1 : 0,
                targetPos,
                targetYaw,
                generationConfig.bodyDenoiseSteps,
                generationConfig.bodyStyle,
                generationConfig.seed,
                collectTiming ? 1 : 0);
        }
        return BodyGenerationContextCPP.FromNativeHandle(result);
    }

    /// <summary>
    /// Both frame arrays must be non-null because their Length is read. The InbetweenFrameCount
    /// value is sent as its underlying int. The method returns nothing; frames are delivered later
    /// through the registered in-between callback.
    /// </summary>
    public void StartInBetweenGenerationChain(
        string speechID,
        float[] startBodyFrames,
        float[] targetBodyFrames,
        InbetweenFrameCount frameCount,
        bool normalizeStartFrames,
        bool normalizeTargetFrames,
        int smoothingWindowFrames,
        float blendStartFraction,
        ulong smoothJointMask,
        bool collectTiming)
    {
        AnimationPluginFunctions.ACC_StartInBetweenGeneration(
            handle,
            speechID,
            startBodyFrames,
            startBodyFrames.Length,
            targetBodyFrames,
            targetBodyFrames.Length,
            (int)frameCount,
            normalizeStartFrames ? 1 : 0,
            normalizeTargetFrames ? 1 : 0,
            smoothingWindowFrames,
            blendStartFraction,
            smoothJointMask,
            collectTiming ? 1 : 0);
    }

    public void CancelCurrentGenerationChain()
    {
        AnimationPluginFunctions.ACC_CancelCurrentGenerationChain(handle);
    }

    /// <summary>
    /// Clears _instance first so callbacks during or after teardown drop their data. It then
    /// destroys the native object and frees the delegate handles. A second call skips the destroy
    /// and the frees, because handle is zero and the GCHandles are no longer allocated.
    /// </summary>
    public void Dispose()
    {
        _instance = null;
        if (handle != IntPtr.Zero)
        {
            AnimationPluginFunctions.ACC_Destroy(handle);
            handle = IntPtr.Zero;
        }

        if (inbetweenCallbackHandle.IsAllocated) inbetweenCallbackHandle.Free();
        if (faceBatchCallbackHandle.IsAllocated) faceBatchCallbackHandle.Free();
        if (bodyBatchCallbackHandle.IsAllocated) bodyBatchCallbackHandle.Free();
        if (faceContextCallbackHandle.IsAllocated) faceContextCallbackHandle.Free();
        if (bodyContextCallbackHandle.IsAllocated) bodyContextCallbackHandle.Free();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Finalizer fallback that runs the same teardown when Dispose was never called.
    /// </summary>
    ~AnimationGenerationCPP() => Dispose();
}

/// <summary>
/// Face data for one SPEAKING FACE result. The arrays are rented from ArrayPool&lt;float&gt;.Shared
/// and can be longer than faceFramesLength and originalAudioLength.
/// </summary>
public struct FaceBatchResult
{
    public float[] faceFrames;
    public int faceFramesLength;
    public int frameCount;

    public float[] originalAudio;
    public int originalAudioLength;
    public int originalSampleRate;

    public bool isFirstGeneration;
    public bool isLastGeneration;
    public float avgRolloutMs;

    /// <summary>
    /// Returns each non-null array to the shared pool and nulls the field, so a second call on the
    /// same value does nothing.
    /// </summary>
    public void FreeDataArrays()
    {
        if (faceFrames != null)
            ArrayPool<float>.Shared.Return(faceFrames);

        if (originalAudio != null)
            ArrayPool<float>.Shared.Return(originalAudio);

        faceFrames = null;
        originalAudio = null;
    }
}

/// <summary>
/// Body data for one SPEAKING or INBETWEEN BODY result. positions and rotations come from
/// AnimationGeneratorDataConverter, and FreeDataArrays hands them to the shared pool.
/// </summary>
public struct BodyBatchResult
{
    public float[] positions;
    public float[] rotations;
    public int frameCount;

    public bool isFirstGeneration;
    public bool isLastGeneration;
    public float avgRolloutMs;

    /// <summary>
    /// Same return-then-null pattern as FaceBatchResult.FreeDataArrays.
    /// </summary>
    public void FreeDataArrays()
    {
        if (positions != null)
            ArrayPool<float>.Shared.Return(positions);

        if (rotations != null)
            ArrayPool<float>.Shared.Return(rotations);

        positions = null;
        rotations = null;
    }
}
