/*
 * Declares the native AnimationCPP library's call surface, grouped by prefix: ANI_ functions work
 * on a handle and return results through caller-allocated arrays, ASR_ functions work on their own
 * handle built from two frequencies and filter settings, and most ACC_ and ABP_ calls return
 * nothing or a pointer and report back through the delegate types declared at the end. Each group
 * has a Create/Destroy pair whose IntPtr handle is passed as the first argument to the rest.
 * ABP_Create takes an ACC handle, and ABP_BatchCallback delivers an encoded batch, original audio
 * and first/last flags in the shape ACC_GenerateFaceFromBatch and ACC_GenerateBodyFromBatch
 * accept.
 */
using System;
using System.Runtime.InteropServices;

public static class AnimationPluginFunctions
{
    /// <summary>
    /// Library name the runtime's native loader resolves; every import below binds to it, so
    /// renaming the binary means changing only this constant.
    /// </summary>
    private const string DLL = "AnimationCPP";

    /// <summary>
    /// The ANI_ imports set no CallingConvention and so use the platform default, while the ACC_
    /// and ABP_ imports further down declare Cdecl explicitly.
    /// </summary>
    [DllImport(DLL)]
    public static extern IntPtr ANI_Create();

    [DllImport(DLL)]
    public static extern void ANI_Destroy(IntPtr handle);

    [DllImport(DLL)]
    public static extern int ANI_LoadModels(IntPtr handle);

    /// <summary>
    /// Returns nothing; ANI_IsLoaded returns an int that a caller can poll afterwards on the same
    /// handle.
    /// </summary>
    [DllImport(DLL)]
    public static extern void ANI_LoadModelsAsync(IntPtr handle);

    [DllImport(DLL)]
    public static extern int ANI_IsLoaded(IntPtr handle);

    /// <summary>
    /// The string has no MarshalAs and uses default marshaling, which for a DllImport without a
    /// CharSet is ANSI, the same as the explicit LPStr on ACC_SetAcceleration.
    /// </summary>
    [DllImport(DLL)]
    public static extern void ANI_SetAcceleration(IntPtr handle, string acceleration);

    /// <summary>
    /// Arrays marshal as bare pointers, so each length argument is the only size the native side
    /// sees and must not exceed the length of its array.
    /// </summary>
    [DllImport(DLL)]
    public static extern void ANI_SetNoiseData(
        IntPtr handle,
        float[] bodyNoise, int bodyLen,
        float[] faceNoise, int faceLen,
        float[] denoiseNoise, int denoiseLen);

    /// <summary>
    /// outKeyframes is filled in place: a float[] is blittable and pinned for the call, so native
    /// writes land in the managed array, bounded by outKeyframesCapacity, with
    /// outKeyframeFloatCount receiving a float count.
    /// </summary>
    [DllImport(DLL)]
    public static extern int ANI_GenerateInbetween(
        IntPtr handle,
        float[] startKeyframes, int startFrameCount,
        float[] targetKeyframes, int targetFrameCount,
        int frameCount,
        int normalizeStartFrames,
        int normalizeTargetFrames,
        int smoothingWindowFrames,
        float blendStartFraction,
        ulong smoothJointMask,
        float[] outKeyframes, int outKeyframesCapacity,
        out int outKeyframeFloatCount);

    /// <summary>
    /// Uses the same capacity-plus-out-count convention as ANI_GenerateInbetween, here with a
    /// single input keyframe array and its frameCount.
    /// </summary>
    [DllImport(DLL)]
    public static extern int ANI_NormalizeFullAnimation(
        IntPtr handle,
        float[] keyframes, int frameCount,
        float[] outKeyframes, int outKeyframesCapacity,
        out int outKeyframeFloatCount);

    /// <summary>
    /// Takes only a sample count, so a rollout count can be obtained before any audio is handed to
    /// ANI_EncodeAudio.
    /// </summary>
    [DllImport(DLL)]
    public static extern int ANI_GetEncodedAudioRolloutCount(IntPtr handle, int audioSampleCount);

