using AnimationMath;
using UnityEngine;
using UnityEngine.Playables;
using Unity.Collections;
using TalkingHead.Plugin;
using Animation;

/// <summary>
/// Data-processing helpers for the generation schedulers: generation start state
/// composition, turn-data bookkeeping, idle frame math, and look-ahead start reconstruction.
/// </summary>
public static class GenerationSchedulerUtil
{
    /// <summary>
    /// Start-state frame count when no normalization is needed; the normalizing paths use
    /// CALC_START_FRAME_COUNT.
    /// </summary>
    const int START_FRAME_COUNT = 5;
    const int CALC_START_FRAME_COUNT = 17;
    const int IDLE_START_BACKOFF_FRAMES = 12;
    /// <summary>
    /// Sets bits 0 to 60 only.
    /// </summary>
    const ulong ALL_JOINTS_MASK = (1UL << 61) - 1;

    #region Turn data

    /// <summary>
    /// Reset the local current-generation counters for a new generation.
    /// </summary>
    public static void ResetGenerationData(AnimationConversationController.CurrentGenerationData generationData)
    {
        generationData.startTimeToWaitNextBatch = -1f;
        generationData.currentGenerationAudioDuration = 0f;
    }

    /// <summary>
    /// Each buffer is destroyed only when it exists; turnData itself is left in place.
    /// </summary>
    public static void DestroySpeechTurnData(SpeechTurnData turnData)
    {
        if (turnData != null)
        {
            turnData.generated.accumulatedSpeechData?.Destroy();
        }

        if (turnData != null)
        {
            turnData.generated.accumulatedTailData?.Destroy();
        }
    }

    /// <summary>
    /// Current character's data; checks the native API instance first.
    /// </summary>
    public static CharacterData GetCurrentCharacterData()
    {
        // Unlike TryGetCurrentCharacterData, this reads through SceneLoop.INSTANCE and sceneData
        // without null checks.
        NativeApiCommon.CheckInstance();
        return SceneLoop.INSTANCE.sceneData.characterData;
    }

    /// <summary>
    /// True only when the current character's data is readable; a destroyed character
    /// counts as missing, so callers can skip per-tick processing.
    /// </summary>
    public static bool TryGetCurrentCharacterData(out CharacterData characterData)
    {
        characterData = SceneLoop.INSTANCE?.sceneData?.characterData;
        return characterData != null;
    }

    /// <summary>
    /// Compose the start-state frames for a new generation: from the idle animation, from
    /// the Animator Controller's current pose, or from the AI buffer.
    /// needNormalizeStartFrames says the frames should still go through normalization.
    /// </summary>
    public static void FillStartBodyFrames(CharacterAnimationData animationData, float delayInSec,
        float[] startBodyFrames, float[] startBodyFramesForNormalize,
        out bool needNormalizeStartFrames, out float[] bodyFrames, out float startFramesDelaySec,
        int idleFrameAtDelay = -1)
    {
        // Animator Controller: node weight says whether Animator is driving the avatar
        // right now.
        bool inController = animationData.hasAnimatorControllerNode && animationData.targetAnimatorNodeWeight > 0.5f;
        startFramesDelaySec = delayInSec;
        // An explicit idleFrameAtDelay forces the idle path even when the Animator Controller is
        // not driving.
        bool idle = idleFrameAtDelay >= 0 ||
                    (inController &&
                     AnimatorStatesController.IsCurrentStateIdle(animationData.animatorStatesData));
        if (idle)
        {
            // Idle frames always go into the normalize buffer, and the delay is kept because the
            // idle phase was advanced by it.
            FillIdleStartFrames(animationData, delayInSec, startBodyFramesForNormalize, idleFrameAtDelay);
            bodyFrames = startBodyFramesForNormalize;
            needNormalizeStartFrames = true;
            return;
        }

        if (inController)
        {
            AICharacterController.WriteFramesToStartGenerationFromCharacter(animationData,
                startBodyFramesForNormalize, CALC_START_FRAME_COUNT);
            bodyFrames = startBodyFramesForNormalize;
            needNormalizeStartFrames = true;
            // The controller pose is taken as it is now, so no delay applies to it.
            startFramesDelaySec = 0f;
            return;
        }

        // Only the two command-animation buffer states are normalized; every other state writes
        // START_FRAME_COUNT frames into startBodyFrames.
        needNormalizeStartFrames = animationData.bodyBufferState == CharacterAnimationData.CharacterAnimationBufferState.COMMAND_ANIMATION ||
                                   animationData.bodyBufferState ==
                                   CharacterAnimationData.CharacterAnimationBufferState
                                       .COMMAND_ANIMATION_ULTIMATE;
        int frames = needNormalizeStartFrames
            ? CALC_START_FRAME_COUNT
            : START_FRAME_COUNT;
        bodyFrames = needNormalizeStartFrames ? startBodyFramesForNormalize : startBodyFrames;
        AICharacterController.WriteFramesToStartGenerationFromAIBuffer(animationData,
            delayInSec, bodyFrames, frames);
    }

