/*
 * Runs local animation generation for one character, batch by batch. Speech audio enters through
 * StartSpeech, AppendAudio and FinishSpeech into an audio batcher, whose callback queues each
 * batch and, on the first one, requests a body and a face generation context. Every tick
 * UpdateData polls native callbacks, routes each result through HandleNativeResult, and orders
 * face and body generation only while the playback buffer runs low. When the head batch has its
 * face and body (or its body was skipped), DispatchCurrentBatch feeds the pacing averages and
 * hands the batch to OnSpeakingAnimationBatchReady, which appends it to the turn data and may
 * start a wind-down inbetween chain. All state lives in the LocalGenerationSchedulerData passed to
 * every method, so Init must run first and Dispose last; results whose speech ID no longer matches
 * the current chain are disposed.
 */
using System;
using Animation;

/// <summary>
/// Drives the local generation pipeline, batch by batch: audio is cut into batches,
/// face and body are generated per batch, and each recombined batch flows into
/// playback as soon as it is ready.
/// </summary>
public static class LocalGenerationSchedulerLogic {
    // 12 frames = 0.5 sec per batch at 24 FPS.
    public const int DEFAULT_BATCH_FRAMES = 12;

    private const int PACING_BATCHES_AHEAD = 1;

    // === LIFECYCLE ===

    public static void Init(LocalGenerationSchedulerData data) {
        // The scratch buffers are allocated once and reused by every chain. Body buffers hold
        // whole frames of frameLength floats: 13 target frames, matching the count passed to
        // WriteTargetFramesFromIdle, and 5 start frames, matching WriteLastFrames and
        // WriteFramesToStartGenerationFromAIBuffer.
        int frameLength = AnimationGeneratorDataConverter.GetAIKeyframeLength();
        data.targetBodyFrames = new float[13 * frameLength];
        data.startBodyFrames = new float[5 * frameLength];
        data.startBodyFramesForNormalize = new float[17 * frameLength];
        // The face start buffer is sized in blendshape units and is refilled by RequestFaceContext
        // before each face context request.
        data.startFaceFrames = new float[CharacterAnimationData.BLEND_SHAPES_COUNT * 4];

        // The batcher gets the native generator and the same 24000 value that
        // StartIdleGenerationForInterrupt uses as its fallback sample rate.
        data.audioBatcher = new AudioBatchProcessorCPP(data.controller.Generator, 24000);
        // The delegate is kept in data so Dispose can unsubscribe this exact instance; a new
        // lambda would not match, and the handler would stay attached to the batcher.
        data.onAudioBatchReady = batch => OnAudioBatchReady(data, batch);
        data.audioBatcher.OnAudioDataReadyBatch += data.onAudioBatchReady;
    }

    public static void Dispose(LocalGenerationSchedulerData data) {
        // Unsubscribing first means no batch callback reaches the scheduler while the pipeline is
        // cleared and the batcher is disposed.
        data.audioBatcher.OnAudioDataReadyBatch -= data.onAudioBatchReady;
        ClearBatchPipeline(data);
        data.audioBatcher.Dispose();
    }

    /// <summary>
    /// Begin a chain for a new piece of speech. Speech audio may start now
    /// (startDelaySec 0) or after a delay (e.g. until an interrupt reaction ends).
    /// </summary>
    public static void StartSpeech(LocalGenerationSchedulerData data, string speechId, CharacterData characterData, float[] samples, int sampleRate, float startDelaySec) {
        // speechAudioDone is set true only by FinishSpeech. It is read by IsPlaybackBufferLow and
        // by the wind-down check in OnSpeakingAnimationBatchReady.
        data.generationData.speechAudioDone = false;
        UnityEngine.Debug.Log("Unity: LocalGenerationScheduler: StartSpeakingGenerationChain speechId:" + speechId);
        GenerationSchedulerUtil.ResetGenerationData(data.generationData);
        GenerationSchedulerUtil.ResetSpeechTurnData(data.turnData);
        // Clearing the flag lets a later Interrupt cancel this chain, and makes the speech's last
        // batch eligible for the wind-down inbetween.
        data.generationData.lastGenerationWasForInterrupt = false;

        UnityInferenceLogger.Log($"StartSpeakingGenerationChain speechId:{speechId} samples:{samples.Length} sampleRate:{sampleRate}");
        // BeginBatchChain cancels the running chain and resets the batcher, so it must run before
        // the first ProcessAudioDelta; otherwise the reset would discard the audio just submitted.
        BeginBatchChain(data, speechId, GenerationChainType.Speech, startDelaySec, data.generationSettings);
        // The rate is remembered so an idle interrupt chain can synthesize silence at the same
        // sample rate.
        data.lastSampleRate = sampleRate;
        data.audioBatcher.ProcessAudioDelta(speechId, samples, sampleRate);
    }

    public static void AppendAudio(LocalGenerationSchedulerData data, float[] samples) {
        // Audio is ignored unless a chain is working. The samples are tagged with the chain's
        // speech ID, so OnAudioBatchReady can match the batches they produce.
        if (data.currentGenerationChain.State != GenerateChainState.Working) return;
        UnityInferenceLogger.Log($"AppendToCurrentSpeakingGenerationChain speechId:{data.currentGenerationChain.SpeechID} samples:{samples.Length}");
        data.audioBatcher.ProcessAudioDelta(data.currentGenerationChain.SpeechID, samples);
    }

    /// <summary>
    /// Tells the chain the speech is complete; the batcher flushes the last audio batch.
    /// </summary>
    public static void FinishSpeech(LocalGenerationSchedulerData data) {
        // The flag is set before the state check, so pacing and the wind-down check see the end of
        // speech even when no chain is working.
        data.generationData.speechAudioDone = true;
        if (data.currentGenerationChain.State != GenerateChainState.Working) return;
        UnityInferenceLogger.Log($"FinishCurrentSpeakingGenerationChain speechId:{data.currentGenerationChain.SpeechID}");
        data.audioBatcher.Finish(data.currentGenerationChain.SpeechID);
    }