    /// <summary>
    /// Both index arrays share idxCapacityPerStream, so each needs at least that many elements, and
    /// long[] maps to 64-bit integers natively. outRolloutCount and the two arrays match what the
    /// two Generate*FromEncodedAudio calls take back as idxHubert, idxBeats and rolloutCount.
    /// </summary>
    [DllImport(DLL)]
    public static extern int ANI_EncodeAudio(
        IntPtr handle,
        float[] audio, int audioSampleCount,
        long[] outIdxHubert,
        long[] outIdxBeats,
        int idxCapacityPerStream,
        out int outRolloutCount);

    /// <summary>
    /// style and seed are plain ints, and normalizeStartFrames is a flag carried as an int like the
    /// other flags in this class.
    /// </summary>
    [DllImport(DLL)]
    public static extern int ANI_GenerateBodyFromEncodedAudio(
        IntPtr handle,
        long[] idxHubert,
        long[] idxBeats,
        int rolloutCount,
        float[] startKeyframes, int startKeyframeFloatCount,
        float[] targetPos, float targetYaw,
        int denoiseSteps,
        int style,
        int seed,
        int normalizeStartFrames,
        float[] outKeyframes, int outKeyframesCapacity,
        out int outKeyframeFloatCount);

    [DllImport(DLL)]
    public static extern int ANI_GenerateFaceFromEncodedAudio(
        IntPtr handle,
        long[] idxHubert,
        long[] idxBeats,
        int rolloutCount,
        float[] startFaceBlendshapes, int startFaceFloatCount,
        int denoiseSteps,
        int style,
        int seed,
        float[] outBlendshapes, int outBlendshapesCapacity,
        out int outBlendshapeFloatCount);

    [DllImport(DLL)]
    public static extern void ANI_Abort(IntPtr handle);

    [DllImport(DLL)]
    public static extern void ANI_Reset(IntPtr handle);

    /// <summary>
    /// Takes both frequencies and every filter parameter in one call; the returned handle is the
    /// first argument of the other ASR_ functions and is released by ASR_Destroy.
    /// </summary>
    [DllImport(DLL)]
    public static extern IntPtr ASR_Create(
        int origFreq,
        int newFreq,
        int lowpassWidth,
        double rolloff,
        int windowType,
        double kaiserBeta);

    [DllImport(DLL)]
    public static extern void ASR_Destroy(IntPtr handle);

    [DllImport(DLL)]
    public static extern void ASR_Reset(IntPtr handle);

    /// <summary>
    /// Sizing step for ASR_Process: calling it with the same inputLength gives a length to allocate
    /// output with and pass as outputCapacity.
    /// </summary>
    [DllImport(DLL)]
    public static extern int ASR_GetMaxOutputLength(IntPtr handle, int inputLength);

    /// <summary>
    /// output is written in place and bounded by outputCapacity; there is no out parameter, so the
    /// int return is all the call reports back.
    /// </summary>
    [DllImport(DLL)]
    public static extern int ASR_Process(
        IntPtr handle,
        float[] input,
        int inputLength,
        float[] output,
        int outputCapacity);

    /// <summary>
    /// From here on each import declares Cdecl, and the delegate types passed to the Set*Callback
    /// functions are marked Cdecl to match.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr ACC_Create();

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void ACC_Destroy(IntPtr h);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ACC_LoadModels(IntPtr h);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void ACC_LoadModelsAsync(IntPtr h);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern int ACC_IsLoaded(IntPtr h);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void ACC_SetAcceleration(
        IntPtr h,
        [MarshalAs(UnmanagedType.LPStr)] string acceleration);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void ACC_SetNoiseData(
        IntPtr h,
        [In] float[] bodyNoise, int bodyLen,
        [In] float[] faceNoise, int faceLen,
        [In] float[] denoiseNoise, int denoiseLen);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void ACC_PollCallbacks(IntPtr h);

