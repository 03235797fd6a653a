/*
 * Drives server-side animation generation for one speech turn at a time and gathers the batches
 * the generator sends back. StartSpeech seeds a speaking chain from the character's current body
 * frames, face frames and hips position. AppendAudio streams more samples, and FinishSpeech pads
 * silence and closes the chain. OnSpeakingAnimationBatchReady appends each batch to turnData and,
 * on the last batch of a normal turn, starts the idle tail chain. Which branch later batches take
 * depends on the flags in generationData and on lastGenerationWasIdleForFinishTail, and every
 * chain start overwrites the shared frame and position arrays.
 */
using UnityEngine;
using TalkingHead.Plugin;
using Animation;

/// <summary>
/// Generation scheduler for the server path.
///
/// When the last speech batch arrives, starts an idle generation chain that winds the character
/// down over finishIdleTimeInSec, seeded from the last frames of the speech batch.
///
/// Wind-down trigger: the last generation is gated on speechAudioDone, which is set explicitly
/// when the speech audio is finished.
/// </summary>
public class ServerGenerationScheduler : IGenerationScheduler, System.IDisposable, IAnimationGenerationListener
{
	private readonly ServerAnimationGenerationController generator;

	private readonly AnimationGenerationSettings idleGenerationSettings;
	private readonly float finishIdleTimeInSec;

	private readonly AnimationPerformanceTracker performanceTracker;

	private readonly AnimationConversationController.CurrentGenerationData generationData;

	private readonly GenerationExportData exportData;

	// scratch buffers reused across calls

	private readonly SpeechTurnData turnData = GenerationSchedulerUtil.CreateSpeechTurnData();
	private readonly SilenceBuffer silenceBuffer = new SilenceBuffer();
	/// <summary>
	/// The target position in AI space as x, y, z; every chain start here writes y as 0.
	/// </summary>
	private readonly float[] targetPos = new float[3];

	/// <summary>
	/// Holds 5 keyframes of body data as the seed for a chain; the normalize buffer holds 17
	/// keyframes and the face buffer holds 4 frames of blend-shape weights.
	/// </summary>
	private readonly float[] startBodyFrames;
	private readonly float[] startBodyFramesForNormalize;
	private readonly float[] startFaceFrames;

	private AnimationGenerationSettings generationSettings;
	/// <summary>
	/// Kept from StartSpeech so that FinishSpeech can build silence at the same rate.
	/// </summary>
	private int sampleRate;

	// Whether the last generation chain was an idle tail chain (for finish-tail aggregation)
	private bool lastGenerationWasIdleForFinishTail;

	public ServerGenerationScheduler(
		ServerAnimationGenerationController generator,
		AnimationGenerationSettings idleGenerationSettings,
		float finishIdleTimeInSec,
		AnimationPerformanceTracker performanceTracker,
		AnimationConversationController.CurrentGenerationData generationData,
		GenerationExportData exportData)
	{
		this.generator = generator;
		this.idleGenerationSettings = idleGenerationSettings;
		this.finishIdleTimeInSec = finishIdleTimeInSec;
		this.performanceTracker = performanceTracker;
		this.generationData = generationData;
		this.exportData = exportData;

		int keyframeLength = AnimationGeneratorDataConverter.GetAIKeyframeLength();
		startBodyFrames = new float[5 * keyframeLength];
		startBodyFramesForNormalize = new float[17 * keyframeLength];
		startFaceFrames = new float[CharacterAnimationData.BLEND_SHAPES_COUNT * 4];

		// Registers this instance for the generator's batch callbacks; the generator is given a
		// reference to this scheduler from here on.
		generator.SetAnimationGenerationListener(this);
	}

	public void Dispose()
	{
		// Nothing to release — generator is external.
	}

	public bool ModelsLoaded => generator.ModelsLoaded;
	public ModelType ModelType => generator.ModelType;
	public IGenerationChain CurrentGenerationChain => generator.CurrentGenerationChain;
	public SpeechTurnData SpeechTurnData => turnData;

	/// <summary>
	/// Timing is off when no tracker was given.
	/// </summary>
	private bool IsTimingEnabled => performanceTracker != null && performanceTracker.IsTimingEnabled;