    /// <summary>
    /// Interrupt handling. generateInterruptAnimation selects the chain:
    /// - false: nothing is generated; the current buffers are interrupted cleanly.
    /// - true, interruptWithInbetween: an inbetween chain interrupts to the idle state.
    /// - true, !interruptWithInbetween: an idle chain generates body and blendshapes.
    /// </summary>
    public static void Interrupt(LocalGenerationSchedulerData data, CharacterData characterData, bool generateInterruptAnimation) {
        // Cancel still clears the turn data and the batch pipeline even though there is no
        // character to reset.
        if (characterData == null) {
            // no character to reset; still stop generating into a chain nobody will apply
            Cancel(data);
            return;
        }

        // repeated interrupts are skipped while the interrupt animation is still pending
        if (!data.generationData.lastGenerationWasForInterrupt)
            Cancel(data);
        // While the interrupt flag is set, the cancel above was skipped and the pending interrupt
        // chain keeps running. When the face buffer is not playing AI animation, the chain has
        // been cancelled but nothing is generated or reset.
        if (data.generationData.lastGenerationWasForInterrupt
            || characterData.animationData.faceBufferState != CharacterAnimationData.CharacterAnimationBufferState.AI_ANIMATION) {
            UnityInferenceLogger.Log($"Interrupt ignored lastGenerationWasForInterrupt:{data.generationData.lastGenerationWasForInterrupt} " +
                                     $"faceBufferState:{characterData.animationData.faceBufferState}");
            return;
        }

        if (generateInterruptAnimation) {
            // Cancel changes only the chain state, not its SpeechID, so the interrupted ID is
            // still available to build the "_interrupt" ID.
            string interruptedSpeechId = data.currentGenerationChain.SpeechID;
            if (data.interruptWithInbetween)
                StartInBetweenToInterrupt(data, interruptedSpeechId, characterData);
            else
                StartIdleGenerationForInterrupt(data, interruptedSpeechId, characterData);

        } else {
            // Interrupt clean without generating any interrupt animation.
            AICharacterController.InterruptAnimation(characterData);
            // Body animation and blendshapes are both interrupted; generation was already
            // cancelled above.
            AICharacterController.InterruptBlendshapes(characterData);
        }
    }

    /// <summary>
    /// Drains native results, orders batches while the playback buffer is low,
    /// and orders the bodies whose contexts are ready.
    /// </summary>
    public static void UpdateData(LocalGenerationSchedulerData data, CharacterData characterData) {
        // Without a generator, nothing is polled and no ordering happens this tick.
        AnimationGenerationCPP cppGenerator = data.controller.Generator;
        if (cppGenerator == null)
            return;

        // Callbacks are polled before the results queue is drained, so results delivered by this
        // poll are handled in the same tick.
        cppGenerator.PollCalbacks();

        // Every queued result is handled, even results for cancelled chains, so their contexts and
        // native arrays are disposed in HandleNativeResult.
        while (cppGenerator.results.Count > 0)
            HandleNativeResult(data, cppGenerator.results.Dequeue());

        // Handling a result can settle or cancel the chain, so the state is checked only after the
        // drain.
        if (data.currentGenerationChain.State != GenerateChainState.Working)
            return;

        // Order generation only when playback is about to run out.
        int framesAhead = FramesAheadOfPlayback(data, characterData);
        if (IsPlaybackBufferLow(data, framesAhead)) {
            // Caps the number of faces ordered in one tick; the cap comes from the last tick
            // length and batch size.
            int maxPerTick = FrameRatePacing.MaxOrdersPerTick(data.lastTickDeltaSec, data.lastBatchFrames);
            int orderedThisTick = 0;
            // Each iteration orders one face, then every body that can be decided for it. The loop
            // stops when no face is orderable, the cap is reached, or the buffer is no longer low.
            do {
                if (!TryOrderNextFace(data))
                    break;
                orderedThisTick++;
                // order the bodies that can go with it
                while (TryOrderNextBody(data, characterData)) { }
            } while (orderedThisTick < maxPerTick && IsPlaybackBufferLow(data, framesAhead));

            // Reports whether this tick ordered anything so the stall tracker can open or extend a
            // stall.
            TrackFaceOrderStall(data, orderedThisTick > 0, framesAhead);
            // Only ticks that ordered more than one face are logged, since catching up is the
            // unusual case.
            if (orderedThisTick > 1) {
                UnityInferenceLogger.Log($"MultiOrder count:{orderedThisTick} tickDeltaSec:{data.lastTickDeltaSec:F3} " +
                                         $"framesAhead:{framesAhead} audioBatchesQueued:{data.batchQueue.NotDispatchedCount}");
            }
        } else if (data.stallTracker.Current != GenerationStallTracker.Cause.None) {
            // buffer recovered; log the whole stall as one entry
            TrackFaceOrderStall(data, true, framesAhead);
        }

        // order bodies whose contexts became ready meanwhile
        while (TryOrderNextBody(data, characterData)) { }
    }

    /// <summary>
    /// Idle chains always get a body. Speech chains skip the body while an ultimate command
    /// animation owns the body buffer or an animator state overrides AI animation.
    /// </summary>
    private static bool IsBodyWanted(LocalGenerationSchedulerData data, CharacterData characterData) {
        if (data.currentGenerationChain.GenerationType == GenerationChainType.Idle)
            return true;
        CharacterAnimationData anim = characterData.animationData;
        // ultimate animations own the body completely
        if (anim.bodyBufferState == CharacterAnimationData.CharacterAnimationBufferState.COMMAND_ANIMATION_ULTIMATE)
            return false;
        // animator states may override the generated body animation;
        // blendshapes keep generating regardless
        return !AnimatorStatesController.IsCurrentStateOverrideAIAnimation(anim.animatorStatesData);
    }

    /// <summary>
    /// Counts generated frames not yet played: applied frames past the reader plus frames still
    /// accumulated. For example, lastFrameNumber 240, last read frame 200 and 36 accumulated frames
    /// give 76.
    /// </summary>
    private static int FramesAheadOfPlayback(LocalGenerationSchedulerData data, CharacterData characterData) {
        SpeechTurnData turnData = data.turnData;
        int framesOfGeneratedToPlay = 0;
        GeneratedTurnData generated = turnData.generated;
        // Applied frames count only once a speech has been applied and its first apply is no
        // longer pending; until then only accumulated frames count.
        if (generated.generatedSpeechId != null && !generated.firstApplyPending) {
            int lastReadFrameNumber = AICharacterController.GetLastReadFrameNumber(characterData);
            // Math.Max clamps to 0 when the reader has already passed the last written frame.
            framesOfGeneratedToPlay = Math.Max(0, turnData.lastFrameNumber - lastReadFrameNumber);
        }
        return framesOfGeneratedToPlay + generated.accumulatedSpeechData.FramesCount;
    }

    /// <summary>
    /// Estimated generation time of the next inbetween: the last measured inbetween time
    /// when available, otherwise twice the body generation time scaled by the inbetween length.
    /// </summary>
    public static float EstimateInbetweenGenerationSec(LocalGenerationSchedulerData data) {
        // The measured time comes from OnInBetweenAnimationBatchReady. Without it, a last body
        // time of 0.2 s and a 48-frame inbetween at 24 FPS give 2 × 0.2 × 2 = 0.8 s.
        if (data.lastInbetweenGenerationSec > 0f)
            return data.lastInbetweenGenerationSec;
        return 2f * data.lastBodyGenerationSec * ((int)data.inbetween.frameCount / (float)CharacterAnimationData.FPS);
    }

    // === FACADE IMPLEMENTATION ===

