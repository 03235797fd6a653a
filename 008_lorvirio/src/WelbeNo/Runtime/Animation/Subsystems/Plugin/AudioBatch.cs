using System.Buffers;

/// <summary>
/// One generation-sized piece of speech audio: the audio as received (for playback) and the audio
/// the generator consumes (raw samples for the server, or the native encoded batch).
/// </summary>
public struct AudioBatch
{
    public static readonly AudioBatch EMPTY = default;

    public string speechID;

    public float[] originalAudio;
    public int originalAudioLength;
    public int originalSampleRate;

    public float[] audioData;
    public int audioDataLength;
    public EncodedAudioBatchCPP encodedBatch;

    public bool isFirstGeneration;
    public bool isLastGeneration;

    private readonly bool useRentedArrayPool;

    public AudioBatch(float[] originalAudio, int originalAudioLength, int originalSampleRate,
        float[] audioData, int audioDataLength, EncodedAudioBatchCPP encodedBatch,
        bool isFirstGeneration, bool isLastGeneration, string speechID, bool useRentedArrayPool)
    {
        this.originalAudio = originalAudio;
        this.originalAudioLength = originalAudioLength;
        this.originalSampleRate = originalSampleRate;
        this.audioData = audioData;
        this.audioDataLength = audioDataLength;
        this.encodedBatch = encodedBatch;
        this.isFirstGeneration = isFirstGeneration;
        this.isLastGeneration = isLastGeneration;
        this.speechID = speechID;
        this.useRentedArrayPool = useRentedArrayPool;
    }

    public void ReturnDataArrays()
    {
        if (!useRentedArrayPool)
            return;
        if (originalAudio != null && originalAudio.Length > 0)
            ArrayPool<float>.Shared.Return(originalAudio);
        if (audioData != null && audioData.Length > 0 && audioData != originalAudio)
            ArrayPool<float>.Shared.Return(audioData);
        originalAudio = null;
        audioData = null;
    }

    public void Dispose()
    {
        encodedBatch?.Dispose();
        encodedBatch = null;
        ReturnDataArrays();
    }
}