	public void StartSpeech(string speechId, CharacterData characterData, float[] samples, int sampleRate,
		float startDelaySec, AnimationGenerationSettings generationSettings)
	{
		this.generationSettings = generationSettings;
		this.sampleRate = sampleRate;

		// reset the speech-audio-done flag for the new turn
		generationData.speechAudioDone = false;

		CharacterAnimationData animationData = characterData.animationData;
		// FillStartBodyFrames may adjust this delay through its out parameter, and the face seed
		// frames are then sampled at the adjusted delay.
		float normalizeStartDelaySec = startDelaySec;
		bool needNormalizeStartPositions;
		float[] bodyFramesToUse;
		GenerationSchedulerUtil.FillStartBodyFrames(animationData, normalizeStartDelaySec,
			startBodyFrames, startBodyFramesForNormalize,
			out needNormalizeStartPositions, out bodyFramesToUse, out normalizeStartDelaySec);
		GenerationSchedulerUtil.SaveStartFramesForExport(bodyFramesToUse, needNormalizeStartPositions, exportData);

		AICharacterController.WriteTwoBlendshapesFrameToStartGeneration(animationData, normalizeStartDelaySec, startFaceFrames);
		// The hips XZ position is converted into AI space and sent as the chain target, with
		// height set to 0.
		Vector3 hipsPosXZ = AICharacterController.GetHipsPositionXZ(animationData);
		Vector3 hipsPosAISpaceXZ = AICharacterController.WorldPosToAISpacePos(hipsPosXZ, animationData);
		targetPos[0] = hipsPosAISpaceXZ.x;
		targetPos[1] = 0f;
		targetPos[2] = hipsPosAISpaceXZ.z;

		Debug.Log($"Unity: ServerGenerationScheduler: StartSpeakingGenerationChain speechId:{speechId} needNormalizeStartFrames:{needNormalizeStartPositions}");
		// Resets the shared state before the chain starts, so the new chain's first callback finds
		// empty turn data and cleared interrupt and tail flags.
		GenerationSchedulerUtil.ResetGenerationData(generationData);
		GenerationSchedulerUtil.ResetSpeechTurnData(turnData);

		generationData.lastGenerationWasForInterrupt = false;
		lastGenerationWasIdleForFinishTail = false;

		generator.StartSpeakingGenerationChain(speechId, samples, sampleRate, bodyFramesToUse,
			needNormalizeStartPositions, startFaceFrames, targetPos, 0f, generationSettings,
			timingEnabled: IsTimingEnabled);
	}

	public void AppendAudio(float[] samples)
	{
		generator.AppendToCurrentSpeakingGenerationChain(samples);
	}

	public void FinishSpeech()
	{
		// Set before the last audio is sent, so the guard in OnSpeakingAnimationBatchReady lets
		// the wind-down start when the final batch arrives.
		generationData.speechAudioDone = true;
		// Appends silence (the 1f argument) at the stored sample rate after the speech, then
		// closes the chain.
		generator.AppendToCurrentSpeakingGenerationChain(silenceBuffer.Get(sampleRate, 1f));
		generator.FinishCurrentSpeakingGenerationChain();
	}

	public void Interrupt(CharacterData characterData, bool generateInterruptAnimation)
	{
		// With no character there is nothing to bridge from, so the chain is only cancelled.
		if (characterData == null)
		{
			Cancel();
			return;
		}

		// A running interrupt bridge is left alive; any other chain is cancelled.
		if (!generationData.lastGenerationWasForInterrupt)
		{
			Cancel();
		}

		// Returns when an interrupt bridge is already running or the face buffer is not playing AI
		// animation, so only a just-cancelled normal chain over AI animation gets an interrupt
		// response.
		if (generationData.lastGenerationWasForInterrupt || characterData.animationData.faceBufferState != CharacterAnimationData.CharacterAnimationBufferState.AI_ANIMATION)
		{
			return;
		}

		if (generateInterruptAnimation)
		{
			// The bridge chain takes the current chain's speech id as its base.
			StartIdleGenerationForInterrupt(generator.CurrentGenerationChain.SpeechID, characterData);
		}
		else
		{
			// Without a generated bridge, the interrupt is applied straight to the character.
			AICharacterController.InterruptAnimation(characterData);
			AICharacterController.InterruptBlendshapes(characterData);
		}
	}

	public void Cancel()
	{
		performanceTracker?.Cancel();
		generator.CancelCurrentGenerationChain();
		GenerationSchedulerUtil.ResetSpeechTurnData(turnData);
	}

	/// <summary>
	/// Nothing is done per tick on this path.
	/// </summary>
	public void UpdateData(CharacterData characterData, float tickDeltaSec)
	{
	}