    private static bool IsPlaybackBufferLow(LocalGenerationSchedulerData data, int framesAhead) {
        // playback is holding for data; always order
        if (data.turnData.generated.holdStartTime >= 0f)
            return true;
        // Frames in flight are estimated as one batch length per ordered batch.
        int orderedCount = data.batchQueue.OrderedCount;
        int framesInFlight = orderedCount * data.lastBatchFrames;
        // Example at 24 FPS: 12-frame batches that take 0.3 s give ceil(7.2) = 8 frames. The
        // threshold is then 12 + 8 plus the tick allowance, which is 20 when the allowance is 0.
        int framesGeneratedPerBatchTime = (int)Math.Ceiling(data.lastBatchGenerationSec * CharacterAnimationData.FPS);
        int startThresholdFrames = data.lastBatchFrames
                                   + framesGeneratedPerBatchTime + FrameRatePacing.ExtraThresholdFrames(data.lastTickDeltaSec);
        // order when what is buffered and in flight covers less than one batch plus its generation time
        if (framesAhead + framesInFlight <= startThresholdFrames)
            return true;
        // Once the speech is done, keep ordering while the buffered time left after the
        // remaining generation and the inbetween covers at most one batch.
        if (data.generationData.speechAudioDone && data.currentGenerationChain.GenerationType == GenerationChainType.Speech) {
            // Example at 24 FPS: framesAhead 30 with one 12-frame batch not dispatched gives 42 /
            // 24 = 1.75 s buffered. Subtracting 0.3 s of batch time and a 0.8 s inbetween leaves
            // 0.65 s, which is more than the 0.5 s batch, so nothing is ordered.
            int notDispatchedCount = data.batchQueue.NotDispatchedCount;
            float frontBufferedSec = (framesAhead + notDispatchedCount * data.lastBatchFrames) / (float)CharacterAnimationData.FPS;
            float framesGeneratedInAdvanceSec = notDispatchedCount * data.lastBatchGenerationSec + EstimateInbetweenGenerationSec(data);
            float batchSec = data.lastBatchFrames / (float)CharacterAnimationData.FPS;
            return frontBufferedSec - framesGeneratedInAdvanceSec <= batchSec;
        }
        // Neither rule applies, so there is enough buffered and in flight.
        return false;
    }

    /// <summary>
    /// Tears down the entire chain. Safe to call when nothing is active.
    /// </summary>
    public static void Cancel(LocalGenerationSchedulerData data) {
        // Order: the performance tracker stops first, then the native chain and batch pipeline are
        // cancelled, then the turn data is cleared.
        data.performanceTracker?.Cancel();
        CancelCurrentGenerationChain(data);
        GenerationSchedulerUtil.ResetSpeechTurnData(data.turnData);
    }