    public static void SaveStartFramesForExport(float[] bodyFrames, bool needNormalizeStartFrames, GenerationExportData exportData)
    {
    }

    #endregion

    #region Result conversion and export



    public static AISpeechData ConvertResultToAISpeechData(AnimationGenerationResult animationGenerationResult,
        int positionFrameLength, int rotationFrameLength)
    {
        SplitResult(animationGenerationResult, out FaceBatchResult face, out BodyBatchResult body);
        return ConvertResultToAISpeechData(face, body, positionFrameLength, rotationFrameLength);
    }

    public static AISpeechData ConvertResultToAISpeechData(FaceBatchResult face, BodyBatchResult body,
        int positionFrameLength, int rotationFrameLength)
    {
        // Integer division drops any trailing partial face frame.
        int faceFrameCount = face.faceFramesLength / CharacterAnimationData.BLEND_SHAPES_COUNT;
        AIBlendShapesData blendShapesData = AIBlendShapesData.CreateOnSharedArray(face.faceFrames, faceFrameCount,
            CharacterAnimationData.BLEND_SHAPES_COUNT);
        AIAnimationData animationData;
        if (body.positions != null)
        {
            animationData = AIAnimationData.CreateOnSharedArrays(body.positions, body.rotations, body.frameCount,
                positionFrameLength, rotationFrameLength);
        }
        else
        {
            // With no body positions, an empty body track is sized to the face frame count so both
            // tracks hold the same number of frames.
            animationData = AIAnimationData.CreateEmptyOnSharedArrays(faceFrameCount, positionFrameLength, rotationFrameLength);
        }

        return new AISpeechData
        {
            audioData = AIAudioData.CreateOnSharedArray(face.originalAudio, face.originalAudioLength, face.originalSampleRate),
            animationData = animationData,
            blendShapesData = blendShapesData
        };
    }

    /// <summary>
    /// Split a combined generation result into its face and body views.
    /// </summary>
    public static void SplitResult(AnimationGenerationResult result,
        out FaceBatchResult face, out BodyBatchResult body)
    {
        AnimationResult animationResult = result.animationResult;
        face = new FaceBatchResult
        {
            faceFrames = animationResult.faceFrames,
            faceFramesLength = animationResult.faceFramesLength,
            originalAudio = result.originalAudio,
            originalAudioLength = result.originalAudioLength,
            originalSampleRate = result.originalSampleRate,
            isFirstGeneration = result.isFirstGeneration,
            isLastGeneration = result.isLastGeneration,
            avgRolloutMs = result.avgRolloutMs
        };
        body = new BodyBatchResult
        {
            positions = animationResult.positions,
            rotations = animationResult.rotations,
            frameCount = animationResult.bodyFrameCount,
            isFirstGeneration = result.isFirstGeneration,
            isLastGeneration = result.isLastGeneration,
            avgRolloutMs = result.avgRolloutMs
        };
    }

    public static void InitExportData(GenerationExportData exportData)
    {
    }

    public static void DisposeExportData(GenerationExportData exportData)
    {
    }

    public static void SaveForExport(AnimationGenerationResult animationGenerationResult, CharacterData characterData,
        bool isIdleGeneration, GenerationExportData exportData)
    {
        SplitResult(animationGenerationResult, out FaceBatchResult face, out BodyBatchResult body);
        SaveForExport(face, body, characterData, isIdleGeneration, exportData);
    }

    public static void SaveForExport(FaceBatchResult face, BodyBatchResult body,
        CharacterData characterData, bool isIdleGeneration, GenerationExportData exportData)
    {
    }

