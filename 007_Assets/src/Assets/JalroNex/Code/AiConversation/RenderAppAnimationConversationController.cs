/*
 * Drives speech-animation generation for one character and collects the finished batches for
 * review. Init picks either the server controller or a local controller wrapped in an
 * OfflineGenerationScheduler, and registers this object as the listener for generated batches.
 * StartGeneration prepares the start body and face frames and a target position, feeds the audio
 * as one chain or in slices, then closes the chain. Each ready batch is deep-copied into
 * persistent native arrays, optionally RBF-corrected, and kept in a list. FlushBatchesToReview
 * concatenates that list into the character's review buffers with audio aligned to blendshape
 * frames, and OnDestroy disposes the copies.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Collections;
using UnityEngine;
using Allocator = Unity.Collections.Allocator;
using Debug = UnityEngine.Debug;
using Math = Unity.Mathematics.math;


public class RenderAppAnimationConversationController : MonoBehaviour, IAnimationGenerationListener
{
    /// <summary>
    /// Passed as the time offset when start frames are read from the character's own animation
    /// buffer.
    /// </summary>
    private const float startSpeakingDelay = 0.08f; // 0.08s (approximate wav audio delay + start of speech)
    
    [HideInInspector] 
    public AnimationGenerationSettings generationSettings; // settings for animation generation
    public AnimationGenerationController animationGenerationController; // controller for animation generation engines
    public ServerAnimationGenerationController serverAnimationGenerationController; // controller for animation generation on our server and Animation Generator
    /// <summary>
    /// Read once in Init; changing it afterwards does not switch controllers.
    /// </summary>
    public bool runOnServer;
    
    private float[]? inKeyframesBuffer; // length is 5 body keyframes
    private bool isRunningOnServer;
    private bool rbfActive;
    /// <summary>
    /// Reused buffer owned by this controller and overwritten by every StartGeneration call; Init
    /// sizes it like inKeyframesBuffer.
    /// </summary>
    private float[]? startBodyFrames;
    /// <summary>
    /// Holds four frames of BLEND_SHAPES_COUNT weights each.
    /// </summary>
    private float[]? startFaceFrames;
    private float[]? targetBodyFrames;
    
    /// <summary>
    /// Each entry owns Persistent native arrays made by CopySpeechData; entries are only removed
    /// and disposed in OnDestroy, so a flush concatenates everything added so far.
    /// </summary>
    private readonly List<AISpeechData> aiSpeechDataBatches = new();
    private readonly List<string> prevSpeechIds = new();
    /// <summary>
    /// Reused three-value target: x and z come from the start body frame and y is always forced to
    /// 0.
    /// </summary>
    private readonly float[] targetPos = new float[3];

    /// <summary>
    /// Assigned in Init, so StartGeneration before Init dereferences null.
    /// </summary>
    private IAnimationGenerationController currentGenerationController = null!;
    private OfflineGenerationScheduler? offlineScheduler; // null when runOnServer = true
    private CharacterData characterData = null!;
    public async Task Init(string provider, bool isRBFActive, CharacterData characterData)
    {
        this.characterData = characterData;
        SetupEnvironment();

        // All buffers are allocated here, so Init must finish before StartGeneration writes into
        // them.
        targetBodyFrames = new float[5 * AnimationGeneratorDataConverter.GetAIKeyframeLength()];
        inKeyframesBuffer = new float[5 * AnimationGeneratorDataConverter.GetAIKeyframeLength()];
        startBodyFrames = new float[inKeyframesBuffer.Length];
        startFaceFrames = new float[CharacterAnimationData.BLEND_SHAPES_COUNT * 4];
        rbfActive = isRBFActive;
        isRunningOnServer = runOnServer;
        if (isRunningOnServer)
        {
            await serverAnimationGenerationController.Init();
            currentGenerationController = serverAnimationGenerationController;
        }
        else
        {
            await animationGenerationController.Init(provider);
            // The local controller is reached through the scheduler, which Update ticks each
            // frame.
            offlineScheduler = new OfflineGenerationScheduler(animationGenerationController);
            currentGenerationController = offlineScheduler;
        }
        // Registered last so OnSpeakingAnimationBatchReady receives batches from whichever
        // controller was chosen.
        currentGenerationController.SetAnimationGenerationListener(this);
    }
    
    private void SetupEnvironment()
    {
    }

    /// <param name="responseId">Unique identifier(string token), used to label generation.</param>
    /// <param name="audioSamples">PCM amplitudes at <paramref name="audioSampleRate"/>.</param>
    /// <param name="audioSampleRate">Sample rate of <paramref name="audioSamples"/>.</param>
    /// <param name="useAudioBatchProcessing">Whether audio should be split into batches for keyframes extraction.</param>
    /// <param name="batchSize">Batch size in samples for keyframes extraction - used only if <paramref name="useAudioBatchProcessing"/> is <c>true</c></param>
    /// <param name="startBodyFrames">Boundary body frames to start generation from. *Can be null if this is a new conversation.*</param>
    /// <param name="startFaceFrames">Two blendshapes frames to start generation from. *Can be null if this is a new conversation.*</param>
    public void StartGeneration(string responseId, float[] audioSamples, int audioSampleRate,
        bool useAudioBatchProcessing, int batchSize, float[]? startBodyFrames, float[]? startFaceFrames)
    {
        // Rejects zero or negative rates before any buffer or controller state is touched.
        if (audioSampleRate <= 0)
        {
            throw new ArgumentException($"Invalid audio sample rate: {audioSampleRate}", nameof(audioSampleRate));
        }

        float startDelay = startSpeakingDelay;
        // With no caller frames, five keyframes are sampled from the character's current animation
        // into the internal buffer; otherwise the caller's frames are copied in, and CopyTo throws
        // if they exceed the buffer length.
        if (startBodyFrames == null)
        {
            startBodyFrames = this.startBodyFrames;
            AICharacterController.WriteFramesToStartGenerationFromAIBuffer(characterData.animationData, startDelay, startBodyFrames, 5);
        }
        else
        {
            startBodyFrames.CopyTo(this.startBodyFrames!, 0);
        }

        if (startFaceFrames == null)
        {
            AICharacterController.WriteTwoBlendshapesFrameToStartGeneration(characterData.animationData, startDelay, this.startFaceFrames);
        }
        else
        {
            startFaceFrames.CopyTo(this.startFaceFrames!, 0);
        }
        // Face frames always reach the chain from the internal buffer, while body frames passed by
        // a caller are used from the caller's own array.
        startFaceFrames = this.startFaceFrames;
    
        // For a start frame beginning [1.2, 0.9, -3] the target becomes (1.2, 0, -3).
        targetPos[0] = startBodyFrames![0];
        targetPos[1] = 0;
        targetPos[2] = startBodyFrames[2];
        
        if (useAudioBatchProcessing)
        {
            // Slices the audio into consecutive batches; for 25000 samples and batchSize 10000 the
            // slices are [0,10000), [10000,20000) and [20000,25000), the last one 5000 long. With
            // empty audio no chain is started here, yet the finish call below still runs.
            for (int i = 0; i * batchSize < audioSamples.Length; i++)
            {
                int batchStartIndex = i * batchSize;
                int batchEndIndex = Math.min((i + 1) * batchSize, audioSamples.Length);
                float[] batch = SubArray(audioSamples, batchStartIndex, batchEndIndex - batchStartIndex);
                
                // Only the first slice opens the chain with the start frames, target and settings;
                // later slices only add audio to it.
                if (i == 0)
                {
                    currentGenerationController.StartSpeakingGenerationChain(
                        responseId, batch, audioSampleRate, startBodyFrames, false,
                        startFaceFrames, targetPos, 0, generationSettings, false);
                }
                else
                {
                    currentGenerationController.AppendToCurrentSpeakingGenerationChain(batch);
                }
            }
        }
        else
        {
            currentGenerationController.StartSpeakingGenerationChain(
                responseId, audioSamples, audioSampleRate, startBodyFrames, false, 
                startFaceFrames, targetPos, 0, generationSettings, false);
        }

        // Closes the chain on both paths, after all audio has been handed over.
        currentGenerationController.FinishCurrentSpeakingGenerationChain();
    }
    
    /// <summary>
    /// Copies length elements starting at index; Array.Copy throws if the range runs past the
    /// source.
    /// </summary>
    private static T[] SubArray<T>(T[] data, int index, int length)
    {
        T[] result = new T[length];
        Array.Copy(data, index, result, 0, length);
        return result;
    }
    
    private void Update()
    {
        // Only offline mode has a scheduler to tick; on the server path this does nothing.
        offlineScheduler?.Update();
    }

    private void OnDestroy()
    {
        // Disposes the scheduler first, then frees every stored batch's native arrays before
        // emptying the list.
        offlineScheduler?.Dispose();
        offlineScheduler = null;

        foreach (AISpeechData aiSpeechDataBatch in aiSpeechDataBatches)
        {
            AIAnimationData animationData = aiSpeechDataBatch.animationData;
            animationData.Dispose();
            AIAudioData audioData = aiSpeechDataBatch.audioData;
            audioData.audioSamples.Dispose();
            AIBlendShapesData blendShapesData = aiSpeechDataBatch.blendShapesData;
            blendShapesData.weights.Dispose();
        }
        aiSpeechDataBatches.Clear();
    }

    /// <summary>
    /// Listener callback for each generated speech batch: wraps the result's face, body and audio
    /// arrays into speech data and stores it through AddBatch.
    /// </summary>
    public void OnSpeakingAnimationBatchReady(AnimationGenerationResult animationGenerationResult)
    {
        AnimationResult animationResult = animationGenerationResult.animationResult;
        // Integer division gives whole face frames; with a count of 50, 5000 floats make 100
        // frames and any partial trailing frame is dropped.
        int blendShapesCount = animationResult.faceFramesLength / CharacterAnimationData.BLEND_SHAPES_COUNT;
        AIBlendShapesData blendShapesData = AIBlendShapesData.CreateOnSharedArray(
            animationResult.faceFrames,
            blendShapesCount,
            CharacterAnimationData.BLEND_SHAPES_COUNT
        );
        AIAnimationData animationData = AIAnimationData.CreateOnSharedArrays(
            animationResult.positions,
            animationResult.rotations,
            animationResult.bodyFrameCount,
            characterData.animationData.PositionsFrameLength,
            characterData.animationData.RotationsFrameLength
        );
        AISpeechData aiSpeechData = new()
        {
            audioData = AIAudioData.CreateOnSharedArray(animationGenerationResult.originalAudio, animationGenerationResult.originalAudioLength, animationGenerationResult.originalSampleRate),
            animationData = animationData,
            blendShapesData = blendShapesData
        };

        animationGenerationResult.FreeDataArrays(); // we made a copy of the results, so we can free them
        AddBatch(aiSpeechData);
        
        // Raised after the last batch is stored, so a handler can call FlushBatchesToReview on a
        // complete list.
        if (animationGenerationResult.isLastGeneration)
        {
            AllBatchesReady?.Invoke();
        }
    }

    /// <summary>
    /// In-between batches are received but not stored.
    /// </summary>
    public void OnInBetweenAnimationBatchReady(AnimationGenerationResult animationGenerationResult)
    {
    }
    
    /// <summary>Fires when the last batch of a speech is ready.</summary>
    public event Action? AllBatchesReady;
    
    /// Creates a deep copy so we can free the original data when generation is done.
    private static AISpeechData CopySpeechData(AISpeechData aiSpeechData, Allocator allocator)
    {
        // Animation arrays are always copied in full; audio and blendshape parts are copied only
        // when their arrays exist, otherwise the copy holds default values.
        ref AIAnimationData animationData = ref aiSpeechData.animationData;
        AIAnimationData animationDataCopy = new AIAnimationData(new NativeArray<float>(animationData.positions, allocator), new NativeArray<float>(animationData.rotations, allocator), animationData.framesCount);
        
        ref AIAudioData audioData = ref aiSpeechData.audioData;
        AIAudioData audioDataCopy = !audioData.audioSamples.IsCreated ? default : new AIAudioData { audioSamples = new NativeArray<float>(audioData.audioSamples, allocator), sampleRate = audioData.sampleRate };
        
        ref AIBlendShapesData blendShapesData = ref aiSpeechData.blendShapesData;
        AIBlendShapesData blendShapesDataCopy = !blendShapesData.weights.IsCreated ? default : new AIBlendShapesData { weights = new NativeArray<float>(blendShapesData.weights, allocator), frameCount = blendShapesData.frameCount };
        return new AISpeechData { animationData = animationDataCopy, audioData = audioDataCopy, blendShapesData = blendShapesDataCopy };
    }

    public void AddBatch(AISpeechData aiSpeechData)
    {
        // Persistent allocation because stored batches live until OnDestroy.
        AddBatchImpl(CopySpeechData(aiSpeechData, Allocator.Persistent));
    }

    private void AddBatchImpl(AISpeechData aiSpeechData)
    {
        CharacterAnimationData animationData = characterData.animationData;
        // RBF runs in place on the copy's rotations, only when enabled at Init and the character
        // has RBF data.
        if (rbfActive && animationData.rbfData != null)
        {
            AICharacterController.ApplyRBF(animationData.rbfData, aiSpeechData.animationData.rotations, animationData.RotationsFrameLength);
        }

        aiSpeechDataBatches.Add(aiSpeechData);
    }
    
    /// Concatenates <see cref="aiSpeechDataBatches"/> into
    /// <see cref="AnimationJobData.reviewPositions"/>, <see cref="AnimationJobData.reviewRotations"/>, <see cref="BlendShapesJobData.reviewWeights"/>
    /// and <see cref="BlendShapesJobData.reviewAudio"/>
    public void FlushBatchesToReview()
    {
        // Temp lists collect the batches in insertion order and are disposed at the end of this
        // method.
        CharacterAnimationData animationData = characterData.animationData;
        
        using NativeList<float> positions = new(allocator: Allocator.Temp);
        using NativeList<float> rotations = new(allocator: Allocator.Temp);
        using NativeList<float> weights = new(allocator: Allocator.Temp);
        using NativeList<float> audio = new(allocator: Allocator.Temp);
        foreach (AISpeechData aiSpeechData in aiSpeechDataBatches)
        {
            AIAnimationData animation = aiSpeechData.animationData;
            AIBlendShapesData blendShapesData = aiSpeechData.blendShapesData;
            
            // Takes only framesCount frames from each batch, so any extra capacity in the arrays
            // is left out.
            positions.AddRange(animation.positions.GetSubArray(0, animation.framesCount * animationData.PositionsFrameLength));
            rotations.AddRange(animation.rotations.GetSubArray(0, animation.framesCount * animationData.RotationsFrameLength));
            weights.AddRange(blendShapesData.weights.GetSubArray(0, blendShapesData.frameCount * CharacterAnimationData.BLEND_SHAPES_COUNT));
            AddAudioAtExpectedRate(audio, aiSpeechData.audioData);
        }

        // Audio length is made to match the blendshape frames: for 100 frames and a frame length
        // of 800 the target is 80000 samples.
        int numAudio = weights.Length / CharacterAnimationData.BLEND_SHAPES_COUNT * CharacterData.EXPECTED_AUDIO_FRAME_LENGTH;

        // Short audio is padded with zeros (silence); long audio is cut with a warning.
        if (audio.Length < numAudio)
        {
            audio.Resize(numAudio, NativeArrayOptions.ClearMemory);
        }
        else if (audio.Length > numAudio)
        {
            Debug.LogWarning($"[RenderApp] Trimming review audio from {audio.Length} to {numAudio} " +
                             "samples so audio frames match blendshape frames.");
            audio.Resize(numAudio, NativeArrayOptions.UninitializedMemory);
        }

        AnimationJobData aiJobData = animationData.aiJobData;
        // Clearing first makes a repeated flush replace the review data instead of appending to
        // it.
        aiJobData.reviewPositions.Clear();
        aiJobData.reviewRotations.Clear();
        aiJobData.reviewPositions.AddRange(positions.AsArray());
        aiJobData.reviewRotations.AddRange(rotations.AsArray());

        BlendShapesJobData blendShapesJobData = aiJobData.blendShapesJobData;
        blendShapesJobData.reviewAudio.Clear();
        blendShapesJobData.reviewWeights.Clear();
        blendShapesJobData.reviewWeights.AddRange(weights.AsArray());
        blendShapesJobData.reviewAudio.AddRange(audio.AsArray());
        
        // Built only after the review buffers are filled, so the clip uses the new audio.
        AICharacterController.CreateReviewAudioClip(characterData);
    }

    /// Appends samples to <paramref name="allAudio"/> at <see cref="CharacterData.EXPECTED_AUDIO_SAMPLE_RATE"/>,
    /// resampling when the batch rate doesn't match.
    private static void AddAudioAtExpectedRate(NativeList<float> allAudio, AIAudioData audioData)
    {
        // Missing or empty audio adds nothing; the padding in FlushBatchesToReview then supplies
        // silence for those frames.
        if (!audioData.audioSamples.IsCreated || audioData.audioSamples.Length == 0)
        {
            return;
        }

        int expectedSampleRate = CharacterData.EXPECTED_AUDIO_SAMPLE_RATE;
        if (audioData.sampleRate == expectedSampleRate)
        {
            allAudio.AddRange(audioData.audioSamples);
            return;
        }

        // Checked after the equality test, so only mismatched rates reach the resampler and a
        // non-positive rate there throws.
        if (audioData.sampleRate <= 0)
        {
            throw new ArgumentException($"Invalid audio sample rate: {audioData.sampleRate}");
        }

        float[] samples = audioData.audioSamples.ToArray();
        using AudioCPP processor = new(origFreq: audioData.sampleRate, newFreq: expectedSampleRate);
        // The output buffer is sized by the resampler's upper bound, and only the numSamples it
        // reports are appended; 1000 samples at half the expected rate become roughly 2000.
        float[] resampled = new float[processor.GetMaxOutputLength(samples.Length)];
        int numSamples = processor.ProcessChunk(samples, resampled);
        Debug.Log($"[RenderApp] Resampled review audio {audioData.sampleRate}->{expectedSampleRate} " +
                  $"samples {samples.Length}->{numSamples}");
        for (int i = 0; i < numSamples; i++)
        {
            allAudio.Add(resampled[i]);
        }
    }
}