    /// <summary>
    /// A recombined batch is ready: append it to the accumulated data and update
    /// playback state. The last batch of a speech chain starts the wind-down inbetween
    /// when it can be generated before the speech playback ends.
    /// </summary>
    private static void OnSpeakingAnimationBatchReady(
        LocalGenerationSchedulerData data,
        string speechID,
        FaceBatchResult faceResult, BodyBatchResult bodyResult) {

        // These flags come from the face result only; the body result is consulted only for
        // positions.
        bool isFirstGeneration = faceResult.isFirstGeneration;
        bool isLastGeneration = faceResult.isLastGeneration;
        // isBackward is false when the body result carries no positions, and only batches with
        // positions can start the wind-down.
        bool isBackward = bodyResult.positions != null;

        UnityInferenceLogger.Log($"OnSpeakingAnimationBatchReady received speechId: {speechID}, " +
                 $"first: {isFirstGeneration}, last: {isLastGeneration} " +
                 $"audioLength: {faceResult.originalAudioLength}, sampleRate: {faceResult.originalSampleRate}");

        // Without a character the arrays are freed and nothing is appended. The batch timer is not
        // restamped, so the next batch's time includes this one.
        if (!GenerationSchedulerUtil.TryGetCurrentCharacterData(out CharacterData characterData)) {
            UnityInferenceLogger.LogWarning($"OnSpeakingAnimationBatchReady dropped speechId:{speechID} — no character (scene switch)");
            faceResult.FreeDataArrays();
            bodyResult.FreeDataArrays();
            return;
        }

        // Only idle chains are saved with the export flag set.
        bool forExport = data.currentGenerationChain.GenerationType == GenerationChainType.Idle;
        GenerationSchedulerUtil.SaveForExport(faceResult, bodyResult, characterData, forExport, data.exportData);

        // The conversion runs before the native arrays are freed; after the free, only scalar
        // fields of the two results are read.
        AISpeechData aiSpeechData = GenerationSchedulerUtil.ConvertResultToAISpeechData(
            faceResult, bodyResult, characterData.animationData.PositionsFrameLength, characterData.animationData.RotationsFrameLength);
        faceResult.FreeDataArrays();
        bodyResult.FreeDataArrays();

        // === TIMING ===
        if (data.generationData.startTimeToWaitNextBatch < 0f) {
            // If no timer was started, it is started now so the time computed next is near zero
            // instead of huge.
            UnityEngine.Debug.LogError("Unity: LocalGenerationScheduler: unexpected startTimeToWaitNextBatch < 0. " + data.generationData.startTimeToWaitNextBatch);
            data.generationData.startTimeToWaitNextBatch = UnityEngine.Time.realtimeSinceStartup;
        }
        // Time since the previous batch or the chain start. For example, a stamp at 10.00 s and
        // now 10.45 s give 0.45 s; the stamp then moves to now.
        float currentGenerationSec = UnityEngine.Time.realtimeSinceStartup - data.generationData.startTimeToWaitNextBatch;
        data.generationData.startTimeToWaitNextBatch = UnityEngine.Time.realtimeSinceStartup;

        // === WALL-CLOCK INFERENCE (per batch) ===
        float batchInferenceMs = Math.Max(0f, faceResult.avgRolloutMs);
        batchInferenceMs += Math.Max(0f, bodyResult.avgRolloutMs);

        // playback buffer at the moment this batch completes
        float framesAheadAtCompletionSec = (float)FramesAheadOfPlayback(data, characterData)
                                           / CharacterAnimationData.FPS;
        // The playback buffer is measured before this batch is appended, so it shows how close
        // playback came to running dry.
        data.performanceTracker?.OnBatchReady(speechID, isFirstGeneration, isLastGeneration,
                                              bodyResult.frameCount,
                                              batchInferenceMs, currentGenerationSec, framesAheadAtCompletionSec);

        // === APPEND ===
        GeneratedTurnData generated = data.turnData.generated;
        // Appending grows accumulatedSpeechData, which FramesAheadOfPlayback counts toward the
        // buffer.
        generated.accumulatedSpeechData.Add(aiSpeechData);
        GenerationSchedulerUtil.TrackSpeechBatch(data.turnData, aiSpeechData, currentGenerationSec);

        UnityInferenceLogger.Log($"BatchTiming speechId:{speechID} faceInferenceMs:{faceResult.avgRolloutMs:F0} " +
                                 $"bodyInferenceMs:{bodyResult.avgRolloutMs:F0} totalInferenceMs:{batchInferenceMs:F0} " +
                                 $"batchAudioSec:{generated.lastBatchSec:F3} totalGeneratedSec:{generated.receivedSec:F3} " +
                                 $"serverAudioReceivedSec:{data.generationData.currentGenerationAudioDuration:F3} serverAudioDone:{data.generationData.speechAudioDone} " +
                                 $"generatedBufferedSec:{(float)generated.accumulatedSpeechData.FramesCount / CharacterAnimationData.FPS:F3} " +
                                 $"audioBatchesQueued:{data.batchQueue.NotDispatchedCount}");

        // The turn data records which chain produced the data and whether it is an interrupt
        // reaction.
        generated.generatedSpeechId = speechID;
        generated.forInterrupt = data.generationData.lastGenerationWasForInterrupt;
        // firstApplyPending makes FramesAheadOfPlayback ignore applied frames until it is cleared
        // outside this file.
        if (isFirstGeneration)
            generated.firstApplyPending = true;
        // lastBatchReceived is set for every last batch, whether or not a wind-down follows.
        if (isLastGeneration) {
            generated.lastBatchReceived = true;
            // start the inbetween chain only for speech animation, not for the interrupt reaction
            if (!data.generationData.lastGenerationWasForInterrupt && isBackward) {
                // A last batch seen before FinishSpeech skips the wind-down and returns before
                // OnBodyAnimationResumed is called.
                if (!data.generationData.speechAudioDone) {
                    UnityEngine.Debug.LogError($"LocalGenerationScheduler: last batch for {speechID} arrived before FinishSpeech — skipping wind-down.");
                    return;
                }
                // no wind-down after an idle or inbetween chain; the wind-down has to fit into what is still playing
                GenerationChainType chainType = data.currentGenerationChain.GenerationType;
                // Only speech chains wind down; idle and inbetween chains do not start another
                // inbetween.
                if (chainType != GenerationChainType.Idle && chainType != GenerationChainType.Inbetween) {
                    // The inbetween must be generated before speech playback ends. For example,
                    // with 1.2 s left a 0.8 s estimate starts it, while a 1.5 s estimate skips it.
                    float windDownSpeakingLeftSec = GenerationSchedulerUtil.SpeakingLeftSec(characterData, data.turnData);
                    float inbetweenGenerationSec = EstimateInbetweenGenerationSec(data);
                    if (inbetweenGenerationSec > windDownSpeakingLeftSec) {
                        UnityEngine.Debug.Log($"Unity: LocalGenerationScheduler: " +
                                              $"skip wind-down inbetween speechId:{speechID} " +
                                              $"generationSec:{inbetweenGenerationSec:F3} " +
                                              $"speakingLeftSec:{windDownSpeakingLeftSec:F3}");
                    } else {
                        // The last converted batch supplies the start frames for the inbetween.
                        StartInBetweenToFinish(data, speechID, characterData, aiSpeechData);
                    }
                }
            }
        }
        // Called on every path that gets past the character check, except the early return above.
        data.performanceTracker?.OnBodyAnimationResumed();
    }
    private static void OnInBetweenAnimationBatchReady(
        LocalGenerationSchedulerData data,
        string speechID, BodyBatchResult generationResult) {

        // Only non-negative times are stored; they replace the fallback in
        // EstimateInbetweenGenerationSec.
        data.performanceTracker?.OnInBetweenBatchReady(generationResult.avgRolloutMs);
        if (generationResult.avgRolloutMs >= 0f)
            data.lastInbetweenGenerationSec = generationResult.avgRolloutMs / 1000f;

        // Without a character the result is freed and nothing is queued.
        if (!GenerationSchedulerUtil.TryGetCurrentCharacterData(out CharacterData characterData)) {
            generationResult.FreeDataArrays();
            return;
        }

        GenerationSchedulerUtil.SaveInBetweenForExport(generationResult, characterData, data.exportData);

        AIAnimationData inbetweenData = AIAnimationData.CreateOnSharedArrays(
            generationResult.positions, generationResult.rotations, generationResult.frameCount,
            characterData.animationData.PositionsFrameLength, characterData.animationData.RotationsFrameLength);
        generationResult.FreeDataArrays();

        // the last two frames are dropped
        inbetweenData.framesCount -= 2;
        // The sub-arrays shrink by two frames' worth of values. For example, a 48-frame result
        // keeps 46 frames, that is 46 × PositionsFrameLength positions.
        inbetweenData.positions = inbetweenData.positions.GetSubArray(0,
            inbetweenData.positions.Length - 2 * characterData.animationData.PositionsFrameLength);
        inbetweenData.rotations = inbetweenData.rotations.GetSubArray(0,
            inbetweenData.rotations.Length - 2 * characterData.animationData.RotationsFrameLength);

        // inbetweenBufferStateFor is set to AI_ANIMATION by both inbetween starts; a body buffer
        // that changed state meanwhile drops the interrupt inbetween.
        if (data.generationData.lastGenerationWasForInterrupt) {
            // an interrupt inbetween only applies while the body buffer is still in the state it was generated for
            if (characterData.animationData.bodyBufferState != data.inbetweenBufferStateFor) {
                return;
            }
            // Interrupt tails are marked so the turn data knows they belong to an interrupt.
            data.turnData.generated.forInterrupt = true;
        }

        // Inbetween frames go to the tail data, not the speech data, so FramesAheadOfPlayback does
        // not count them.
        data.turnData.generated.accumulatedTailData.Add(inbetweenData);
    }