    public static void SaveInBetweenForExport(BodyBatchResult generationResult, CharacterData characterData,
        GenerationExportData exportData)
    {
    }

    #endregion

    #region Speech turn data

    public static SpeechTurnData CreateSpeechTurnData()
    {
        // The nested initializer for generated assigns into the instance SpeechTurnData already
        // holds; it does not create one, so generated must be non-null at this point.
        return new SpeechTurnData
        {
            generated =
            {
                accumulatedSpeechData = new AccumulatedSpeechData(CharacterAnimationData.POSITIONS_FRAME_LENGTH,
                        CharacterAnimationData.ROTATIONS_FRAME_LENGTH,
                        CharacterData.EXPECTED_AUDIO_FRAME_LENGTH
                    ),
                accumulatedTailData = new AccumulatedAnimationData(CharacterAnimationData.POSITIONS_FRAME_LENGTH,
                    CharacterAnimationData.ROTATIONS_FRAME_LENGTH)
            }
        };
    }

    /// <summary>Reset the accumulated and per-generation turn data for a new conversation stream.</summary>
    public static void ResetSpeechTurnData(SpeechTurnData turnData)
    {
        // playingSpeechId, interruptPending and turnEndFrameNumber are left as they are; CloseTurn
        // resets those.
        GeneratedTurnData generatedTurnData = turnData.generated;
        generatedTurnData.accumulatedSpeechData.Clear();
        generatedTurnData.accumulatedTailData.Clear();
        generatedTurnData.generatedSpeechId = null;
        generatedTurnData.firstApplyPending = false;
        generatedTurnData.lastBatchReceived = false;
        generatedTurnData.forInterrupt = false;
        generatedTurnData.holdStartTime = -1f;
        generatedTurnData.receivedSec = 0f;
        generatedTurnData.lastBatchWaitSec = 0f;
        generatedTurnData.lastBatchSec = 0f;
        generatedTurnData.underrunLogged = false;
    }

    /// <summary>
    /// Track one received speech batch: its duration and how long its generation waited
    /// before reaching the receive side.
    /// </summary>
    public static void TrackSpeechBatch(SpeechTurnData turnData, AISpeechData aiSpeechData, float waitBatchSec)
    {
        GeneratedTurnData generatedTurnData = turnData.generated;
        // lastBatchSec is overwritten per batch, while receivedSec keeps the running total for the
        // turn.
        generatedTurnData.lastBatchSec = aiSpeechData.audioData.GetDuration();
        generatedTurnData.receivedSec += generatedTurnData.lastBatchSec;
        generatedTurnData.lastBatchWaitSec = waitBatchSec;
    }

    /// <summary>
    /// Track turn end when the speech stream ended: completed when no interrupt is pending
    /// and the read position reached the turn end frame, interrupted otherwise.
    /// Idempotent — returns nothing when no turn is active.
    /// </summary>
    public static void TrackUnfinishedTurnEnd(SpeechTurnData turnData, int lastReadFrameNumber,
        out SpeechTurnEndEvent turnEndEvent, out string endedSpeechId)
    {
        turnEndEvent = SpeechTurnEndEvent.None;
        endedSpeechId = null;
        if (turnData.playingSpeechId == null)
        {
            return;
        }
        
        // A pending interrupt wins, even if the read position has already passed the end frame.
        if (!turnData.interruptPending && TurnPlayedToEnd(turnData, lastReadFrameNumber))
        {
            turnEndEvent = SpeechTurnEndEvent.Completed;
        }
        else
        {
            turnEndEvent = SpeechTurnEndEvent.Interrupted;
        }
        endedSpeechId = CloseTurn(turnData);
    }

    /// <summary>
    /// Close the active turn as interrupted, but only when an interrupt stop is actually
    /// pending. Idempotent — returns nothing when no turn is active.
    /// </summary>
    public static void CloseInterruptedTurn(SpeechTurnData turnData,
        out SpeechTurnEndEvent turnEndEvent, out string endedSpeechId)
    {
        turnEndEvent = SpeechTurnEndEvent.None;
        endedSpeechId = null;
        if (turnData.playingSpeechId == null || !turnData.interruptPending)
        {
            return;
        }
        turnEndEvent = SpeechTurnEndEvent.Interrupted;
        endedSpeechId = CloseTurn(turnData);
    }

