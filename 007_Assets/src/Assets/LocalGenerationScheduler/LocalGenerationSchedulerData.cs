using System;
using Animation;
using TalkingHead.Plugin;

/// <summary>
/// All state of the local generation pipeline; <see cref="LocalGenerationSchedulerLogic"/> works on it.
/// </summary>
public class LocalGenerationSchedulerData {
    // frame buffers (AI keyframe layout)
    public float[] targetBodyFrames;
    public float[] startBodyFrames;
    public float[] startBodyFramesForNormalize;
    public float[] startFaceFrames;

    // native pipeline
    public AnimationGenerationController controller;
    public AudioBatchProcessorCPP audioBatcher;
    public Action<AudioBatch> onAudioBatchReady;
    public readonly BatchQueue batchQueue = new BatchQueue();
    public readonly AnimationGenerationController.GenerationChain currentGenerationChain = new AnimationGenerationController.GenerationChain {
        GenerationType = GenerationChainType.None, SpeechID = "", State = GenerateChainState.None
    };

    // shared generation state
    public AnimationConversationController.CurrentGenerationData generationData;
    public readonly SpeechTurnData turnData = GenerationSchedulerUtil.CreateSpeechTurnData();

    // settings
    public AnimationGenerationSettings generationSettings;
    public AnimationGenerationSettings idleGenerationSettings;
    public LocalGenerationScheduler.InbetweenSettings inbetween;
    public bool interruptWithInbetween;

    // pacing and timing
    public int lastSampleRate;
    public int lastBatchFrames = LocalGenerationSchedulerLogic.DEFAULT_BATCH_FRAMES;
    public float lastTickDeltaSec;
    public float lastBatchGenerationSec;
    public float lastBodyGenerationSec;
    public float lastFaceGenerationSec;
    public float lastInbetweenGenerationSec;
    public float chainStartDelaySec;
    public ulong nextContextRequestID;

    // services and bookkeeping
    public readonly GenerationStallTracker stallTracker = new GenerationStallTracker();
    public AnimationPerformanceTracker performanceTracker;
    public GenerationExportData exportData;
    public CharacterAnimationData.CharacterAnimationBufferState inbetweenBufferStateFor;
    public readonly SilenceBuffer silenceBuffer = new SilenceBuffer();
}