    /// <summary>
    /// Chain after the last speech batch arrives: inbetween animation starting at the
    /// last frames of the speech batch with the target frames taken from the `idle`
    /// buffer a bit ahead of the speech end.
    /// </summary>
    private static void StartInBetweenToFinish(LocalGenerationSchedulerData data, string speechID, CharacterData characterData, AISpeechData aiSpeechData) {
        // The last 5 frames of the final speech batch become the inbetween's start, so the
        // wind-down begins where speech ends.
        CharacterAnimationData animationData = characterData.animationData;
        // the last generated frames are the start of the inbetween
        AICharacterController.WriteLastFrames(animationData, aiSpeechData.animationData.positions, aiSpeechData.animationData.rotations, data.startBodyFrames, 5);

        InbetweenFrameCount frameCount = data.inbetween.frameCount;
        // The idle lookahead start frame is computed for a post-speech wind-down, so the target
        // lies ahead of the speech end.
        int startFrame = GenerationSchedulerUtil.ComputeIdleLookaheadStartFrame(characterData, data.turnData, frameCount, WindDownKind.PostSpeech);
        // Writes 13 idle frames from startFrame into the target buffer, which
        // StartInBetweenGeneration passes to the generator.
        AICharacterController.WriteTargetFramesFromIdle(animationData, data.targetBodyFrames, 13, startFrame);
        data.performanceTracker?.OnInBetweenStarted();
        UnityInferenceLogger.Log($"StartInBetweenToFinish speechId:{speechID} startFrame:{startFrame} frames:{(int)frameCount} " +
                                 $"audioRemaining:{characterData.characterAudioPlayer?.RemainingTimeSec ?? -1f:F3} " +
                                 $"jobFrames:{animationData.CurrentJobFrameCount}");

        // data from the speech chain no longer relevant (interruption, delays)
        GenerationSchedulerUtil.ResetGenerationData(data.generationData);
        // Turn data is not reset here, so the speech frames still playing stay counted, and an
        // Interrupt during the wind-down cancels it.
        data.generationData.lastGenerationWasForInterrupt = false;
        // Records the body buffer state that the inbetween result is checked against when it
        // arrives.
        data.inbetweenBufferStateFor = CharacterAnimationData.CharacterAnimationBufferState.AI_ANIMATION;

        // StartInBetweenGeneration cancels the settled speech chain and clears its pipeline.
        // Normalization is off because the start frames come straight from generated output.
        StartInBetweenGeneration(data, speechID + "_idle", data.startBodyFrames, false, frameCount);
    }

    private static void StartInBetweenToInterrupt(LocalGenerationSchedulerData data, string interruptedSpeechID, CharacterData characterData) {
        CharacterAnimationData animationData = characterData.animationData;
        // The "_interrupt" suffix gives the new chain an ID distinct from the interrupted speech,
        // so that speech's late results are dropped as mismatches.
        string sceneChangeId = interruptedSpeechID + "_interrupt";

        data.performanceTracker?.OnInterruptRequested(interruptedSpeechID);

        // With delay 0, FillStartBodyFrames chooses the start buffer and reports whether it needs
        // normalizing; its adjusted delay is discarded.
        GenerationSchedulerUtil.FillStartBodyFrames(animationData, 0f, data.startBodyFrames, data.startBodyFramesForNormalize,
            out bool needNormalizeStartFrames, out float[] frames, out _, -1);

        GenerationSchedulerUtil.SaveStartFramesForExport(frames, needNormalizeStartFrames, data.exportData);

        // target from the idle ahead of the interruption point
        InbetweenFrameCount frameCount = data.inbetween.frameCount;
        // The lookahead start frame uses the interrupt kind, so the target idle frames lie ahead
        // of the interruption point.
        int startFrame = GenerationSchedulerUtil.ComputeIdleLookaheadStartFrame(characterData, data.turnData, frameCount, WindDownKind.Interrupt);
        // The same 13-frame target buffer serves both inbetween paths.
        AICharacterController.WriteTargetFramesFromIdle(animationData, data.targetBodyFrames, 13, startFrame);
        data.performanceTracker?.OnInBetweenStarted();

        UnityInferenceLogger.Log($"StartInBetweenToInterrupt speechId:{sceneChangeId} interruptedId:{interruptedSpeechID} " +
                                 $"needNormalizeStartFrames:{needNormalizeStartFrames} startFrame:{startFrame} frames:{(int)frameCount}");

        // data from the interrupted speech is no longer relevant
        GenerationSchedulerUtil.ResetGenerationData(data.generationData);
        // Unlike the post-speech path, the interrupted speech's turn data is cleared here.
        GenerationSchedulerUtil.ResetSpeechTurnData(data.turnData);
        // The batch timer restarts so the inbetween's timing starts at the interrupt.
        data.generationData.startTimeToWaitNextBatch = UnityEngine.Time.realtimeSinceStartup;
        // The flag makes later Interrupt calls skip their cancel until StartSpeech clears it.
        data.generationData.lastGenerationWasForInterrupt = true;
        // The result is applied only while the body buffer is still in this state.
        data.inbetweenBufferStateFor = CharacterAnimationData.CharacterAnimationBufferState.AI_ANIMATION;

        // The start frames and normalize flag come from FillStartBodyFrames above.
        StartInBetweenGeneration(data, sceneChangeId, frames, needNormalizeStartFrames, frameCount);
    }

    private static void StartIdleGenerationForInterrupt(LocalGenerationSchedulerData data, string interruptedSpeechID, CharacterData characterData) {
        string scenesChangeId = interruptedSpeechID + "_interrupt";

        data.performanceTracker?.OnInterruptRequested(interruptedSpeechID);

        // Turn and generation data are cleared before the idle chain starts; the timer restarts at
        // the interrupt.
        GenerationSchedulerUtil.ResetGenerationData(data.generationData);
        GenerationSchedulerUtil.ResetSpeechTurnData(data.turnData);
        data.generationData.startTimeToWaitNextBatch = UnityEngine.Time.realtimeSinceStartup;
        data.generationData.lastGenerationWasForInterrupt = true;

        UnityInferenceLogger.Log("StartIdleGenerationChain speechId:" + scenesChangeId);
        // BeginBatchChain cancels the current chain and stores delay 0 for RequestChainContexts.
        BeginBatchChain(data, scenesChangeId, GenerationChainType.Idle, 0f, data.idleGenerationSettings);
        // 1 sec of silence drives the idle chain
        if (data.lastSampleRate <= 0)
            data.lastSampleRate = 24000;
        // One second of silence at the last rate, for example 24000 samples at 24000 Hz, is
        // submitted and flushed at once, so the batcher emits a complete idle chain ending in a
        // last batch.
        data.audioBatcher.ProcessAudioDelta(scenesChangeId, data.silenceBuffer.Get(data.lastSampleRate, 1f), data.lastSampleRate);
        data.audioBatcher.Finish(scenesChangeId);
    }

    private static void CancelCurrentGenerationChain(LocalGenerationSchedulerData data) {
        // The fallback to an empty string is used only for the log line.
        string cancelledSpeechID = data.currentGenerationChain.SpeechID ?? "";
        GenerationChainType cancelledType = data.currentGenerationChain.GenerationType;
        // Only a working chain is logged; cancelling an idle or settled chain is silent.
        if (data.currentGenerationChain.State == GenerateChainState.Working) {
            UnityInferenceLogger.Log($"CancelGenerationChain speechId:{cancelledSpeechID} type:{cancelledType} " +
                     $"audioBatchesQueued:{data.batchQueue.NotDispatchedCount} " +
                     $"beingGenerated:{data.batchQueue.OrderedCount}");
        }
        // The native generator is told to cancel before local state changes.
        data.controller.Generator.CancelCurrentGenerationChain();
        // A Cancelled state makes HandleNativeResult drop later results and turns AppendAudio and
        // FinishSpeech into no-ops.
        data.currentGenerationChain.State = GenerateChainState.Cancelled;
        // Any open stall record is reset so it does not carry over to the next chain.
        data.stallTracker.Reset();
        ClearBatchPipeline(data);
    }