    /// <summary>
    /// Close a turn that has finished playing: an interrupt-drained stop once the
    /// scheduler stopped speaking, or a completed turn once the read position reached
    /// the recorded turn end frame.
    /// </summary>
    public static void CheckTurnEnd(SpeechTurnData turnData, int lastReadFrameNumber, bool isSpeaking,
        out SpeechTurnEndEvent turnEndEvent, out string endedSpeechId)
    {
        turnEndEvent = SpeechTurnEndEvent.None;
        endedSpeechId = null;
        if (turnData.playingSpeechId == null)
        {
            return;
        }

        // While an interrupt is pending, the completion check never runs; the turn closes only
        // once speaking has stopped.
        if (turnData.interruptPending)
        {
            if (!isSpeaking)
            {
                turnEndEvent = SpeechTurnEndEvent.Interrupted;
                endedSpeechId = CloseTurn(turnData);
            }

            return;
        }

        if (!TurnPlayedToEnd(turnData, lastReadFrameNumber))
        {
            return;
        }

        turnEndEvent = SpeechTurnEndEvent.Completed;
        endedSpeechId = CloseTurn(turnData);
    }

    static bool TurnPlayedToEnd(SpeechTurnData turnData, int lastReadFrameNumber)
    {
        // A negative end frame means the end is not yet known, so the turn cannot complete by read
        // position; CloseTurn puts it back to -1.
        if (turnData.turnEndFrameNumber < 0)
        {
            return false;
        }

        return lastReadFrameNumber >= turnData.turnEndFrameNumber;
    }

    static string CloseTurn(SpeechTurnData turnData)
    {
        string endedSpeechId = turnData.playingSpeechId;
        turnData.playingSpeechId = null;
        turnData.interruptPending = false;
        turnData.turnEndFrameNumber = -1;
        return endedSpeechId;
    }

    #endregion

    #region Speak state

    /// <summary>
    /// Remaining playback seconds of the current turn: the CharacterAudioPlayer clock
    /// when its playback has started, otherwise the queued body frames, plus the
    /// accumulated speech frames not yet fed.
    /// </summary>
    public static float SpeakingLeftSec(CharacterData characterData, SpeechTurnData turnData)
    {
        CharacterAnimationData animationData = characterData.animationData;
        // -1 marks a missing audio player, and any negative remaining time also falls back to the
        // queued frame count.
        float playerRemainingSec = characterData.characterAudioPlayer?.RemainingTimeSec ?? -1f;
        float leftSec;
        if (playerRemainingSec >= 0f)
        {
            leftSec = playerRemainingSec;
        }
        else
        {
            leftSec = (float)animationData.CurrentJobFrameCount / CharacterAnimationData.FPS;
        }

        // Accumulated speech that has not yet been fed is added in both branches.
        leftSec += (float)turnData.generated.accumulatedSpeechData.FramesCount / CharacterAnimationData.FPS;
        return leftSec;
    }

    #endregion

    #region Idle animation

    /// <summary>
    /// Seed the start frames from the idle cycle, backing off from the idle phase reached
    /// after the delay (or from the given idle frame).
    /// </summary>
    public static void FillIdleStartFrames(CharacterAnimationData animationData,
        float delayInSec, float[] startBodyFramesForNormalize, int idleFrameAtDelay = -1)
    {
        int idleFrameCount = IdleFrameCount(animationData);
        // With no idle clip, the buffer is left untouched.
        if (idleFrameCount <= 0)
        {
            return;
        }

        // The backoff can go negative, and a given idleFrameAtDelay may exceed the cycle, so the
        // result is wrapped below.
        int frameStart = (idleFrameAtDelay >= 0 ? idleFrameAtDelay % idleFrameCount : IdleFrameAfterDelay(animationData, delayInSec))
                         - IDLE_START_BACKOFF_FRAMES;
        // Double modulo maps negatives into the range. Example: count 100 and frame 5 give 5 - 12
        // = -7, which becomes 93.
        frameStart = ((frameStart % idleFrameCount) + idleFrameCount) % idleFrameCount;
        AICharacterController.WriteTargetFramesFromIdle(animationData, startBodyFramesForNormalize, CALC_START_FRAME_COUNT, frameStart);
    }