	public void OnSpeakingAnimationBatchReady(AnimationGenerationResult animationGenerationResult)
	{
		UnityInferenceLogger.Log("OnSpeakingAnimationBatchReady received speechId: " + animationGenerationResult.speechID + ", " +
			$"first: {animationGenerationResult.isFirstGeneration}, last: {animationGenerationResult.isLastGeneration} " +
			$"audioLength: {animationGenerationResult.originalAudioLength}, sampleRate: {animationGenerationResult.originalSampleRate}");

		// With no current character the batch is dropped, but its arrays are still freed.
		if (!GenerationSchedulerUtil.TryGetCurrentCharacterData(out CharacterData characterData))
		{
			animationGenerationResult.FreeDataArrays();
			return;
		}

		bool isInterruptChain = generator.CurrentGenerationChain.GenerationType == GenerationChainType.Interrupt;

		GenerationSchedulerUtil.SaveForExport(animationGenerationResult, characterData, isInterruptChain, exportData);
		AISpeechData currentGenData = GenerationSchedulerUtil.ConvertResultToAISpeechData(animationGenerationResult, characterData.animationData.PositionsFrameLength, characterData.animationData.RotationsFrameLength);

		// the arrays are stored in accumulatedSpeechData, release our references
		animationGenerationResult.FreeDataArrays();

		if (generationData.startTimeToWaitNextBatch < 0)
		{
			// A negative baseline is logged and reset to now, so the wait for this batch is
			// measured as zero.
			Debug.LogError("Unity: ServerGenerationScheduler: unexpected startTimeToWaitNextBatch < 0. " + generationData.startTimeToWaitNextBatch);
			generationData.startTimeToWaitNextBatch = Time.realtimeSinceStartup;
		}
		// The wait is the real time since the previous batch, since the interrupt re-baseline, or
		// since a reset; the timer then restarts for the next batch.
		float waitBatchSec = (Time.realtimeSinceStartup - generationData.startTimeToWaitNextBatch);
		generationData.startTimeToWaitNextBatch = Time.realtimeSinceStartup;

		performanceTracker?.OnBatchReady(
			animationGenerationResult.speechID,
			animationGenerationResult.isFirstGeneration,
			animationGenerationResult.isLastGeneration,
			animationGenerationResult.animationResult.bodyFrameCount,
			animationGenerationResult.avgRolloutMs,
			waitBatchSec);
		if (!animationGenerationResult.isLastGeneration)
		{
			// Only non-final batches are recorded as ordered.
			performanceTracker?.RecordBatchOrdered(animationGenerationResult.speechID);
		}

		// When an idle tail chain is running, append to the existing turn data.
		if (lastGenerationWasIdleForFinishTail)
		{
			// Tail batches go to accumulatedTailData and skip speech tracking. Returning here also
			// means the last batch of a tail chain never starts another wind-down.
			turnData.generated.accumulatedTailData.Add(currentGenData.animationData);
			performanceTracker?.OnBodyAnimationResumed();
			return;
		}

		// Normal speech generation: append and track.
		GeneratedTurnData generated = turnData.generated;
		generated.accumulatedSpeechData.Add(currentGenData);
		GenerationSchedulerUtil.TrackSpeechBatch(turnData, currentGenData, waitBatchSec);

		generated.generatedSpeechId = animationGenerationResult.speechID;
		generated.forInterrupt = generationData.lastGenerationWasForInterrupt;

		if (animationGenerationResult.isFirstGeneration)
		{
			// Tells the consumer to apply the first batch of this turn.
			generated.firstApplyPending = true;
		}

		if (animationGenerationResult.isLastGeneration)
		{
			generated.lastBatchReceived = true;

			// No wind-down for interrupts.
			if (generationData.lastGenerationWasForInterrupt)
			{
				performanceTracker?.OnBodyAnimationResumed();
				return;
			}

			// This last batch for non-interrupt speech. Guard: speechAudioDone must
			// already be true, otherwise the backend produced last before we sent
			// silence padding (backend timing bug). In that case skip the wind-down
			// entirely — no backend state to wind down from.
			if (!generationData.speechAudioDone)
			{
				// Without FinishSpeech no silence padding was sent, so the turn ends without an
				// idle tail.
				Debug.LogError($"ServerGenerationScheduler: last batch for {animationGenerationResult.speechID} " +
					"arrived before FinishSpeech — skipping wind-down.");
				return;
			}

			// For interrupt chains, no wind-down needed
			if (generator.CurrentGenerationChain.GenerationType == GenerationChainType.Interrupt)
			{
				performanceTracker?.OnBodyAnimationResumed();
				return;
			}

			// The final batch of the speech becomes the seed for the idle tail chain.
			StartIdleGenerationToFinish(animationGenerationResult.speechID, characterData, currentGenData);
		}
		performanceTracker?.OnBodyAnimationResumed();
	}