    /// <summary>
    /// Returns nothing; the matching result shape is ACC_InBetweenResultCallback, whose speechID
    /// lets a receiver tell which request a result belongs to.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void ACC_StartInBetweenGeneration(
        IntPtr h,
        [MarshalAs(UnmanagedType.LPStr)] string speechID,
        [In] float[] startBodyFrames, int startBodyFrameCount,
        [In] float[] targetBodyFrames, int targetBodyFrameCount,
        int frameCount,
        int normalizeStartFrames,
        int normalizeTargetFrames,
        int smoothingWindowFrames,
        float blendStartFraction,
        ulong smoothJointMask,
        int collectTiming);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void ACC_CancelCurrentGenerationChain(IntPtr h);

    /// <summary>
    /// The runtime does not keep a delegate alive for native code, so the caller must hold a
    /// reference to cb as long as the native side may invoke it; the same holds for every
    /// Set*Callback import below.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void ACC_SetInBetweenResultCallback(
        IntPtr h,
        ACC_InBetweenResultCallback cb);

    /// <summary>
    /// Binds the new handle to an ACC handle, so an ACC handle from ACC_Create must already exist
    /// when this is called.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr ABP_Create(int inputSampleRate, IntPtr acc);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void ABP_Destroy(IntPtr h);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void ABP_SetBatchCallback(IntPtr h, ABP_BatchCallback cb);

    /// <summary>
    /// Each call passes one chunk of samples with its own sampleRate under a speechID; ABP_Finish
    /// takes the same speechID string.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void ABP_ProcessAudioDelta(
        IntPtr h,
        [MarshalAs(UnmanagedType.LPStr)] string speechID,
        [In] float[] samples,
        int count,
        int sampleRate);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void ABP_Finish(
        IntPtr h,
        [MarshalAs(UnmanagedType.LPStr)] string speechID);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void ABP_Reset(IntPtr h);

    /// <summary>
    /// Releases an encodedBatch pointer of the kind delivered by ABP_BatchCallback.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void ACC_DestroyEncodedBatch(IntPtr enc);

    /// <summary>
    /// Takes a context pointer such as the ctxOut delivered by ACC_BodyContextResultCallback.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void ACC_DestroyBodyGenerationContext(IntPtr ctx);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void ACC_DestroyFaceGenerationContext(IntPtr ctx);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void ACC_SetFaceContextResultCallback(
        IntPtr h,
        ACC_FaceContextResultCallback cb);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void ACC_SetBodyContextResultCallback(
        IntPtr h,
        ACC_BodyContextResultCallback cb);

    /// <summary>
    /// requestID is a ulong, the same type ACC_BodyContextResultCallback carries beside speechID,
    /// which lets a receiver pair each context result with the request that asked for it.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void ACC_RequestBodyGenerationContext(
        IntPtr h,
        [MarshalAs(UnmanagedType.LPStr)] string speechID,
        ulong requestID,
        [In] float[] startBodyFrames,
        int startBodyFloatCount,
        int normalizeStartFrames);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void ACC_RequestFaceGenerationContext(
        IntPtr h,
        [MarshalAs(UnmanagedType.LPStr)] string speechID,
        ulong requestID,
        [In] float[] startFaceFrames,
        int startFaceFloatCount);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void ACC_SetFaceBatchResultCallback(
        IntPtr h,
        ACC_FaceBatchResultCallback cb);

    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void ACC_SetBodyBatchResultCallback(
        IntPtr h,
        ACC_BodyBatchResultCallback cb);

    /// <summary>
    /// encodedBatch, originalAudio with its count and rate, and the two first/last flags line up
    /// with the arguments of ABP_BatchCallback; here originalAudio is a float[], whereas the
    /// callback delivers an IntPtr that must first be copied into an array, for example with
    /// Marshal.Copy.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr ACC_GenerateFaceFromBatch(
        IntPtr h,
        [MarshalAs(UnmanagedType.LPStr)] string speechID,
        IntPtr ctxIn,
        IntPtr encodedBatch,
        [In] float[] originalAudio,
        int originalAudioCount,
        int originalSampleRate,
        int isFirstGeneration,
        int isLastGeneration,
        int faceDenoiseSteps,
        int faceStyle,
        int seed,
        int collectTiming);

    /// <summary>
    /// The Mix variant adds faceStyleIds and faceStyleWeights, which share faceStyleCount, so both
    /// arrays need at least that many entries; three styles, for example, need an int[3] and a
    /// float[3].
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr ACC_GenerateFaceFromBatchMix(
        IntPtr h,
        [MarshalAs(UnmanagedType.LPStr)] string speechID,
        IntPtr ctxIn,
        IntPtr encodedBatch,
        [In] float[] originalAudio,
        int originalAudioCount,
        int originalSampleRate,
        int isFirstGeneration,
        int isLastGeneration,
        int faceDenoiseSteps,
        int faceStyle,
        [In] int[] faceStyleIds,
        [In] float[] faceStyleWeights,
        int faceStyleCount,
        int seed,
        int collectTiming);

    /// <summary>
    /// Unlike the face call, no original audio is passed; targetPos and targetYaw are taken
    /// instead.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr ACC_GenerateBodyFromBatch(
        IntPtr h,
        [MarshalAs(UnmanagedType.LPStr)] string speechID,
        IntPtr ctxIn,
        IntPtr encodedBatch,
        int isFirstGeneration,
        int isLastGeneration,
        [In] float[] targetPos,
        float targetYaw,
        int bodyDenoiseSteps,
        int bodyStyle,
        int seed,
        int collectTiming);

    /// <summary>
    /// bodyStyleIds and bodyStyleWeights follow the same shared-count rule as the face Mix call,
    /// sized by bodyStyleCount.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr ACC_GenerateBodyFromBatchMix(
        IntPtr h,
        [MarshalAs(UnmanagedType.LPStr)] string speechID,
        IntPtr ctxIn,
        IntPtr encodedBatch,
        int isFirstGeneration,
        int isLastGeneration,
        [In] float[] targetPos,
        float targetYaw,
        int bodyDenoiseSteps,
        int bodyStyle,
        [In] int[] bodyStyleIds,
        [In] float[] bodyStyleWeights,
        int bodyStyleCount,
        int seed,
        int collectTiming);

    /// <summary>
    /// speechID is marshaled from a native char pointer into a new managed string, while
    /// originalAudio stays a raw pointer that a handler reads with Marshal.Copy using
    /// originalAudioLength.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ABP_BatchCallback(
        [MarshalAs(UnmanagedType.LPStr)] string speechID,
        IntPtr encodedBatch,
        IntPtr originalAudio,
        int originalAudioLength,
        int originalSampleRate,
        int isFirstGeneration,
        int isLastGeneration);

    /// <summary>
    /// bodyFrames is only a pointer, so a handler copies it into a float[] using bodyFramesLength
    /// before building anything from it; success and both generation flags arrive as ints.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ACC_BodyBatchResultCallback(
        [MarshalAs(UnmanagedType.LPStr)] string speechID,
        IntPtr bodyFrames,
        int bodyFramesLength,
        int frameCount,
        int success,
        int isFirstGeneration,
        int isLastGeneration,
        float avgRolloutMs);

    /// <summary>
    /// Carries the same speechID and requestID types as ACC_RequestBodyGenerationContext; ctxOut is
    /// an IntPtr of the kind ACC_DestroyBodyGenerationContext accepts.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ACC_BodyContextResultCallback(
        [MarshalAs(UnmanagedType.LPStr)] string speechID,
        ulong requestID,
        int success,
        IntPtr ctxOut);

    /// <summary>
    /// Delivers face frames and the original audio together, each as a raw pointer with its own
    /// length, so one handler receives the animation and its audio at once.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ACC_FaceBatchResultCallback(
        [MarshalAs(UnmanagedType.LPStr)] string speechID,
        IntPtr faceFrames,
        int faceFramesLength,
        IntPtr originalAudio,
        int originalAudioLength,
        int originalSampleRate,
        int frameCount,
        int success,
        int isFirstGeneration,
        int isLastGeneration,
        float avgRolloutMs);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ACC_FaceContextResultCallback(
        [MarshalAs(UnmanagedType.LPStr)] string speechID,
        ulong requestID,
        int success,
        IntPtr ctxOut);

    /// <summary>
    /// Same shape as ACC_BodyBatchResultCallback, minus the first/last generation flags.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ACC_InBetweenResultCallback(
        [MarshalAs(UnmanagedType.LPStr)] string speechID,
        IntPtr bodyFrames,
        int bodyFramesLength,
        int frameCount,
        int success,
        float avgRolloutMs);
}