    public static int IdleFrameCount(CharacterAnimationData animationData)
    {
        AIAnimationData idle = animationData.idleAnimationData;
        if (!idle.positions.IsCreated)
        {
            return 0;
        }

        // Integer division, so a partial trailing frame is not counted.
        return idle.positions.Length / animationData.PositionsFrameLength;
    }

    public static int CurrentIdleFrame(CharacterAnimationData animationData, int idleFrameCount)
    {
        AnimationJobData jobData = animationData.aiJobData;
        if (jobData == null || !jobData.hasAnimatorControllerPlayable ||
            !jobData.animatorControllerPlayable.IsValid())
        {
            // Without a valid controller playable, the phase is taken as frame 0.
            return 0;
        }

        UnityEngine.AnimatorStateInfo info = jobData.animatorControllerPlayable.GetCurrentAnimatorStateInfo(0);
        // Only the fractional part of normalizedTime is used because it keeps growing across
        // loops. Example: 2.25 with 120 frames gives 30. Rounding can return idleFrameCount
        // itself, which the callers wrap with a modulo.
        return Mathf.RoundToInt((info.normalizedTime - Mathf.Floor(info.normalizedTime)) * idleFrameCount);
    }

    /// <summary>
    /// Phase the idle cycle reaches after the delay: the current idle frame plus the delay
    /// in frames, wrapped into the cycle.
    /// </summary>
    public static int IdleFrameAfterDelay(CharacterAnimationData animationData, float delayInSec)
    {
        int count = IdleFrameCount(animationData);
        if (count <= 0)
        {
            return 0;
        }

        int current = CurrentIdleFrame(animationData, count);
        int delayFrames = Mathf.RoundToInt(delayInSec * CharacterAnimationData.FPS);
        return (current + delayFrames) % count;
    }

    /// <summary>
    /// Idle frame the look-ahead generation starts from: the current idle frame advanced by
    /// the remaining speech and the in-between frames, less the start frame count, wrapped
    /// into the idle cycle.
    /// </summary>
    public static int ComputeIdleLookaheadStartFrame(CharacterData characterData, SpeechTurnData turnData,
        InbetweenFrameCount frameCount, WindDownKind kind)
    {
        CharacterAnimationData animationData = characterData.animationData;
        int idleFrameCount = IdleFrameCount(animationData);
        if (idleFrameCount <= 0)
        {
            return 0;
        }

        int currentIdle = CurrentIdleFrame(animationData, idleFrameCount);
        float speakingLeftSec;
        if (kind == WindDownKind.Interrupt)
        {
            // The interrupted turn's remaining audio is dropped, so playback continues
            // from the idle frame the character is at right now.
            speakingLeftSec = 0f;
        }
        else
        {
            speakingLeftSec = GenerationSchedulerUtil.SpeakingLeftSec(characterData, turnData);
        }

        // The enum's integer value is the in-between frame count.
        float interTotalSec = (float)(int)frameCount / CharacterAnimationData.FPS;
        // Anchor START_FRAME_COUNT (5) frames earlier.
        const int shift = START_FRAME_COUNT;
        // If FPS were 30, 1 s of speech plus 10 in-between frames round to 40 frames, minus 5
        // gives 35. Starting from idle frame 90 in a 100-frame cycle, this lands on frame 25.
        int deltaFrames = Mathf.RoundToInt((speakingLeftSec + interTotalSec) * CharacterAnimationData.FPS) - shift;
        return ((currentIdle + deltaFrames) % idleFrameCount + idleFrameCount) % idleFrameCount;
    }

    #endregion

    #region In-between

    /// <summary>Bit mask of the body joints the inbetween smoothing pass blends over.</summary>
    public static ulong InbetweenSmoothJointMask(LocalGenerationScheduler.InbetweenSettings inbetween)
    {
        if (inbetween.smoothAllJoints)
        {
            return ALL_JOINTS_MASK;
        }

        ulong smoothJointsMask = 0;
        if (inbetween.smoothingJoints != null)
        {
            foreach (int boneIndex in inbetween.smoothingJoints)
            {
                // Indices outside 0 to 63 are dropped. Indices 61 to 63 can be set here even
                // though ALL_JOINTS_MASK leaves them clear.
                if (boneIndex >= 0 && boneIndex < 64)
                {
                    smoothJointsMask |= 1UL << boneIndex;
                }
            }
        }

        return smoothJointsMask;
    }

    #endregion
}