	/// <summary>
	/// This scheduler asks only for speaking and idle chains, so in-between batches are freed and
	/// logged as unexpected.
	/// </summary>
	public void OnInBetweenAnimationBatchReady(AnimationGenerationResult animationGenerationResult)
	{
		animationGenerationResult.FreeDataArrays();
		Debug.LogError("Unity: ServerGenerationScheduler: unexpected inbetween batch");
	}

	private void StartIdleGenerationToFinish(string speechID, CharacterData characterData, AISpeechData aiSpeechData)
	{
		// Seeds the tail from the last 5 body frames and last 4 face frames of the final speech
		// batch, so the idle motion continues from where the speech ended.
		AICharacterController.WriteLastFrames(characterData.animationData,
			aiSpeechData.animationData.positions, aiSpeechData.animationData.rotations, startBodyFrames, 5);
		AICharacterController.WriteLastFaceFrames(aiSpeechData.blendShapesData.weights, startFaceFrames, 4);

		// for now, idle generation expects to be in the center
		Vector3 pos = Vector3.zero;
		targetPos[0] = pos.x;
		targetPos[1] = pos.y;
		targetPos[2] = pos.z;

		// After this reset, lastGenerationWasIdleForFinishTail is set so that every later batch is
		// sent to the tail list.
		GenerationSchedulerUtil.ResetGenerationData(generationData);

		generationData.lastGenerationWasForInterrupt = false;
		lastGenerationWasIdleForFinishTail = true;

		// The tail chain uses the speech id plus "_idle", no start normalization, and lasts
		// finishIdleTimeInSec.
		generator.StartIdleGenerationChain(speechID + "_idle", startBodyFrames, false, startFaceFrames, targetPos, 0f,
			idleGenerationSettings, timingEnabled: IsTimingEnabled, duration: finishIdleTimeInSec);
	}

	/// <summary>
	/// Starts the idle chain used when speech is interrupted (not finished naturally),
	/// bridging from the interrupted speech back to idle. The chain's speech id gets
	/// the _interrupt suffix.
	/// </summary>
	private void StartIdleGenerationForInterrupt(string interruptedSpeechID, CharacterData characterData)
	{
		string interruptSpeechID = interruptedSpeechID + "_interrupt";

		// The tracker is told about the interrupted speech before the state is reset.
		performanceTracker?.OnInterruptRequested(interruptedSpeechID);

		GenerationSchedulerUtil.ResetGenerationData(generationData);
		GenerationSchedulerUtil.ResetSpeechTurnData(turnData);

		// Re-baseline: the silence gap between OnInterrupted and the next batch ready
		// should be measured per-bridge.
		generationData.startTimeToWaitNextBatch = Time.realtimeSinceStartup;

		generationData.lastGenerationWasForInterrupt = true;
		lastGenerationWasIdleForFinishTail = false;

		// A delay of 0 seeds the bridge from the character's current pose.
		float normalizeStartDelaySec = 0f;
		bool needNormalizeStartPositions;
		float[] bodyFramesToUse;
		float adjustedStartDelaySec;
		GenerationSchedulerUtil.FillStartBodyFrames(characterData.animationData, normalizeStartDelaySec,
			startBodyFrames, startBodyFramesForNormalize,
			out needNormalizeStartPositions, out bodyFramesToUse, out adjustedStartDelaySec);
		GenerationSchedulerUtil.SaveStartFramesForExport(bodyFramesToUse, needNormalizeStartPositions, exportData);

		// Fills bodyFramesToUse from the AI buffer with a count of 5, after FillStartBodyFrames
		// chose which array to use.
		AICharacterController.WriteFramesToStartGenerationFromAIBuffer(characterData.animationData,
			normalizeStartDelaySec, bodyFramesToUse, 5);
		AICharacterController.WriteTwoBlendshapesFrameToStartGeneration(characterData.animationData, normalizeStartDelaySec, startFaceFrames);

		targetPos[0] = 0f;
		targetPos[1] = 0f;
		targetPos[2] = 0f;

		// The interrupt bridge has a fixed 1 second duration, unlike the finish tail.
		generator.StartIdleGenerationChain(interruptSpeechID, bodyFramesToUse, needNormalizeStartPositions,
			startFaceFrames, targetPos, 0f,
			idleGenerationSettings, timingEnabled: IsTimingEnabled, duration: 1f);
	}
}
