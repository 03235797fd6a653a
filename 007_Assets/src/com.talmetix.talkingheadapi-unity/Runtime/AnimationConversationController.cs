/*
 * Turns streamed realtime speech audio into body and face animation for the current scene
 * character. Init chooses server or local inference, builds the matching scheduler and publishes
 * the shared Data through the static DATA. OnRealtimeAudioDelta and OnRealtimeAudioDone feed audio
 * per response id into that scheduler, which fills the generated-frame accumulators in
 * SpeechTurnData. Each Update then pours those frames into the character's body and face buffers
 * up to a lookahead target, holds the pour during underruns, and checks for the end of the turn.
 * Turn ends, whether completed or interrupted, go to NativeApi and to SpeechTurnEnded, and until
 * Init has assigned a scheduler, Update and the audio callbacks do nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Serialization;
using Animation;
namespace TalkingHead.Plugin
{
    /// <summary>
    /// Generates speaking animation while the AI is speaking. It receives audio and blendshapes or rotations; generates animation; applies to the character.
    /// You may use batches (generating animation and rotations in same time) or multiple per speech (generating animation for smaller amount of sounds then generate blendshapes for the whole sounds array).
    /// Encapsulates generation of the animation.
    /// Hanldes any inturupt conditions. 
    /// Uses generation chain to track the state of the speech.
    /// Generation chain tracks generation states, does accumulation of the AI speech. Has data for export when need duplicate generation result.
    /// </summary>
    public class AnimationConversationController : MonoBehaviour
    {
        /// <summary>
        /// Converts sample counts to seconds throughout and is passed to StartSpeech: 12000 samples
        /// at 24000 Hz count as 0.5 s of audio.
        /// </summary>
        public int sampleRate = 24000;
        
        /// <summary>
        /// Handed to scheduler.StartSpeech for every new speech, while idleGenerationSettings goes
        /// to the scheduler constructor once in Init.
        /// </summary>
        public AnimationGenerationSettings generationSettings;
        public AnimationGenerationSettings idleGenerationSettings;
        /// <summary>
        /// Passed only to the server scheduler; the local path ignores it.
        /// </summary>
        public float finishIdleTimeInSec = 1.0f;

        /// <summary>
        /// Only one of these two controllers is initialised, chosen by the server/local route
        /// resolved in Init.
        /// </summary>
        [SerializeField] AnimationGenerationController animationGenerationController;
        [SerializeField] ServerAnimationGenerationController serverAnimationGenerationController;
        
        /// <summary>
        /// Consulted only when Init gets no acceleration override; it can switch server inference
        /// on but never off.
        /// </summary>
        [SerializeField] 
        [Tooltip("Optional component that picks the execution provider passed to the native plugin. Leave null to let the plugin auto-detect. See InferenceExecutionProviderRouter.")]
        InferenceExecutionProviderRouter executionProviderRouter;
        [Space]
        [SerializeField] LocalGenerationScheduler.InbetweenSettings inbetweenSettings = new LocalGenerationScheduler.InbetweenSettings();
        [Tooltip("Wind down an interrupted speech with the inbetween generator (same as the post-speech tail). Off = the legacy path: generate an idle from silence.")]
        [SerializeField] bool interruptWithInbetween = true;
        
        [FormerlySerializedAs("metricsTracker")]
        [SerializeField] AnimationPerformanceTracker performanceTracker;

        /// <summary>
        /// When true, server inference is used regardless of the router, unless the
        /// integration-test hook forces local CPU inference.
        /// </summary>
        public bool runOnServer;

        // Resolved when Init() runs. Persisted here so the inspector can disable the IP/Port
        // fields once the inference is decided.
        [HideInInspector] public string resolvedAcceleration;
        /// <summary>
        /// Both resolved values are written in Init before any controller is initialised.
        /// </summary>
        [HideInInspector] public bool resolvedRunOnServer;

        /// <summary>
        /// Set to this instance's data at the end of Init; OnDestroy clears it only if it still
        /// points at this instance's data, so a newer controller's value survives.
        /// </summary>
        public static Data DATA;
        
        /// <summary>
        /// False until Init has assigned a scheduler, which makes the audio callbacks ignore or
        /// drop speech before then.
        /// </summary>
        public bool ModelsLoaded => scheduler?.ModelsLoaded ?? false;
        
        /// <summary>
        /// Initialised in Init, handed to the scheduler and disposed in OnDestroy.
        /// </summary>
        public readonly GenerationExportData exportData = new GenerationExportData();

        IGenerationScheduler scheduler;
        /// <summary>
        /// Remembered across ticks to detect the body buffer going from AI_ANIMATION back to IDLE.
        /// </summary>
        CharacterAnimationData.CharacterAnimationBufferState previousBodyBufferState;
        /// <summary>
        /// Lets Update react only to the tick where review mode is first entered.
        /// </summary>
        bool wasInReviewMode;
        /// <summary>
        /// -1 marks "no previous Update"; the first tick falls back to Time.unscaledDeltaTime.
        /// </summary>
        double lastUpdateRealtime = -1.0;
        /// <summary>
        /// -1 marks "never logged", so the first slow tick always logs.
        /// </summary>
        float lastTickRateLogRealtime = -1.0f;

        /// <summary>
        /// Raised with the speech id and whether the turn was interrupted, after the native
        /// notification.
        /// </summary>
        public event Action<string, bool> SpeechTurnEnded;

        /// <summary>
        /// Ids that started a speech; a known id that is no longer the current chain is treated as
        /// stale, not new.
        /// </summary>
        readonly HashSet<string> knownSpeechIds = new HashSet<string>();
        /// <summary>
        /// Ids whose done signal arrived; later deltas for them are rejected.
        /// </summary>
        readonly HashSet<string> audioDoneSpeechIds = new HashSet<string>();
        /// <summary>
        /// Ids dropped at their first delta; every later delta is skipped, and the entry is removed
        /// when the id's done signal arrives.
        /// </summary>
        readonly HashSet<string> ignoredSpeechIds = new HashSet<string>();

        public bool IsRunningOnServer => scheduler is ServerGenerationScheduler;
        public ModelType? CurrentModelType => scheduler?.ModelType;
        public string LastFullyGeneratedSpeechId => scheduler?.SpeechTurnData.lastFullyGeneratedSpeechId;

        /// <summary>
        /// Order matters: export data first, then route resolution, then the controller's async
        /// Init, then the scheduler. The scheduler, and so ModelsLoaded, stays unset until the
        /// awaited controller Init finishes.
        /// </summary>
        public async Task Init(string accelerationOverride = null)
        {
            GenerationSchedulerUtil.InitExportData(exportData);

            // Pick the execution provider before native init.
            var resolvedServer = runOnServer;
            var resolvedAccel = accelerationOverride;
            // An explicit override wins outright; otherwise the router may add server inference
            // and always supplies the acceleration.
            if (accelerationOverride == null && executionProviderRouter != null)
            {
                var route = executionProviderRouter.Resolve();
                resolvedServer = resolvedServer || route.runOnServer;
                resolvedAccel = route.acceleration;
            }
            // The test hook overrides both the inspector flag and the router.
            if (IntegrationTestHooks.ForceLocalAnimationInference)
            {
                resolvedServer = false;
                resolvedAccel = "cpu";
            }
            // "default" is only the recorded label; the controller still receives null and
            // auto-detects.
            resolvedAcceleration = resolvedAccel ?? "default";
            resolvedRunOnServer = resolvedServer;

            var generationData = new CurrentGenerationData();
            // The same CurrentGenerationData object is shared by Data and the scheduler, so values
            // the scheduler writes are visible here and in DATA.
            data.currentGenerationData = generationData;
            if (resolvedServer)
            {
                Debug.Log($"Unity: AnimationConversationController: Init (server inference)");
                await serverAnimationGenerationController.Init();
                scheduler = new ServerGenerationScheduler(
                    serverAnimationGenerationController,
                    idleGenerationSettings,
                    finishIdleTimeInSec,
                    performanceTracker,
                    generationData,
                    exportData);
            }
            else
            {
                Debug.Log($"Unity: AnimationConversationController: Init (acceleration={resolvedAccel ?? "default"})");
                await animationGenerationController.Init(resolvedAccel);
                scheduler = new LocalGenerationScheduler(
                    animationGenerationController,
                    idleGenerationSettings,
                    inbetweenSettings,
                    interruptWithInbetween,
                    performanceTracker,
                    generationData,
                    exportData);
            }
            // Published after the scheduler exists, so DATA never exposes a chain from before
            // Init.
            data.currentGenerationChain = scheduler.CurrentGenerationChain;

            DATA = data;
        }

        /// <summary>
        /// Per-tick order: react to entering review mode, measure the tick, update the scheduler,
        /// set the lookahead, pour frames, check for turn end, then record any return of the body
        /// to idle.
        /// </summary>
        void Update()
        {
            if (scheduler == null)
                return;

            if (!TryGetCurrentCharacterData(out var characterData)) {
                return;
            }

            var characterAnimationData = characterData.animationData;
            if (characterAnimationData == null || !characterAnimationData.inited)
                return;

            var inReviewMode = characterData.reviewModeData.reviewAnimationMode;
            // Entering review mode interrupts the speech once, without interrupt animation;
            // staying in review mode does not interrupt again.
            if (inReviewMode && !wasInReviewMode)
                Interrupt(false);
            wasInReviewMode = inReviewMode;

            var frameUpdateTime = Time.realtimeSinceStartupAsDouble;
            // Measures the real time between Update calls, so a frame gap of 0.15 s gives
            // tickDeltaSec 0.15 even when time is scaled.
            var tickDeltaSec = lastUpdateRealtime >= 0
                ? (float)(frameUpdateTime - lastUpdateRealtime)
                : Time.unscaledDeltaTime;
            lastUpdateRealtime = frameUpdateTime;
            LogTickRateIfSlow(tickDeltaSec);
            scheduler.UpdateData(characterData, tickDeltaSec);

            // Recomputed before the pour so TryApplyFromSpeechTurn sizes this tick's chunk with
            // the current frame pacing.
            scheduler.SpeechTurnData.targetLookaheadFrames =
                FrameRatePacing.TargetLookaheadFrames(tickDeltaSec);

            TryApplyFromSpeechTurn(characterData, scheduler.SpeechTurnData, data.currentGenerationData);
            // Checked after the pour so frames queued this tick count toward the turn's end frame.
            GenerationSchedulerUtil.CheckTurnEnd(scheduler.SpeechTurnData, AICharacterController.GetLastReadFrameNumber(characterData), characterData.isSpeaking, out var turnEndEvent, out var endSpeechId);
            SendSpeechTurnEndEvent(turnEndEvent, endSpeechId);

            var bufferState = characterAnimationData.bodyBufferState;
            // Fires once per transition, reporting how much audio was still missing and whether
            // all speech audio had arrived.
            if (previousBodyBufferState == CharacterAnimationData.CharacterAnimationBufferState.AI_ANIMATION
                && bufferState == CharacterAnimationData.CharacterAnimationBufferState.IDLE)
            {
                performanceTracker?.OnBodyAnimationReturnedToIdle(
                    tickDeltaSec,
                    AudioMissingForNextBatchSec(scheduler.SpeechTurnData, data.currentGenerationData),
                    data.currentGenerationData.speechAudioDone);
            }
            previousBodyBufferState = bufferState;
        }

        /// <summary>
        /// Moves generated speech frames into the character's buffers in chunks and keeps
        /// turnData.lastFrameNumber as the absolute frame where queued animation ends. The
        /// difference from the last frame read by playback is the queued backlog. When no speech
        /// frames are left, the tail accumulator (wind-down frames) is flushed instead.
        /// </summary>
        void TryApplyFromSpeechTurn(CharacterData characterData, SpeechTurnData turnData, CurrentGenerationData currentGenerationData)
        {
            if (turnData == null)
                return;

            var gen = turnData.generated;
            var speechFramesAccumulator = gen.accumulatedSpeechData;
            var speechFramesCount = speechFramesAccumulator.FramesCount;
            if (speechFramesCount > 0)
            {
                var lastFrameNumber = AICharacterController.GetLastReadFrameNumber(characterData);
                var playbackBufferAbs = 0;
                // On the first pour nothing is queued yet, so the backlog counts as zero.
                if (!gen.firstApplyPending)
                    playbackBufferAbs = turnData.lastFrameNumber - lastFrameNumber;

                // An empty backlog starts the hold timer once and logs the underrun; later ticks
                // of the same underrun keep the original start time.
                if (playbackBufferAbs <= 0 && gen.holdStartTime < 0.0f)
                {
                    gen.holdStartTime = Time.realtimeSinceStartup;
                    LogUnderrunIfNeeded(turnData, currentGenerationData, speechFramesCount);
                }

                if (ShouldHold(turnData, currentGenerationData, speechFramesCount))
                    return;

                // A non-negative holdStartTime here means a hold or underrun just ended, so it is
                // logged and reset to -1.
                if (gen.holdStartTime >= 0.0f)
                {
                    Debug.Log($"Unity: TryApplyFromSpeechTurn pour_after_hold speechId:{gen.generatedSpeechId} " +
                              $"first:{gen.firstApplyPending} " +
                              $"heldSec:{Time.realtimeSinceStartup - gen.holdStartTime:F3} " +
                              $"generatedBufferedSec:{speechFramesCount / (float)CharacterAnimationData.FPS:F3} " +
                              $"lastBatchAudioSec:{gen.lastBatchSec:F3}");
                    gen.holdStartTime = -1.0f;
                }

                // After an underrun, queueing restarts at the playback position instead of an end
                // frame already played past.
                if (playbackBufferAbs <= 0)
                    turnData.lastFrameNumber = lastFrameNumber;

                // Apply only up to the lookahead target; an oversized backlog drains over
                // consecutive ticks.
                var toApply = Math.Min(turnData.targetLookaheadFrames - (turnData.lastFrameNumber - lastFrameNumber), speechFramesCount);
                if (toApply <= 0)
                    return;

                // The window ends at the next body-presence transition (idle <-> speech) so a
                // batch's frames all share one presence.
                var frameInBodyState = speechFramesAccumulator.FramesUntilBodyPresenceChanges();
                toApply = Math.Min(toApply, frameInBodyState);

                // Outside the last-batch / transition-flush cases, only pour at least
                // minFramesPerTopUp frames.
                var isLastApply = gen.lastBatchReceived && toApply == speechFramesCount;
                var isTransition = toApply < speechFramesCount && toApply == frameInBodyState;
                if (!isLastApply && !isTransition && toApply < turnData.minFramesPerTopUp)
                    return;

                // The chunk is read before its frames are removed, so the two calls must stay in
                // this order.
                AISpeechData speechGenerationResult = speechFramesAccumulator.GetSpeechData(toApply);
                speechFramesAccumulator.RemoveFrames(toApply);

                // The chunk's absolute start frame, which ApplyBodyAnimation uses when the body
                // rejoins from idle.
                var currentFrameNumber = turnData.lastFrameNumber;

                turnData.lastFrameNumber += toApply;

                // Only on the first chunk: the start delay is measured from
                // initialFrameRequestTime, set when the speech started, and an interrupt
                // generation closes its predecessor turn now that the replacement animation
                // begins.
                if (gen.firstApplyPending)
                {
                    performanceTracker?.OnSpeakingStarted();
                    currentGenerationData.lastStartSpeakingDelay = Time.realtimeSinceStartup - currentGenerationData.initialFrameRequestTime;
                    if (gen.forInterrupt)
                    {
                        GenerationSchedulerUtil.CloseInterruptedTurn(turnData, out var predecessorCloseEvent, out var closedSpeechId);
                        SendSpeechTurnEndEvent(predecessorCloseEvent, closedSpeechId);
                    }
                }

                // Body and face receive the same chunk on the same tick, so they stay aligned.
                ApplyBodyAnimation(characterData, gen.firstApplyPending, gen.forInterrupt, speechGenerationResult, currentFrameNumber);
                ApplyFaceAnimation(characterData, gen.firstApplyPending, isLastApply, gen.forInterrupt, speechGenerationResult);

                // Clearing underrunLogged after a successful pour lets the next underrun be logged
                // again.
                gen.firstApplyPending = false;
                gen.underrunLogged = false;
                // The final chunk marks the speech as fully generated; only a normal turn records
                // its end frame, since interrupt turns are closed via CloseInterruptedTurn.
                if (isLastApply)
                {
                    turnData.lastFullyGeneratedSpeechId = gen.generatedSpeechId;
                    if (!gen.forInterrupt)
                        turnData.turnEndFrameNumber = turnData.lastFrameNumber;
                }
            }
            else
            {
                // Tail frames are cleared from the accumulator whatever branch follows, so frames
                // that cannot be used are dropped.
                LogEmptyBufferUnderrunIfNeeded(characterData, turnData, currentGenerationData);
                var accumulatorAccumulatedAnimationData = gen.accumulatedTailData;
                if (accumulatorAccumulatedAnimationData.FramesCount > 0)
                {
                    var animationData = accumulatorAccumulatedAnimationData.GetAnimationData();
                    accumulatorAccumulatedAnimationData.Clear();

                    // An interrupt tail replaces the current animation, resets the blendshapes and
                    // then closes the interrupted turn.
                    if (gen.forInterrupt)
                    {
                        AICharacterController.InterruptAnimation(characterData, animationData, CharacterAnimationData.CharacterAnimationBufferState.AI_ANIMATION);
                        AICharacterController.InterruptBlendshapes(characterData);
                        performanceTracker?.OnInterruptAnimationReady(animationData.framesCount);
                        GenerationSchedulerUtil.CloseInterruptedTurn(turnData, out var interruptCloseEvent, out var closedSpeechId);
                        SendSpeechTurnEndEvent(interruptCloseEvent, closedSpeechId);
                    }
                    else if (characterData.animationData.bodyBufferState == CharacterAnimationData.CharacterAnimationBufferState.AI_ANIMATION)
                    {
                        AICharacterController.AppendAnimation(characterData, animationData, CharacterAnimationData.CharacterAnimationBufferState.AI_ANIMATION);
                    }
                }
            }
        }

        /// <summary>
        /// Logs only gaps over 100 ms and at most once per second: a steady 0.15 s tick produces
        /// one log line per second.
        /// </summary>
        void LogTickRateIfSlow(float tickDeltaSec)
        {
            const float slowThresholdSec = 0.1f;   // >= 100 ms between Update() calls
            const float minLogIntervalSec = 1.0f;

            if (tickDeltaSec <= slowThresholdSec)
                return;

            var now = Time.realtimeSinceStartup;
            if (lastTickRateLogRealtime >= 0.0f && now - lastTickRateLogRealtime < minLogIntervalSec)
                return;

            lastTickRateLogRealtime = now;
            UnityInferenceLogger.Log(
                $"TickRate tickDeltaSec:{tickDeltaSec:F3} " +
                $"unscaledDeltaSec:{Time.unscaledDeltaTime:F3}");
        }

        /// <summary>
        /// Warns once per underrun with a non-empty backlog; the flag is cleared after the next
        /// successful pour.
        /// </summary>
        static void LogUnderrunIfNeeded(
            SpeechTurnData turnData,
            CurrentGenerationData currentGenerationData,
            int speechFramesCount)
        {
            var gen = turnData.generated;
            if (!UnderrunDetector.ShouldLogUnderrun(gen.underrunLogged, gen.firstApplyPending))
                return;
            gen.underrunLogged = true;
            UnityInferenceLogger.LogWarning(
                $"TryApplyFromSpeechTurn underrun speechId:{gen.generatedSpeechId} " +
                $"generatedBufferedSec:{speechFramesCount / (float)CharacterAnimationData.FPS:F3} " +
                $"totalGeneratedSec:{gen.receivedSec:F3} " +
                $"serverAudioReceivedSec:{currentGenerationData.currentGenerationAudioDuration:F3} " +
                $"serverAudioDone:{currentGenerationData.speechAudioDone} " +
                $"audioMissingForNextBatchSec:{AudioMissingForNextBatchSec(turnData, currentGenerationData):F3} " +
                $"lastBatchAudioSec:{gen.lastBatchSec:F3}");
        }

        /// <summary>
        /// Covers underruns where nothing is generated at all, with the same once-per-underrun
        /// flag.
        /// </summary>
        static void LogEmptyBufferUnderrunIfNeeded(
            CharacterData characterData,
            SpeechTurnData turnData,
            CurrentGenerationData currentGenerationData)
        {
            var gen = turnData.generated;
            if (!UnderrunDetector.ShouldCheckEmptyBuffer(
                    gen.underrunLogged, gen.generatedSpeechId != null,
                    gen.firstApplyPending, gen.lastBatchReceived, gen.forInterrupt))
                return;

            var lastFrameNumber = AICharacterController.GetLastReadFrameNumber(characterData);
            if (!UnderrunDetector.ShouldLogEmptyBufferUnderrun(
                    gen.underrunLogged, turnData.lastFrameNumber - lastFrameNumber))
                return;

            gen.underrunLogged = true;
            // -1 means no wait for the next batch was ever started.
            var waitingSec = currentGenerationData.startTimeToWaitNextBatch >= 0.0f
                ? Time.realtimeSinceStartup - currentGenerationData.startTimeToWaitNextBatch
                : -1.0f;
            UnityInferenceLogger.LogWarning(
                $"TryApplyFromSpeechTurn underrun_empty speechId:{gen.generatedSpeechId} " +
                $"waitingForNextBatchSec:{waitingSec:F3} " +
                $"totalGeneratedSec:{gen.receivedSec:F3} " +
                $"serverAudioReceivedSec:{currentGenerationData.currentGenerationAudioDuration:F3} " +
                $"serverAudioDone:{currentGenerationData.speechAudioDone} " +
                $"audioMissingForNextBatchSec:{AudioMissingForNextBatchSec(turnData, currentGenerationData):F3} " +
                $"lastBatchAudioSec:{gen.lastBatchSec:F3}");
        }

        /// <summary>
        /// Returns how much more received audio is needed before the next batch: requiredSec minus
        /// the audio received but not yet turned into frames, clamped to between 0 and requiredSec.
        /// With 0.3 s waiting the result is requiredSec minus 0.3; if nothing or less than nothing
        /// is waiting, it is requiredSec.
        /// </summary>
        static float AudioMissingForNextBatchSec(
            SpeechTurnData turnData,
            CurrentGenerationData currentGenerationData)
        {
            // One sentence-accumulator threshold: the ~12-frame flush plus a fixed lookahead.
            var requiredSec = 12f / CharacterAnimationData.FPS + 0.34166667f;
            var waitingSec = currentGenerationData.currentGenerationAudioDuration - turnData.generated.receivedSec;
            return Mathf.Clamp(requiredSec - waitingSec, 0.0f, requiredSec);
        }
        // Holds the apply (body + face together) while a batch's backlog waits for the next
        // batch; bounded by maxHoldSec.
        static bool ShouldHold(SpeechTurnData turnData, CurrentGenerationData generationData, int accumulatedFrames)
        {
            var gen = turnData.generated;
            // Only an active underrun of a normal turn is held; the last batch and interrupt turns
            // always pour immediately.
            if (gen.holdStartTime < 0.0f || gen.lastBatchReceived || gen.forInterrupt)
                return false;
            // Once maxHoldSec has passed since the underrun started, the hold ends no matter how
            // little is buffered.
            if (Time.realtimeSinceStartup - gen.holdStartTime >= turnData.maxHoldSec)
                return false;
            // Guards the division below; with no batch length there is nothing to compare.
            if (gen.lastBatchSec <= 0.0f)
                return false;

            // waitSec/batchSec - 1 is the fraction of the batch's arrival wait beyond its own length.
            var excessRatio = gen.lastBatchWaitSec / gen.lastBatchSec - 1.0f;
            if (excessRatio <= 0.0f)
                return false;

            // Near the speech tail the next batch may never arrive, so the hold limit shrinks
            // once all speech audio is received.
            var holdLimitSec = turnData.maxHoldSec;
            // Example: excessRatio 0.5, 0.4 s of audio still unqueued and a 1.0 s last batch cap
            // the limit at 1.2 s, or maxHoldSec if smaller.
            if (generationData.speechAudioDone)
            {
                var unqueuedTailSec = generationData.currentGenerationAudioDuration - gen.receivedSec;
                holdLimitSec = Mathf.Min(holdLimitSec, excessRatio * unqueuedTailSec + gen.lastBatchSec);
            }
            // Keeps holding while the buffered frames, in seconds, are below the limit; once the
            // backlog reaches it, the pour resumes.
            return (float)accumulatedFrames / CharacterAnimationData.FPS < holdLimitSec;
        }

        /// <summary>
        /// The null-conditional calls let this run when Init never completed; the turn data is
        /// destroyed before the scheduler is disposed.
        /// </summary>
        public void OnDestroy()
        {
            GenerationSchedulerUtil.DestroySpeechTurnData(scheduler?.SpeechTurnData);
            scheduler?.Dispose();
            GenerationSchedulerUtil.DisposeExportData(exportData);
            if (DATA == data) {
                DATA = null;
            }
        }

        /// <summary>
        /// Entry point for each audio chunk of a response. Ids dropped on their first problem stay
        /// dropped until their done signal; chunks for stale known ids are skipped silently. A new
        /// id starts a speech with its first samples, and later chunks are appended.
        /// </summary>
        public void OnRealtimeAudioDelta(string responseId, float[] samples)
        {
            if (ignoredSpeechIds.Contains(responseId)) {
                return;
            }
            if (!ModelsLoaded) {
                IgnoreSpeech(responseId, "models not loaded");
                return;
            }
            if (!TryGetCurrentCharacterData(out var characterData)) {
                IgnoreSpeech(responseId, "no character instance (scene switching)");
                return;
            }
            if (characterData.reviewModeData.reviewAnimationMode) {
                IgnoreSpeech(responseId, "review mode");
                return;
            }
            CheckSpeechId(responseId, out var isCurrentSpeaking, out var isNew, out var isAudioDone);
            // A known id that is no longer the current chain, or whose chain has gone idle, is a
            // leftover from a replaced speech.
            if (!isCurrentSpeaking && !isNew) {
                return;
            }
            if (isAudioDone) {
                Debug.LogError($"OnRealtimeAudioDelta: audio is done for speechId: {responseId}");
                return;
            }

            var currentGenerationData = data.currentGenerationData;
            if (isNew)
            {
                UnityInferenceLogger.Log($"OnRealtimeAudioDelta new_speech speechId: {responseId} samples: {samples.Length} sampleRate: {sampleRate}, duration: {samples.Length * 1.0f / sampleRate} sec");
                knownSpeechIds.Add(responseId);
                // -1 when the character's animation data is not initialised yet.
                var bridgeCallerLastFrameNumber = -1;
                if (characterData.animationData != null && characterData.animationData.inited) {
                    bridgeCallerLastFrameNumber = AICharacterController.GetLastReadFrameNumber(characterData);
                }

                var speechTurnData = scheduler.SpeechTurnData;
                // A new speech closes the previous turn without waiting for its catch-up horizon
                // (the character is already talking again).
                GenerationSchedulerUtil.TrackUnfinishedTurnEnd(speechTurnData, bridgeCallerLastFrameNumber, out var previousTurnEvent, out var previousSpeechId);
                SendSpeechTurnEndEvent(previousTurnEvent, previousSpeechId);
                speechTurnData.playingSpeechId = responseId;
                // Turn flags are reset and pending generation cancelled before StartSpeech, so
                // nothing from the previous speech leaks into the new one.
                speechTurnData.interruptPending = false;
                speechTurnData.turnEndFrameNumber = -1;
                scheduler.Cancel();
                performanceTracker?.OnNewSpeechStarted(responseId);
                
                // The delay measured for the previous speech (0.08 s before any speech) is passed
                // to StartSpeech before the request time is reset.
                float lastStartSpeakingDelay = currentGenerationData.lastStartSpeakingDelay;
                
                currentGenerationData.initialFrameRequestTime = Time.realtimeSinceStartup;
                scheduler.StartSpeech(responseId, characterData, samples, sampleRate, lastStartSpeakingDelay, generationSettings);
                // Assigned rather than added, so the duration restarts with each new speech.
                currentGenerationData.currentGenerationAudioDuration = samples.Length * 1.0f / sampleRate;

            }
            else {
                UnityInferenceLogger.Log($"OnRealtimeAudioDelta append speechId:{responseId} samples:{samples.Length}, sampleRate:{sampleRate}, duration: {samples.Length * 1.0f / sampleRate} sec");
                scheduler.AppendAudio(samples);
                currentGenerationData.currentGenerationAudioDuration += samples.Length * 1.0f/sampleRate;
            }
            performanceTracker?.RecordAudioArrival(responseId, samples.Length * 1.0f / sampleRate);

            // Example: chunks of 0.5 s and 0.4 s start the wait timer when the total reaches 0.9
            // s, but only while startTimeToWaitNextBatch is still negative.
            if (currentGenerationData.currentGenerationAudioDuration >= 0.8f && currentGenerationData.startTimeToWaitNextBatch < 0)
            {
                currentGenerationData.startTimeToWaitNextBatch = Time.realtimeSinceStartup;
                performanceTracker?.OnFirstAudioCollected(responseId);
            }
        }

        /// <summary>
        /// A done signal for an ignored id only clears it from the ignore set. Any other id is
        /// recorded as done before the models, review-mode and current-speech checks, so later
        /// deltas for it are rejected even when this signal itself is dropped.
        /// </summary>
        public void OnRealtimeAudioDone(string responseId)
        {
            if (ignoredSpeechIds.Remove(responseId)) {
                return;
            }
            audioDoneSpeechIds.Add(responseId);

            if (!ModelsLoaded)
                return;
            if (IsInReviewMode()) {
                UnityInferenceLogger.Log($"OnRealtimeAudioDone dropped speechId:{responseId} — review mode");
                return;
            }
            CheckSpeechId(responseId, out var isCurrentSpeaking, out var isNew, out var isAudioDone);
            if (isNew) {
                Debug.LogWarning($"Got OnRealtimeAudioDone for unknown speech  {responseId}");
                return;
            }

            if (!isCurrentSpeaking) return;

            var currentGenerationData = data.currentGenerationData;

            UnityInferenceLogger.Log($"OnRealtimeAudioDone speechId:{responseId} currentGenerationAudioDuration:{currentGenerationData.currentGenerationAudioDuration:F3}");
            performanceTracker?.RecordAudioDone(responseId);
            // Speech shorter than the 0.8 s threshold never started the wait timer in
            // OnRealtimeAudioDelta, so it is started here.
            if (currentGenerationData.startTimeToWaitNextBatch < 0)
            {
                currentGenerationData.startTimeToWaitNextBatch = Time.realtimeSinceStartup;
                performanceTracker?.OnFirstAudioCollected(responseId);
            }

            scheduler.FinishSpeech();
        }

        /// <summary>
        /// With no current character, interruptPending is left unchanged and the scheduler receives
        /// a null character.
        /// </summary>
        public void Interrupt(bool generateInterruptAnimation = true)
        {
            if (scheduler == null)
                return;
            if (TryGetCurrentCharacterData(out var characterData))
            {
                // Flag the interrupt straight away: the teardown below can finish the whole
                // cycle within the same tick.
                scheduler.SpeechTurnData.interruptPending = true;
            }
            scheduler.Interrupt(characterData, generateInterruptAnimation);
        }

        /// <summary>
        /// None is ignored; otherwise the tracker, the native side and then SpeechTurnEnded are
        /// told, in that order.
        /// </summary>
        void SendSpeechTurnEndEvent(SpeechTurnEndEvent turnEndEvent, string speechId)
        {
            if (turnEndEvent == SpeechTurnEndEvent.None)
                return;

            performanceTracker?.FinishSpeechDelivery(speechId, turnEndEvent == SpeechTurnEndEvent.Interrupted);
            bool isInterrupted = turnEndEvent == SpeechTurnEndEvent.Interrupted;
            if (isInterrupted)
            {
                Debug.Log($"Unity: SendCharacterSpeechInterrupted speechId:{speechId}");
                NativeApi.SendCharacterSpeechInterrupted(speechId);
            }
            else
            {
                Debug.Log($"Unity: SendCharacterSpeechIsCompleted speechId:{speechId}");
                NativeApi.SendCharacterSpeechIsCompleted(speechId);
            }
            SpeechTurnEnded?.Invoke(speechId, isInterrupted);
        }

        /// <summary>
        /// Routes a chunk's body rotations by the current body buffer state. A chunk whose first
        /// frame is an empty body frame is skipped. Interrupt generations never take over an idle
        /// body or command animation, COMMAND_ANIMATION_ULTIMATE is never overridden, and an
        /// unknown state throws only for the first chunk.
        /// </summary>
        static void ApplyBodyAnimation(
            CharacterData characterData,
            bool isFirst,
            bool forInterrupt,
            AISpeechData aiSpeechData,
            int chunkStartFrame)
        {
            if (AccumulatedSpeechData.IsEmptyBodyFrame(aiSpeechData.animationData.rotations, 0, characterData.animationData.RotationsFrameLength)) {
                return;
            }

            switch (characterData.animationData.bodyBufferState) {
                case CharacterAnimationData.CharacterAnimationBufferState.IDLE:
                    if (forInterrupt) {
                        break;
                    }
                    
                    if (isFirst) {
                        AICharacterController.StartSpeakingBody(characterData, aiSpeechData.animationData);
                    } else if (AICharacterController.HasFramesForBodyRejoin(characterData, chunkStartFrame)) {
                        AICharacterController.StartSpeakingBodyAtFrame(characterData, aiSpeechData.animationData, chunkStartFrame);
                    } else {
                        AICharacterController.TopUpIdleForBodyRejoin(characterData, chunkStartFrame);
                    }
                    break;
                case CharacterAnimationData.CharacterAnimationBufferState.COMMAND_ANIMATION:
                case CharacterAnimationData.CharacterAnimationBufferState.COMMAND_ANIMATION_MIXED_FACE:
                    if (isFirst && !forInterrupt) {
                        AICharacterController.StartSpeakingBody(characterData, aiSpeechData.animationData);
                    }
                    break;
                case CharacterAnimationData.CharacterAnimationBufferState.AI_ANIMATION:
                    if (isFirst) {
                        AICharacterController.StartSpeakingBody(characterData, aiSpeechData.animationData);
                    } else {
                        AICharacterController.AppendAnimation(characterData, aiSpeechData.animationData, CharacterAnimationData.CharacterAnimationBufferState.AI_ANIMATION);
                    }
                    break;
                case CharacterAnimationData.CharacterAnimationBufferState.COMMAND_ANIMATION_ULTIMATE:
                    break;
                default:
                    if (isFirst) {
                        throw new ArgumentOutOfRangeException();
                    }
                    break;
            }
        }

        /// <summary>
        /// The first chunk always starts face speaking. Later chunks append while the face buffer
        /// is still in AI animation; otherwise a non-interrupt speech restarts the face and an
        /// interrupt chunk is dropped.
        /// </summary>
        static void ApplyFaceAnimation(CharacterData characterData, bool isFirst, bool isLast, bool forInterrupt, AISpeechData aiSpeechData)
        {
            if (isFirst)
                AICharacterController.StartSpeaking(characterData, aiSpeechData.blendShapesData, aiSpeechData.audioData, isLast);
            else
            {
                AICharacterController.UpdateFaceBufferState(characterData);
                if (characterData.animationData.faceBufferState == CharacterAnimationData.CharacterAnimationBufferState.AI_ANIMATION)
                    AICharacterController.AppendBlendShapesData(characterData, aiSpeechData.blendShapesData, aiSpeechData.audioData, isLast, CharacterAnimationData.CharacterAnimationBufferState.AI_ANIMATION);
                else if (!forInterrupt)
                    AICharacterController.StartSpeaking(characterData, aiSpeechData.blendShapesData, aiSpeechData.audioData, isLast);
            }
        }

        private readonly Data data = new Data();

        /// <summary>
        /// Returns false when the scene loop, its scene data or the character is missing, as during
        /// scene switches.
        /// </summary>
        private bool TryGetCurrentCharacterData(out CharacterData characterData) {
            characterData = SceneLoop.INSTANCE?.sceneData?.characterData;
            return characterData != null;
        }

        private bool IsInReviewMode() => TryGetCurrentCharacterData(out var characterData) && characterData.reviewModeData.reviewAnimationMode;

        private void IgnoreSpeech(string responseId, string reason) {
            UnityInferenceLogger.Log($"OnRealtimeAudioDelta dropped speechId:{responseId} — {reason}");
            ignoredSpeechIds.Add(responseId);
        }

        /// <summary>
        /// Example: an id matching the current chain is not new and counts as speaking unless the
        /// chain is IDLE; any other id is new only if never seen, so a stale known id gives both
        /// flags false.
        /// </summary>
        private void CheckSpeechId(string speechId, out bool isCurrentSpeaking, out bool isNew, out bool isAudioDone) {
            var isCurrentSpeakingId = scheduler.CurrentGenerationChain.SpeechID.Equals(speechId);
            isAudioDone = audioDoneSpeechIds.Contains(speechId);
            if (isCurrentSpeakingId){
                isNew = false;
                isCurrentSpeaking = scheduler.CurrentGenerationChain.GenerationType != GenerationChainType.IDLE;
            }
            else
            {
                isCurrentSpeaking = false;
                isNew = !knownSpeechIds.Contains(speechId);
            }
        }

        /// <summary>
        /// The state DATA publishes: the scheduler's current chain and the generation data shared
        /// with it.
        /// </summary>
        public class Data
        {
            public IGenerationChain currentGenerationChain;
            public CurrentGenerationData currentGenerationData;
        }

        /// <summary>
        /// Per-controller timing and progress values, written both here and by the scheduler.
        /// </summary>
        public class CurrentGenerationData
        {
            /// <summary>
            /// Seconds of audio received for the current speech, reset when a new speech starts.
            /// </summary>
            public float currentGenerationAudioDuration;
            /// <summary>
            /// Realtime when waiting for the next batch began; it is only set here when negative.
            /// </summary>
            public float startTimeToWaitNextBatch;
            public float initialFrameRequestTime;

            public bool speechAudioDone;
            public bool lastGenerationWasForInterrupt;

            /// <summary>
            /// Used as the start delay passed with the first speech, before any delay has been
            /// measured.
            /// </summary>
            public float lastStartSpeakingDelay = 0.08f;
        }
    }
}