    /// <summary>
    /// Drops the batches that wait to be generated, the batches being generated and the
    /// results waiting to be dispatched. Speech playback is not controlled from here.
    /// </summary>
    private static void ClearBatchPipeline(LocalGenerationSchedulerData data) {
        // Clears queued, ordered and finished batches, then resets the batcher so partial audio
        // does not leak into the next chain.
        data.batchQueue.Clear();
        data.audioBatcher.Reset();
    }

    // === SPEECH AUDIO BATCHING ===

    /// <summary>
    /// Switches to a new chain: cancels the active one first, then sets identity and
    /// per-chain generation settings. Context creation is deferred until the first
    /// audio batch arrives — `RequestChainContexts` requests them.
    /// </summary>
    private static void BeginBatchChain(LocalGenerationSchedulerData data, string speechID,
        GenerationChainType chainType, float startDelaySec, AnimationGenerationSettings settings) {
        // The running chain is cancelled before the identity is overwritten, so its log line still
        // shows the old ID and type.
        CancelCurrentGenerationChain(data);
        data.currentGenerationChain.SpeechID = speechID;
        data.currentGenerationChain.GenerationType = chainType;
        data.currentGenerationChain.State = GenerateChainState.Working;
        // TargetYaw is reset for each new chain.
        data.currentGenerationChain.TargetYaw = 0f;
        // The generation config is selected per model type from the given settings; idle chains
        // pass the idle settings.
        data.currentGenerationChain.Config = settings.GetConfig(data.controller.ModelType);
        // Timing is requested so results carry the rollout times that drive pacing.
        data.currentGenerationChain.CollectTiming = true;

        // The delay is applied only when contexts are requested on the first audio batch.
        data.chainStartDelaySec = startDelaySec;
    }

    /// <summary>
    /// Requests the body and face contexts of the chain from the current start frames.
    /// </summary>
    private static void RequestChainContexts(LocalGenerationSchedulerData data, string speechID) {
        // Runs from OnAudioBatchReady on the first batch, so start frames reflect the moment audio
        // arrives rather than the moment the chain began.
        CharacterData characterData = GenerationSchedulerUtil.GetCurrentCharacterData();
        float delayInSec = data.chainStartDelaySec;

        // idle seeds from the AI buffer directly
        CharacterAnimationData animationData = characterData.animationData;
        float[] bodyStartFrames;
        bool needNormalizeStartFrames;
        // Idle chains read start frames from the AI buffer at the stored delay and skip
        // normalization.
        if (data.currentGenerationChain.GenerationType == GenerationChainType.Idle) {
            bodyStartFrames = data.startBodyFrames;
            needNormalizeStartFrames = false;
            AICharacterController.WriteFramesToStartGenerationFromAIBuffer(animationData, delayInSec,
                bodyStartFrames, 5);
        } else {
            // Speech chains let FillStartBodyFrames choose the buffer and normalize flag; it may
            // also replace delayInSec, which then seeds the face context.
            GenerationSchedulerUtil.FillStartBodyFrames(animationData, delayInSec,
                data.startBodyFrames, data.startBodyFramesForNormalize,
                out needNormalizeStartFrames, out bodyStartFrames, out delayInSec, -1);
        }
        GenerationSchedulerUtil.SaveStartFramesForExport(bodyStartFrames, needNormalizeStartFrames, data.exportData);

        // body context is requested first
        ulong bodyContextId = RequestBodyContext(data, bodyStartFrames, needNormalizeStartFrames);
        ulong faceContextId = RequestFaceContext(data, characterData, delayInSec);
        // The face ID is passed first, then the body ID.
        data.batchQueue.AddPendingContexts(faceContextId, bodyContextId);
        UnityInferenceLogger.Log($"RequestChainContexts speechId:{speechID} needNormalizeStartFrames:{needNormalizeStartFrames}");
    }

    /// <summary>
    /// Seeds the face context with the last two blendshape frames.
    /// </summary>
    private static ulong RequestFaceContext(LocalGenerationSchedulerData data, CharacterData characterData, float delayInSec) {
        // Face start frames are written at the same delay as the body, so both contexts start from
        // the same moment.
        AICharacterController.WriteTwoBlendshapesFrameToStartGeneration(characterData.animationData, delayInSec, data.startFaceFrames);
        // The pre-increment makes each request in this data get a new ID; face, body and reseed
        // requests share the counter.
        ulong contextRequestID = ++data.nextContextRequestID;
        data.controller.Generator.RequestFaceGenerationContext(
            data.currentGenerationChain.SpeechID, contextRequestID, data.startFaceFrames);
        return contextRequestID;
    }

    private static ulong RequestBodyContext(LocalGenerationSchedulerData data, float[] bodyFrames, bool needNormalizeStartFrames) {
        // The returned ID lets HandleContextCreationResult and the queue match the context to its
        // slot.
        ulong contextRequestID = ++data.nextContextRequestID;
        data.controller.Generator.RequestBodyGenerationContext(
            data.currentGenerationChain.SpeechID, contextRequestID, bodyFrames, needNormalizeStartFrames);
        return contextRequestID;
    }

    /// <summary>
    /// Starts the inbetween chain from the given start frames to the target frames.
    /// </summary>
    private static void StartInBetweenGeneration(LocalGenerationSchedulerData data, string speechID,
        float[] startFrames, bool normalizeStartFrames, InbetweenFrameCount frameCount) {
        // The previous chain is cancelled and its pipeline cleared; inbetween chains use no audio
        // batches or contexts.
        CancelCurrentGenerationChain(data);
        data.currentGenerationChain.SpeechID = speechID;
        data.currentGenerationChain.GenerationType = GenerationChainType.Inbetween;
        data.currentGenerationChain.State = GenerateChainState.Working;
        // The target blend fraction is −1 when target blending is turned off in the inbetween
        // settings.
        data.controller.Generator.StartInBetweenGenerationChain(speechID,
            startFrames, data.targetBodyFrames, frameCount, normalizeStartFrames, true,
            data.inbetween.smoothingWindowFrames,
            data.inbetween.targetBlend ? data.inbetween.targetBlendStartFraction : -1f,
            GenerationSchedulerUtil.InbetweenSmoothJointMask(data.inbetween), true);
    }

    // === EVENT HANDLERS ===

    private static void FailContextCreation(LocalGenerationSchedulerData data, string branch) {
        UnityEngine.Debug.LogError($"Unity: failed to create {branch} generation context, speechID: {data.currentGenerationChain.SpeechID}");
        // The chain becomes Cancelled and its pipeline is cleared, so its other pending results
        // are dropped.
        data.currentGenerationChain.State = GenerateChainState.Cancelled;
        ClearBatchPipeline(data);
    }

