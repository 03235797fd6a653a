/*
 * Runs server-side animation generation for one chain at a time: speaking, idle or in-between. The
 * Start methods cancel whatever is running and refill the single reused GenerationChain. Speaking
 * and idle audio goes to AudioGenerationProcessor, whose batch events HandleAudioBatch queues on
 * the chain. Each frame, Update settles the one in-flight AnimationGeneration, hands successful
 * results to the listener, then starts the next queued batch or pending in-between. RunGeneration
 * does the server call through Task.Run and reports back only by writing state and result onto its
 * AnimationGeneration, which Update polls. Init must finish before the other methods, since it
 * creates the chain, processor and generator.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

public class ServerAnimationGenerationController : MonoBehaviour, IAnimationGenerationController {
	public ServerAnimationGenerationSettings serverGenerationSettings;

	public bool ModelsLoaded { get; private set; } = false;

	public IAnimationGenerationListener listener;

	private AudioGenerationProcessor audioGenerationProcessor;

	/// <summary>
	/// At most one generation is in flight; null lets Update start the next one.
	/// </summary>
	private AnimationGeneration currentGeneration = null;

	/// <summary>
	/// Finished generation objects are reused from here instead of being reallocated for every
	/// batch.
	/// </summary>
	private Queue<AnimationGeneration> generationsPool = new Queue<AnimationGeneration>();
	/// <summary>
	/// Replaced after each cancel, so a newly started RunGeneration never captures an
	/// already-cancelled token.
	/// </summary>
	private CancellationTokenSource cancellationTokenSource;

	private readonly SilenceBuffer silenceBuffer = new SilenceBuffer();
	private float targetYaw;
	private AnimationGenerationServer generator;
	private GenerationChain currentGenerationChain;

	public IGenerationChain CurrentGenerationChain => currentGenerationChain;
	
	private bool needToStartInbetweenGeneration = false;
	/// <summary>
	/// Set only by StartSpeakingGenerationChain; idle chains reuse it. Before any speech it is 0,
	/// which SilenceBuffer turns into 24000.
	/// </summary>
	private int lastSampleRate = 0;

	public ModelType ModelType { get { return ModelType.MODEL_3_0; } }

	public void StartSpeakingGenerationChain(string speechID, float[] audioSamples, int sampleRate,
		float[] startBodyFrames, bool normalizeStartFrames, float[] startFaceFrames, float[] targetPos, float targetYaw,
		AnimationGenerationSettings generationSettings, bool timingEnabled) {

		// Cancelling first clears old queued batches and resets the processor, so leftover audio
		// cannot feed the new chain. The chain object is reused, so each field is overwritten
		// below.
		CancelCurrentGenerationChain();
		
		currentGenerationChain.SpeechID = speechID;
		currentGenerationChain.GenerationType = GenerationChainType.SPEAKING;
		currentGenerationChain.State = GenerateChainState.RUNNING;

		currentGenerationChain.startBodyFrames = startBodyFrames;
		currentGenerationChain.startFaceFrames = startFaceFrames;
		
		currentGenerationChain.targetBodyFrames = null;
		currentGenerationChain.generationSettings = generationSettings;
		currentGenerationChain.targetPos = targetPos;
		this.targetYaw = targetYaw;
		lastSampleRate = sampleRate;

		// HandleAudioBatch keeps a batch only if its speechID matches the chain, which is why
		// SpeechID is set before audio is passed on.
		audioGenerationProcessor.ProcessAudioDelta(speechID, audioSamples, sampleRate);
	}

	public void AppendToCurrentSpeakingGenerationChain(float[] audioSamples) {
		// No sample rate is passed here. Batches are tagged with the current chain's SpeechID, so
		// a call made after another chain has started feeds that chain.
		audioGenerationProcessor.ProcessAudioDelta(currentGenerationChain.SpeechID, audioSamples);
	}

	public void FinishCurrentSpeakingGenerationChain() {
		// Update marks the chain COMPLETED only when a delivered batch has isLastGeneration set.
		audioGenerationProcessor.ProcessAllAudioReceived(currentGenerationChain.SpeechID);
	}
    
    public void StartIdleGenerationChain(string speechID, float[] startBodyFrames, bool normalizeStartFrames, float[] startFaceFrames, 
	    float[] targetPos, float targetYaw, AnimationGenerationSettings generationSettings, bool timingEnabled, 
	    float duration = 1f) {

	    CancelCurrentGenerationChain();
		
	    currentGenerationChain.SpeechID = speechID;
	    currentGenerationChain.GenerationType = GenerationChainType.IDLE;
	    currentGenerationChain.State = GenerateChainState.RUNNING;

	    currentGenerationChain.startBodyFrames = startBodyFrames;
	    currentGenerationChain.startFaceFrames = startFaceFrames;
		
	    currentGenerationChain.targetBodyFrames = null;
	    currentGenerationChain.generationSettings = generationSettings;
	    currentGenerationChain.targetPos = targetPos;
	    this.targetYaw = targetYaw;

	    // Idle runs through the speaking path using silent audio, for example lastSampleRate 0 and
	    // duration 1 give 24000 zero samples. The whole clip is submitted and finished at once.
	    audioGenerationProcessor.ProcessAudioDelta(speechID, silenceBuffer.Get(lastSampleRate, duration), lastSampleRate);
	    audioGenerationProcessor.ProcessAllAudioReceived(speechID);
	}

    public void StartInBetweenGeneration(string speechID,
	    float[] startBodyFrames, bool normalizeStartFrames,
	    float[] targetBodyFrames, bool normalizeTargetFrames,
	    InbetweenFrameCount frameCount, int smoothingWindowFrames, float blendStartFraction,
	    ulong smoothJointMask,
	    AnimationGenerationSettings generationSettings, bool timingEnabled) {
		
	    CancelCurrentGenerationChain();
		
	    currentGenerationChain.SpeechID = speechID;
	    currentGenerationChain.GenerationType = GenerationChainType.INBETWEEN;
	    currentGenerationChain.State = GenerateChainState.RUNNING;

	    currentGenerationChain.startBodyFrames = startBodyFrames;
	    currentGenerationChain.startFaceFrames = null;
		
	    currentGenerationChain.targetBodyFrames = targetBodyFrames;
	    currentGenerationChain.generationSettings = generationSettings;
	    currentGenerationChain.targetPos = null;
	    currentGenerationChain.smoothingWindowFrames = smoothingWindowFrames;
	    currentGenerationChain.blendStartFraction = blendStartFraction;
	    currentGenerationChain.smoothJointMask = smoothJointMask;

	    // No audio is involved; Update sees this flag and starts exactly one in-between
	    // generation.
	    needToStartInbetweenGeneration = true;
    }

    public void CancelCurrentGenerationChain() {
	    // Safe to call with no active chain: it only clears the queue, marks the chain CANCELED
	    // and resets the processor.
	    currentGenerationChain.audioBatches.Clear();
	    currentGenerationChain.State = GenerateChainState.CANCELED;
	    needToStartInbetweenGeneration = false;
	    
	    audioGenerationProcessor.Reset();
	    
	    // The property pattern also rejects null. A finished but not yet delivered generation is
	    // left for Update, which discards it only if the new chain has a different SpeechID.
	    if (currentGeneration is { state: AnimationGenerationState.IN_PROCESS }) {
		    currentGeneration.state = AnimationGenerationState.CANCELLED;
		    // The running RunGeneration holds this source's token, so it sees the cancellation.
		    // The fresh source keeps later runs unaffected.
		    cancellationTokenSource.Cancel();
		    cancellationTokenSource = new CancellationTokenSource();
		    generator?.Abort();
	    }
    }

    public void SetAnimationGenerationListener(IAnimationGenerationListener listener) {
	    this.listener = listener;
    }

    public async Task Init() {
	    // Update returns early until this chain exists.
	    currentGenerationChain = new GenerationChain {
		    GenerationType = GenerationChainType.NONE, SpeechID = "", State = GenerateChainState.NONE
	    };

	    cancellationTokenSource = new CancellationTokenSource();
	    audioGenerationProcessor = new AudioGenerationProcessor(24000);
	    audioGenerationProcessor.OnAudioDataReadyBatch += HandleAudioBatch;
	    
	    // Falls back to a settings component whose URL and token are empty strings.
	    if (serverGenerationSettings == null) {
		    serverGenerationSettings = gameObject.AddComponent<ServerAnimationGenerationSettings>();
	    }
	    
	    var serverBaseUrl = serverGenerationSettings.serverBaseUrl_onnx_3_0;
	    var serverJwt = serverGenerationSettings.serverJwt;

	    generator = new AnimationGenerationServer(serverBaseUrl, serverJwt);

	    try {
		    // destroyCancellationToken cancels loading if the object is destroyed. ModelsLoaded
		    // then keeps its initial false.
		    await generator.LoadModelsAsync(destroyCancellationToken);
		    ModelsLoaded = true;
	    } catch (OperationCanceledException) {
		    Debug.LogWarning("[ServerAnimGen] Model loading was cancelled");
	    } catch (Exception ex) {
		    ModelsLoaded = false;
		    Debug.LogError($"[ServerAnimGen] Failed to load models: {ex.Message}\n{ex.StackTrace}");
	    }
    }

    /// <summary>
    /// Removing before adding keeps the handler from being attached twice. On the first enable the
    /// processor is still null, and Init subscribes instead.
    /// </summary>
    private void OnEnable() {
	    if (audioGenerationProcessor != null) {
		    audioGenerationProcessor.OnAudioDataReadyBatch -= HandleAudioBatch;
		    audioGenerationProcessor.OnAudioDataReadyBatch += HandleAudioBatch;
	    }
    }

    private void OnDisable() {
	    if (audioGenerationProcessor != null) {
		    audioGenerationProcessor.OnAudioDataReadyBatch -= HandleAudioBatch;
	    }
    }

    /// <summary>
    /// Cancelling the token makes any running RunGeneration drop its result before the generator is
    /// disposed.
    /// </summary>
    private void OnDestroy() {
	    cancellationTokenSource?.Cancel();
	    generator?.Reset();
	    generator?.Dispose();
	    generator = null;
    }

    /// <summary>
    /// First settles the current generation, then may start the next one in the same frame.
    /// </summary>
    public void Update() {
	    if (currentGenerationChain == null) {
		    return;
	    }

	    // Если есть текущая генерация, проверяем её состояние и очищаем
	    if (currentGeneration != null) {
		    var animationSpeechId = currentGeneration.speechID;
		    var generationSpeechIsInvalid = animationSpeechId != currentGenerationChain.SpeechID;
		    
		    switch (currentGeneration.state) {
			    case AnimationGenerationState.NONE:
				    // RunGeneration sets IN_PROCESS synchronously before its first await, so a
				    // started generation never shows NONE here.
				    throw new Exception("Invalid current generation state NONE");
			    case AnimationGenerationState.IN_PROCESS:
				    // Only one generation runs at a time, so nothing new starts while one is in
				    // process.
				    return;

			    case AnimationGenerationState.COMPLETED_SUCCESS:
				    // The chain has moved on to another speech, so the result is freed rather than
				    // delivered.
				    if (generationSpeechIsInvalid) {
					    currentGeneration.generationResult.FreeDataArrays();
					    ReturnGenerationToPool(currentGeneration);
					    currentGeneration = null;
				    } else {
					    switch (currentGeneration.generationType) {
						    case AnimationGenerationType.SPEAKING:

							    var audioBatch = currentGeneration.audioBatch;
							    // The rented array can be longer than requested, so
							    // originalAudioLength carries the real count. This method does not
							    // return the array to the pool.
							    var audioCopy = ArrayPool<float>.Shared.Rent(audioBatch.originalAudio.Length);
							    Array.Copy(audioBatch.originalAudio, 0, audioCopy, 0, audioBatch.originalAudio.Length);
							    
							    if (audioBatch.isLastGeneration) {
								    currentGenerationChain.State = GenerateChainState.COMPLETED;
							    }
							    listener.OnSpeakingAnimationBatchReady(new AnimationGenerationResult {
								    speechID = animationSpeechId,
								    originalAudio = audioCopy,
								    originalAudioLength = audioBatch.originalAudio.Length,
								    originalSampleRate = audioBatch.originalSampleRate,
								    animationResult = currentGeneration.generationResult,
								    isFirstGeneration = audioBatch.isFirstGeneration,
								    isLastGeneration = audioBatch.isLastGeneration
							    });
							    break;
						    case AnimationGenerationType.INBETWEEN:
							    currentGenerationChain.State = GenerateChainState.COMPLETED;
							    listener.OnInBetweenAnimationBatchReady(new AnimationGenerationResult {
								    speechID = animationSpeechId,
								    animationResult = currentGeneration.generationResult,
							    });
							    break;
						    default:
							    throw new ArgumentOutOfRangeException();
					    }

					    // The result arrays now belong to the listener. ReturnGenerationToPool
					    // swaps in a new AnimationResult instead of freeing them.
					    ReturnGenerationToPool(currentGeneration);
					    currentGeneration = null;
				    }
				    break;

			    case AnimationGenerationState.COMPLETED_FAILED:
				    currentGeneration.generationResult.FreeDataArrays();
				    ReturnGenerationToPool(currentGeneration);
				    currentGeneration = null;

				    // The chain's type is unchanged, so any batches still queued for a speaking
				    // chain are started below.
				    currentGenerationChain.State = GenerateChainState.FAILED;
				    break;

			    case AnimationGenerationState.CANCELLED:
				    
				    currentGeneration.generationResult.FreeDataArrays();
				    ReturnGenerationToPool(currentGeneration);
				    currentGeneration = null;
				    
				    // A stale cancellation must not overwrite the state of a newer chain.
				    if (!generationSpeechIsInvalid) {
					    currentGenerationChain.State = GenerateChainState.CANCELED;
				    }
				    break;
		    }
	    }

	    // Если нет текущей генерации, смотрим в очередь и запускаем генерацию для следующего аудио фрагмента
	    switch (currentGenerationChain.GenerationType) {

		    // Idle generations are typed SPEAKING, so their results arrive through
		    // OnSpeakingAnimationBatchReady.
		    case GenerationChainType.SPEAKING or GenerationChainType.IDLE: {
			    if (currentGenerationChain.audioBatches.Count > 0) {
				    currentGeneration = GetNewGeneration();
				    currentGeneration.generationType = AnimationGenerationType.SPEAKING;
				    // Batches run in FIFO order, one at a time, which the continue-from-cache path
				    // in RunGeneration depends on.
				    currentGeneration.audioBatch = currentGenerationChain.audioBatches.Dequeue();
				    currentGeneration.speechID = currentGenerationChain.SpeechID;
				    RunGeneration(currentGeneration);
			    }
			    break;
		    }

		    case GenerationChainType.INBETWEEN: {
			    if (needToStartInbetweenGeneration) {
				    needToStartInbetweenGeneration = false;
				    currentGeneration = GetNewGeneration();
				    currentGeneration.generationType = AnimationGenerationType.INBETWEEN;
				    currentGeneration.speechID = currentGenerationChain.SpeechID;
				    RunGeneration(currentGeneration);
			    }
			    break;
		    }
	    }
    }

    private void HandleAudioBatch(AudioBatch batch) {
	    // && binds tighter than ||, so a batch is dropped if its speech differs or the chain is
	    // neither speaking nor idle.
	    if (!batch.speechID.Equals(currentGenerationChain.SpeechID) ||
	        !currentGenerationChain.GenerationType.Equals(GenerationChainType.SPEAKING) &&
	        !currentGenerationChain.GenerationType.Equals(GenerationChainType.IDLE)) {
		    return;
	    }

	    currentGenerationChain.audioBatches.Enqueue(batch);
    }

    /// <summary>
    /// Shared between Update and RunGeneration: RunGeneration writes state and result, and Update
    /// reads them.
    /// </summary>
    private class AnimationGeneration {
	    public AnimationGenerationType generationType;
	    public AudioBatch audioBatch;
	    public AnimationGenerationState state;
	    public AnimationResult generationResult;
	    public string speechID;
    }

    public enum AnimationGenerationState {
	    NONE,
	    IN_PROCESS,
	    COMPLETED_SUCCESS,
	    COMPLETED_FAILED,
	    CANCELLED,
    }

    public enum AnimationGenerationType {
	    SPEAKING,
	    INBETWEEN
    }

    /// <summary>
    /// One instance lives for the controller's lifetime; each Start method rewrites its fields.
    /// </summary>
    private class GenerationChain : IGenerationChain {
	    public string SpeechID { get; set; }
	    public GenerationChainType GenerationType { get; set; }
	    public GenerateChainState State { get; set; }

	    public Queue<AudioBatch> audioBatches = new Queue<AudioBatch>();

	    public float[] startBodyFrames;
	    public float[] startFaceFrames;

	    public float[] targetBodyFrames;
	    public float[] targetPos;

	    public AnimationGenerationSettings generationSettings;

	    public int smoothingWindowFrames;
	    public float blendStartFraction = -1f;
	    public ulong smoothJointMask;
    }

    /// <summary>
    /// Only OperationCanceledException is handled here.
    /// </summary>
    private async void RunGeneration(AnimationGeneration generation) {
	    // The token is captured once, so a Cancel that happens during the awaits is still observed
	    // afterward.
	    var cancellationToken = cancellationTokenSource.Token;
	    try {
		    generation.state = AnimationGenerationState.IN_PROCESS;

		    var config = currentGenerationChain.generationSettings.GetConfig(this.ModelType);

		    AnimationResult result;

		    switch (generation.generationType) {
			    case AnimationGenerationType.SPEAKING:
				    var batch = generation.audioBatch;

				    // Only the first batch seeds the generator from keyframes; later batches
				    // continue from its cache with the new audio.
				    if (batch.isFirstGeneration) {
					    result = await Task.Run(async () => await generator.StartFromKeyframes(
								    currentGenerationChain.startBodyFrames,
								    currentGenerationChain.startFaceFrames,
								    batch.audioData,
								    currentGenerationChain.targetPos,
								    targetYaw,
								    config,
								    cancellationToken),
							    cancellationToken);
				    } else {
					    result = await Task.Run(async () => await generator.ContinueFromCache(
								    batch.audioData,
								    currentGenerationChain.targetPos,
								    targetYaw,
								    config,
								    cancellationToken),
							    cancellationToken);
				    }

				    break;
			    case AnimationGenerationType.INBETWEEN:
				    result = await Task.Run(async () =>
						    await generator.GenerateInbetween(
							    currentGenerationChain.startBodyFrames,
							    currentGenerationChain.targetBodyFrames,
							    cancellationToken),
					    cancellationToken);
				    break;
			    default:
				    throw new ArgumentOutOfRangeException();
		    }

		    // A cancelled run leaves the result unassigned, and Update frees and pools the
		    // generation.
		    if (generation.state == AnimationGenerationState.CANCELLED || cancellationToken.IsCancellationRequested) {
			    return;
		    }
		    
		    generation.generationResult = result;
		    generation.state = result.success
				    ? AnimationGenerationState.COMPLETED_SUCCESS
				    : AnimationGenerationState.COMPLETED_FAILED;

	    } catch (OperationCanceledException) {
		    // When the token was cancelled, Cancel has already set CANCELLED. Any other
		    // cancellation is marked here so Update can release the generation.
		    if (!cancellationToken.IsCancellationRequested) {
			    generation.state = AnimationGenerationState.CANCELLED;
		    }
	    }
    }


    /// <summary>
    /// Pooled objects come back with state NONE, set by ReturnGenerationToPool.
    /// </summary>
    private AnimationGeneration GetNewGeneration() {
	    if (generationsPool.Count > 0) {
		    return generationsPool.Dequeue();
	    }

	    return new AnimationGeneration() {
		    state = AnimationGenerationState.NONE
	    };
    }

    /// <summary>
    /// Clears references so a pooled object holds no audio, result arrays or speech ID.
    /// </summary>
    private void ReturnGenerationToPool(AnimationGeneration generation) {
	    generation.state = AnimationGenerationState.NONE;
	    generation.audioBatch = AudioBatch.EMPTY;
	    generation.generationResult = new AnimationResult();
	    generation.speechID = null;
	    generationsPool.Enqueue(generation);
    }
}
