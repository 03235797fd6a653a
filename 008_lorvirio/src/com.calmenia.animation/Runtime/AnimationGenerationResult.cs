/*
 * Packs one generation step's output, face and body results plus the audio that produced them,
 * into a single value that callers pass around and later release. FromBatch builds a successful
 * result from separate face and body batch results. FreeDataArrays hands the pooled buffers back.
 */
using System.Buffers;

public struct AnimationGenerationResult
{
    public string speechID;

    public bool success;
    public AnimationResult animationResult;
    public float[] originalAudio;
    public int originalAudioLength;
    public int originalSampleRate;
    public bool isFirstGeneration;
    public bool isLastGeneration;
    public float avgRolloutMs;

    /// <summary>
    /// The result is always marked successful. The rollout time is the larger of the two batches',
    /// so the slower half decides it.
    /// </summary>
    public static AnimationGenerationResult FromBatch(
        string speechID, FaceBatchResult face, BodyBatchResult body)
        => new AnimationGenerationResult
        {
            speechID = speechID,
            success = true,
            animationResult = new AnimationResult
            {
                success = true,
                positions = body.positions,
                rotations = body.rotations,
                bodyFrameCount = body.frameCount,
                faceFrames = face.faceFrames,
                faceFramesLength = face.faceFramesLength
            },
            originalAudio = face.originalAudio,
            originalAudioLength = face.originalAudioLength,
            originalSampleRate = face.originalSampleRate,
            isFirstGeneration = face.isFirstGeneration,
            isLastGeneration = face.isLastGeneration,
            avgRolloutMs = System.Math.Max(face.avgRolloutMs, body.avgRolloutMs)
        };
 
    /// <summary>
    /// Returns pooled buffers, so the arrays must not be used afterwards and this should be called
    /// once per result. originalAudio has to come from ArrayPool&lt;float&gt;.Shared, because it is
    /// returned there.
    /// </summary>
    public void FreeDataArrays()
    {
        animationResult.FreeDataArrays();
        if (originalAudio != null)
            ArrayPool<float>.Shared.Return(originalAudio);
    }
}