    /// <summary>
    /// Orders the oldest not ordered face. Returns false when nothing is orderable.
    /// </summary>
    private static bool TryOrderNextFace(LocalGenerationSchedulerData data) {
        // Nothing orderable ends the UpdateData loop for this tick.
        if (!data.batchQueue.TryGetNextFaceToOrder(out AudioBatch batchInput, out FaceGenerationContextCPP faceContext))
            return false;
        // A face context not yet resolved also stops ordering; a later tick retries once it
        // arrives.
        if (faceContext == null)
            return false;

        // The generator returns a face context that MarkFaceOrdered stores with the batch.
        FaceGenerationContextCPP faceResult = data.controller.Generator.GenerateFaceFromBatch(
            batchInput.speechID, faceContext, batchInput, data.currentGenerationChain.Config, data.currentGenerationChain.CollectTiming);
        data.batchQueue.MarkFaceOrdered(faceResult);
        data.performanceTracker?.RecordBatchOrdered(batchInput.speechID);
        return true;
    }

    private static void TrackFaceOrderStall(LocalGenerationSchedulerData data, bool ordered, int framesAhead) {
        // Inbetween chains have no batch queue, so stalls are not tracked for them.
        if (data.currentGenerationChain.GenerationType == GenerationChainType.Inbetween)
            return;
        BatchQueue queue = data.batchQueue;
        GenerationStallTracker.Cause cause = GenerationStallTracker.Classify(
            ordered, queue.NotDispatchedCount, queue.OrderedCount);
        float batchSec = data.lastBatchFrames / (float)CharacterAnimationData.FPS;
        // Inference time allowed per batch is the batch length plus a fixed margin.
        float inferenceSec = batchSec + 0.34166667f;
        // audio received but not yet generated or queued
        float remainingPlanSec = data.generationData.currentGenerationAudioDuration
                                  - data.turnData.generated.receivedSec
                                  - queue.NotDispatchedCount * batchSec;
        // Clamped to 0 through inferenceSec. For example, batchSec 0.5 gives inferenceSec 0.8417;
        // audio 3.0 s, received 2.0 s and one queued batch leave 0.5 s, so the deficit is 0.3417
        // s.
        float deficitSec = Math.Clamp(inferenceSec - remainingPlanSec, 0f, inferenceSec);
        GenerationStallTracker.Track(data.stallTracker, cause, data.currentGenerationChain.SpeechID,
            queue.NotDispatchedCount, queue.OrderedCount, framesAhead,
            data.generationData.speechAudioDone, deficitSec, UnityEngine.Time.realtimeSinceStartup);
    }

    /// <summary>
    /// Decides the body of the next batch: skipped when not wanted, reseeded when its
    /// context is stale, otherwise ordered. Returns true when a body was ordered or skipped.
    /// </summary>
    private static bool TryOrderNextBody(LocalGenerationSchedulerData data, CharacterData characterData) {
        BatchQueue queue = data.batchQueue;
        // Without a body to decide, the caller's loop ends.
        if (!queue.HasBodyToDecide)
            return false;

        // Skipping counts as progress, so the caller's loop continues to the next batch.
        if (!IsBodyWanted(data, characterData)) {
            // no body for this batch; it leaves the pipeline with its face only
            queue.MarkBodySkipped();
            return true;
        }

        // While a context request is unresolved, no body is ordered.
        if (queue.IsNextBodyContextPending)
            return false;

        // The reseed delay points at when this batch plays. For example, framesAhead 30, index 2
        // and 12-frame batches give 54 / 24 = 2.25 s at 24 FPS.
        if (queue.NextBodyNeedsReseed) {
            // the stale context reseeds from the idle state ahead of playback
            float delayInSec = (FramesAheadOfPlayback(data, characterData) + queue.NextBodyIndex * data.lastBatchFrames)
                               / (float)CharacterAnimationData.FPS;
            GenerationSchedulerUtil.FillIdleStartFrames(characterData.animationData, delayInSec,
                data.startBodyFramesForNormalize, -1);
            // Reseeding requests a normalized context and returns false, so ordering waits for
            // HandleContextCreationResult to resolve it.
            ulong reseedRequestID = RequestBodyContext(data, data.startBodyFramesForNormalize, needNormalizeStartFrames: true);
            queue.SetNextBodyContextPending(reseedRequestID);
            return false;
        }

        // The body is ordered with its resolved context, or nothing happens.
        if (!queue.TryGetNextBodyToOrder(out AudioBatch batchInput, out BodyGenerationContextCPP bodyContext))
            return false;

        // The body uses the chain's target position, yaw and config.
        BodyGenerationContextCPP bodyResult = data.controller.Generator.GenerateBodyFromBatch(
            batchInput.speechID, bodyContext, batchInput,
            data.currentGenerationChain.TargetPos, data.currentGenerationChain.TargetYaw,
            data.currentGenerationChain.Config, data.currentGenerationChain.CollectTiming);
        queue.MarkBodyOrdered(bodyResult);
        return true;
    }

    private static void OnAudioBatchReady(LocalGenerationSchedulerData data, AudioBatch batch) {
        // Batches from an old chain, for another ID, or without encoded audio are disposed.
        if (data.currentGenerationChain.State != GenerateChainState.Working
            || !batch.speechID.Equals(data.currentGenerationChain.SpeechID)
            || batch.encodedBatch == null) {
            UnityInferenceLogger.Log($"AudioBatchDropped stale batchSpeechId:{batch.speechID} " +
                                     $"currentSpeechId:{data.currentGenerationChain.SpeechID ?? ""} chainState:{data.currentGenerationChain.State}");
            batch.Dispose();
            return;
        }

        // A later batch while no contexts were requested means the first batch was dropped, so the
        // chain is cancelled.
        if (!batch.isFirstGeneration && !data.batchQueue.ContextsRequested) {
            UnityEngine.Debug.LogError($"Unity: LocalGenerationScheduler: first batch of {batch.speechID} was lost, cancelling the chain");
            batch.Dispose();
            CancelCurrentGenerationChain(data);
            return;
        }

        // The batch is queued before contexts are requested, so the queue holds it when the
        // contexts resolve.
        data.batchQueue.AddAudioBatch(batch);
        if (batch.isFirstGeneration)
            RequestChainContexts(data, batch.speechID);
    }

