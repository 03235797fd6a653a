/*
 * Turns an assigned audio clip into speaking animation and republishes the result, or a BVH or
 * baked animation, to registered speech-data listeners. Init creates the accumulator and frame
 * buffers, initializes the generation controller, and then wraps it in an
 * OfflineGenerationScheduler that reports back to this component. Update must keep ticking that
 * scheduler for any results to arrive. Generate seeds start frames from the binding pose, then
 * opens and at once finishes a speaking chain. The batches that come back are merged between the
 * first and the last, and published once through PublishSpeechData, which also keeps the latest
 * data for GetSpeechData.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using System.Threading.Tasks;

public class ObtebexAnimationGenerationController : MonoBehaviour, IAnimationGenerationListener, ISpeechDataSource
{
    private static readonly int Fps = CharacterAnimationData.FPS;
    private static readonly int PositionsFrameLength = CharacterAnimationData.POSITIONS_FRAME_LENGTH;
    private static readonly int RotationsFrameLength = CharacterAnimationData.ROTATIONS_FRAME_LENGTH;
    private static readonly int BlendShapesCount = CharacterAnimationData.BLEND_SHAPES_COUNT;

    public BindingPose bindingPose;
    public AnimationGenerationController animationGenerationController;
    public string acceleration = "cpu";
    public AnimationGenerationSettings generationSettings;

    public AudioClip audioClip;
    public TextAsset bvhAsset;
    public List<BakedAnimation> bakedAnimations = new List<BakedAnimation>();

    private OfflineGenerationScheduler scheduler;

    private readonly List<ISpeechDataSourceListener> listeners = new List<ISpeechDataSourceListener>();
    private AISpeechData currentSpeechData;
    private AccumulatedSpeechData accumulatedSpeechData;

    private float[] targetBodyFrames;
    private float[] inKeyframesBuffer;
    private float[] startBodyFrames;
    private float[] startFaceFrames;
    private float[] targetPos = new float[3];

    /// <summary>
    /// Start is async void, so Init's exceptions are caught and logged here. Until Init completes,
    /// scheduler stays null and Generate only logs and returns.
    /// </summary>
    private async void Start()
    {
        try
        {
            await Init();
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    private async Task Init()
    {
        accumulatedSpeechData = new AccumulatedSpeechData(PositionsFrameLength, RotationsFrameLength, CharacterData.EXPECTED_AUDIO_FRAME_LENGTH);
        int ptsFrameLength = AnimationGeneratorDataConverter.GetAIKeyframeLength();
        // Both buffers hold five keyframes of the generator's keyframe length. startBodyFrames
        // matches that size so WriteInitialFrameData can fill five layers.
        targetBodyFrames = new float[5 * ptsFrameLength];
        inKeyframesBuffer = new float[5 * ptsFrameLength];
        startBodyFrames = new float[inKeyframesBuffer.Length];
        // Four frames of blend-shape weights. Nothing in this class writes them, so they are
        // passed to the scheduler as allocated.
        startFaceFrames = new float[BlendShapesCount * 4];

        // The controller must finish initializing before the scheduler is built, because the
        // scheduler's constructor reads controller.Generator to create its audio batcher.
        await animationGenerationController.Init(acceleration);
        scheduler = new OfflineGenerationScheduler(animationGenerationController);
        scheduler.SetAnimationGenerationListener(this);
    }

    public void AddListener(ISpeechDataSourceListener listener)
    {
        // Null and already-registered listeners are ignored, so each listener is notified once per
        // publish.
        if (listener != null && !listeners.Contains(listener))
        {
            listeners.Add(listener);
        }
    }

    public AISpeechData GetSpeechData()
    {
        // Returns null until the first publish.
        return currentSpeechData;
    }

    private void PublishSpeechData(AISpeechData aiSpeechData)
    {
        currentSpeechData = aiSpeechData;
        // Listeners are notified synchronously, in registration order, after currentSpeechData is
        // updated.
        foreach (ISpeechDataSourceListener listener in listeners)
        {
            listener.OnSpeechDataUpdated(aiSpeechData);
        }
    }

    public void Generate()
    {
        if (scheduler == null)
        {
            Debug.Log("ObtebexAnimationGenerationController: animationGenerationController is not assigned or not initialized.");
            return;
        }
        if (audioClip == null)
        {
            Debug.Log("ObtebexAnimationGenerationController: audioClip is not assigned.");
            return;
        }

        // Clips are mixed down to mono. An empty array is treated as unreadable audio, and nothing
        // is cancelled or started.
        float[] samples = AudioClipConverter.GetMonoSamples(audioClip, out int sampleRate);
        if (samples.Length == 0)
        {
            Debug.LogWarning("ObtebexAnimationGenerationController: failed to read audio samples from audioClip.");
            return;
        }

        // Any running chain is cancelled before the shared start buffers are rewritten.
        // StartSpeakingGenerationChain cancels again itself.
        scheduler.CancelCurrentGenerationChain();
        WriteInitialFrameData(startBodyFrames, startFaceFrames, targetPos);

        // Each call gets a fresh ID. The scheduler drops batches and contexts whose speech ID is
        // no longer current, so late results from an earlier Generate never reach the accumulator.
        string speechID = $"editor_{Guid.NewGuid():N}";
        // Generate the entire clip as one offline batch chain and finish it immediately so
        // our chunk accumulator sees isFirstGeneration -> isLastGeneration in a single pass.
        scheduler.StartSpeakingGenerationChain(
            speechID, samples, sampleRate,
            startBodyFrames, false,
            startFaceFrames,
            targetPos, 0f,
            generationSettings,
            false);
        scheduler.FinishCurrentSpeakingGenerationChain();
    }

    public void PlayBvh()
    {
        if (bvhAsset == null)
        {
            Debug.LogWarning("ObtebexAnimationGenerationController: bvhAsset is not assigned.");
            return;
        }

        // The BVH text is parsed and resampled at Fps into position and rotation buffers laid out
        // by the binding pose's skeleton definition. It is then published directly, with empty
        // blend shapes and audio, and no generation is involved.
        BvhAnimation bvhAnimation = new BvhAnimation(bvhAsset.text);
        int bodyFrameCount = BvhAnimation.GetFrameCount(bvhAnimation, Fps);
        BvhAnimation.WriteToBuffer(Fps, bvhAnimation, bindingPose.skeletonDef, out var positions, out var rotations);
        // The shared arrays are released in OnDestroy through AIAnimationData.DisposeShared.
        AIAnimationData aiAnimationData = AIAnimationData.CreateOnSharedArrays(positions, rotations, bodyFrameCount, CharacterAnimationData.POSITIONS_FRAME_LENGTH, CharacterAnimationData.ROTATIONS_FRAME_LENGTH);

        AISpeechData speechData = new()
        {
            animationData = aiAnimationData,
            blendShapesData = AIBlendShapesData.EMPTY,
            audioData = AIAudioData.EMPTY
        };
        PublishSpeechData(speechData);
    }

    public void PlayBakedAnimation(BakedAnimation bakedAnimation)
    {
        if (bakedAnimation == null)
        {
            Debug.LogWarning("ObtebexAnimationGenerationController: bakedAnimation is not assigned.");
            return;
        }
        // Both baked arrays are required, because AIAnimationData.Create builds from them.
        if (bakedAnimation.bakedPositions == null || bakedAnimation.bakedRotations == null)
        {
            Debug.LogWarning("ObtebexAnimationGenerationController: bakedAnimation has no baked data.");
            return;
        }

        AIAnimationData aiAnimationData = AIAnimationData.Create(bakedAnimation);
        AISpeechData speechData = new()
        {
            animationData = aiAnimationData,
            blendShapesData = AIBlendShapesData.EMPTY,
            audioData = AIAudioData.EMPTY
        };
        PublishSpeechData(speechData);
    }

    public void OnSpeakingAnimationBatchReady(AnimationGenerationResult generationResult)
    {
        // On failure nothing is added or published, and the accumulator keeps whatever earlier
        // batches of this generation it already holds.
        if (!generationResult.success)
        {
            Debug.LogWarning("ObtebexAnimationGenerationController: generation failed.");
            return;
        }
        AnimationResult animationResult = generationResult.animationResult;
        int bodyFrameLength = animationResult.bodyFrameCount;
        // A batch with no body frames is skipped before accumulation. If that batch is the last
        // one, no merged data is published for the generation.
        if (bodyFrameLength <= 0)
        {
            return;
        }

        // faceFramesLength counts floats, so dividing by the shape count gives frames. For
        // example, 1560 floats with 52 shapes gives 30 frames, which logs 1 second at an Fps of
        // 30.
        int blendShapesLength = animationResult.faceFramesLength / CharacterAnimationData.BLEND_SHAPES_COUNT;
        Debug.Log($"OnSpeakingAnimationBatchReady: body animation {bodyFrameLength * 1f / Fps}, " +
                  $"face animation: {blendShapesLength * 1f / Fps}, " +
                  $"audio: {generationResult.originalAudioLength * 1f / generationResult.originalSampleRate}");

        AISpeechData aiSpeechData = GenerationSchedulerUtil.ConvertResultToAISpeechData(generationResult, CharacterAnimationData.POSITIONS_FRAME_LENGTH, CharacterAnimationData.ROTATIONS_FRAME_LENGTH);

        // Start a fresh accumulation for the first result and publish once on the last one,
        // so each subscriber receives exactly one merged SpeechData per generation.
        if (generationResult.isFirstGeneration)
        {
            accumulatedSpeechData.Clear();
        }
        accumulatedSpeechData.Add(aiSpeechData);
        // Add() copies the values, so the native-backed arrays can be freed right away.
        generationResult.FreeDataArrays();
        if (generationResult.isLastGeneration)
        {
            PublishSpeechData(accumulatedSpeechData.GetSpeechData());
        }
    }

    /// <summary>
    /// The scheduler in this program only calls OnSpeakingAnimationBatchReady, so in-between
    /// batches are ignored.
    /// </summary>
    public void OnInBetweenAnimationBatchReady(AnimationGenerationResult generationResult)
    {
    }

    /// <summary>
    /// The parameters are the same arrays as the fields of those names. The first 61 binding-pose
    /// bones are written in the generator's basis via ChangeBasisX.
    /// </summary>
    private void WriteInitialFrameData(float[] startBodyFrames, float[] startFaceFrames, float[] targetPos)
    {
        int nLowerBodyBones = 61;
        int positionsFrameLength = nLowerBodyBones * 3;
        int rotationsFrameLength = nLowerBodyBones * 4;

        // Copy the same lower-body frame 5 times into startBodyFrames:
        // [0-183): positions (61 * 3), [183-427): rotations (61 * 4).
        int bodyFrameLength = positionsFrameLength + rotationsFrameLength;
        // One layer is 61*3 + 61*4 = 427 floats. For layer 2, bone 1, the layer offset is 854, the
        // position starts at 857, and the rotation starts at 854 + 183 + 4 = 1041.
        for (int layer = 0; layer < 5; layer++)
        {
            int layerOffset = layer * bodyFrameLength;
            int rotationsOffset = layerOffset + positionsFrameLength;
            for (int bone = 0; bone < nLowerBodyBones; bone++)
            {
                var bonePos = bindingPose.bones[bone].localPosition;
                AnimationUtil.ChangeBasisX(bonePos, out var emissionPos);
                int positionFrameOffset = layerOffset + bone * 3;
                startBodyFrames[positionFrameOffset] = emissionPos.x;
                startBodyFrames[positionFrameOffset + 1] = emissionPos.y;
                startBodyFrames[positionFrameOffset + 2] = emissionPos.z;

                var boneRot = bindingPose.bones[bone].localRotation;
                AnimationUtil.ChangeBasisX(boneRot, out var emissionRot);
                int rotationFrameOffset = rotationsOffset + bone * 4;
                // Quaternions are stored w first, then x, y, z.
                startBodyFrames[rotationFrameOffset] = emissionRot.w;
                startBodyFrames[rotationFrameOffset + 1] = emissionRot.x;
                startBodyFrames[rotationFrameOffset + 2] = emissionRot.y;
                startBodyFrames[rotationFrameOffset + 3] = emissionRot.z;
            }
        }

        // The target is bone 0's converted local position with its height component zeroed.
        AnimationUtil.ChangeBasisX(bindingPose.bones[0].localPosition, out Vector3 hips);
        targetPos[0] = hips.x;
        targetPos[1] = 0f;
        targetPos[2] = hips.z;
    }

    private void Update()
    {
        // Null-conditional because Update can run before the async Init has created the scheduler.
        scheduler?.Update();
    }

    private void OnDestroy()
    {
        // The scheduler is disposed first, which clears its pipeline, and is then nulled so later
        // Update and Generate calls do nothing.
        scheduler?.Dispose();
        scheduler = null;
        AIAnimationData.DisposeShared();
        accumulatedSpeechData?.Destroy();
    }
}