    private static void HandleNativeResult(LocalGenerationSchedulerData data, AnimationGenerationCPP.NativeResult generationResult) {
        // Context results take their own path, including their failures.
        if (generationResult.generationType == AnimationGenerationController.AnimationGenerationType.CREATE_CONTEXT) {
            HandleContextCreationResult(data, generationResult);
            return;
        }

        // A failed result is disposed. Only a failed face or body batch of the current working
        // chain cancels it.
        if (!generationResult.success) {
            UnityEngine.Debug.LogError($"Unity: generationResult.success == false, speechID: {generationResult.speechID}, " +
                                       $"type: {generationResult.generationType} branch: {generationResult.branch}");
            generationResult.faceContext?.Dispose();
            generationResult.bodyContext?.Dispose();
            generationResult.FreeDataArrays();
            if (generationResult.generationType == AnimationGenerationController.AnimationGenerationType.GENERATE_VIDEO
                && data.currentGenerationChain.State == GenerateChainState.Working
                && generationResult.speechID.Equals(data.currentGenerationChain.SpeechID))
                CancelCurrentGenerationChain(data);
            return;
        }

        // Results arriving after a cancel, after a clear, or with no chain set are disposed.
        if (data.currentGenerationChain.GenerationType == GenerationChainType.None
            || data.currentGenerationChain.State == GenerateChainState.None
            || data.currentGenerationChain.State == GenerateChainState.Cancelled) {
            UnityInferenceLogger.Log($"ResultDropped reason:chain-cleared resultSpeechId:{generationResult.speechID} type:{generationResult.generationType}");
            generationResult.faceContext?.Dispose();
            generationResult.bodyContext?.Dispose();
            generationResult.FreeDataArrays();
            return;
        }

        // Results for another speech ID are disposed.
        if (!generationResult.speechID.Equals(data.currentGenerationChain.SpeechID)) {
            UnityInferenceLogger.Log($"ResultDropped reason:id-mismatch resultSpeechId:{generationResult.speechID} " +
                                     $"currentSpeechId:{data.currentGenerationChain.SpeechID ?? ""} type:{generationResult.generationType}");
            generationResult.faceContext?.Dispose();
            generationResult.bodyContext?.Dispose();
            generationResult.FreeDataArrays();
            return;
        }

        UnityInferenceLogger.Log($"DispatchingBatchToListener speechId:{generationResult.speechID} type:{generationResult.generationType} branch:{generationResult.branch}");

        switch (generationResult.generationType) {
            // Batch results are valid only for idle and speech chains; any other chain type
            // throws.
            case AnimationGenerationController.AnimationGenerationType.GENERATE_VIDEO:
                if (data.currentGenerationChain.GenerationType != GenerationChainType.Idle
                    && data.currentGenerationChain.GenerationType != GenerationChainType.Speech) {
                    throw new Exception("Invalid current generation type");
                }

                // store the ready branch
                bool stored;
                // The branch decides whether the face or the body slot gets the result.
                if (generationResult.branch == BatchBranch.FaceCPP) {
                    stored = data.batchQueue.TrySetFaceResult(generationResult.face);
                } else {
                    stored = data.batchQueue.TrySetBodyResult(generationResult.body);
                }
                // A result with no ordered batch to store into is disposed.
                if (!stored) {
                    UnityInferenceLogger.Log($"ResultDropped reason:no-ordered-batch resultSpeechId:{generationResult.speechID} branch:{generationResult.branch}");
                    generationResult.faceContext?.Dispose();
                    generationResult.bodyContext?.Dispose();
                    generationResult.FreeDataArrays();
                    return;
                }
                // the head batch leaves the pipeline when its face and body are back (or its body was not needed)
                if (data.batchQueue.IsHeadComplete()) {
                    // Dispatching happens only when the head batch is complete; later batches wait
                    // for it.
                    DispatchCurrentBatch(data);
                }
                break;

            case AnimationGenerationController.AnimationGenerationType.IN_BETWEEN:
                if (data.currentGenerationChain.GenerationType != GenerationChainType.Inbetween) {
                    throw new Exception("Invalid current generation type");
                }
                // The chain is settled before the result is handled, so it ends even if the
                // handler drops the data.
                data.currentGenerationChain.State = GenerateChainState.Settled;
                OnInBetweenAnimationBatchReady(data, generationResult.speechID, generationResult.body);
                break;

            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    private static void HandleContextCreationResult(
        LocalGenerationSchedulerData data, AnimationGenerationCPP.NativeResult generationResult) {
        // results for a chain that is no longer working are dropped
        if (data.currentGenerationChain.State != GenerateChainState.Working
            || !generationResult.speechID.Equals(data.currentGenerationChain.SpeechID)) {
            // Contexts for a stale chain are disposed.
            generationResult.faceContext?.Dispose();
            generationResult.bodyContext?.Dispose();
            return;
        }

        bool slotMatched;
        bool contextCreated;
        string branch;
        // The branch decides which pending slot resolves this request ID.
        if (generationResult.branch == BatchBranch.FaceCPP) {
            slotMatched = data.batchQueue.TryResolveFaceContext(generationResult.contextRequestID, generationResult.faceContext);
            contextCreated = generationResult.faceContext != null;
            branch = "face";
        } else {
            slotMatched = data.batchQueue.TryResolveBodyContext(generationResult.contextRequestID, generationResult.bodyContext);
            contextCreated = generationResult.bodyContext != null;
            branch = "body";
        }

        // An unmatched request ID means no slot claims the context, so it is disposed.
        if (!slotMatched) {
            generationResult.faceContext?.Dispose();
            generationResult.bodyContext?.Dispose();
            return;
        }

        // A matched slot with a failed result or missing context fails the whole chain.
        if (!generationResult.success || !contextCreated)
            FailContextCreation(data, branch);
    }

    /// <summary>
    /// Dispatches the head of the queue as one batch, feeds the pacing averages
    /// and checks the chain end.
    /// </summary>
    private static void DispatchCurrentBatch(LocalGenerationSchedulerData data) {
        // Pops the head batch with its results and whether its body was skipped.
        data.batchQueue.PopHead(out FaceBatchResult faceResult, out BodyBatchResult bodyResult,
                                out bool bodySkipped);
        // A zero frame count keeps the previous batch size.
        if (faceResult.frameCount > 0)
            data.lastBatchFrames = faceResult.frameCount;
        if (faceResult.avgRolloutMs >= 0f)
            data.lastFaceGenerationSec = faceResult.avgRolloutMs / 1000f;
        // A skipped body keeps the previous body time, so pacing still includes body cost.
        if (!bodySkipped && bodyResult.avgRolloutMs >= 0f)
            data.lastBodyGenerationSec = bodyResult.avgRolloutMs / 1000f;
        // Pacing uses face plus body time. For example, 0.12 s plus 0.18 s gives 0.3 s per batch.
        data.lastBatchGenerationSec = data.lastFaceGenerationSec + data.lastBodyGenerationSec;

        // The chain is settled and its pipeline cleared before the handler runs, so a wind-down
        // start cancels a settled chain.
        if (faceResult.isLastGeneration) {
            // last batch of the chain; nothing more to order
            data.currentGenerationChain.State = GenerateChainState.Settled;
            ClearBatchPipeline(data);
        }

        // The batch is reported under the current chain's speech ID.
        OnSpeakingAnimationBatchReady(data, data.currentGenerationChain.SpeechID, faceResult, bodyResult);
    }
}
