using UnityEngine;

/// <summary>
/// Drives the character's dance animations from the detected BPM. The dance whose native BPM is
/// closest to the detected BPM is selected and re-timed (dance speed = detected BPM / native BPM,
/// with octave snapping). A new dance is only chosen once the current dance's loop has completed,
/// and a dance is released only after the music has been stopped for a short debounce period.
/// </summary>
public static class CharacterDanceController
{
    /// <summary>How long music must be stopped before releasing the current dance.</summary>
    private const float DANCE_STOP_DEBOUNCE_DURATION_SECONDS = 1f;

    /// <summary>Max dance-speed change per second while easing towards a target.</summary>
    private const float DANCE_SPEED_CHANGE_PER_SECOND = 0.25f;

    /// <summary>
    /// Picks up the DanceAnimations component from the character prefab at scene-data init.
    /// </summary>
    public static void Init(CharacterData characterData)
    {
        DanceAnimations danceAnimations = characterData.GetComponent<DanceAnimations>();
        if (danceAnimations == null || danceAnimations.dances.Count == 0)
            return;

        characterData.danceAnimations = danceAnimations;
    }

    /// <summary>
    /// Per-frame update: turns the analysed BPM into a dance choice and a dance speed.
    /// Does nothing until the BPM analyzer has produced an estimate.
    /// </summary>
    public static void UpdateData(CharacterData characterData)
    {
        DanceAnimations danceAnimations = characterData.danceAnimations;
        if (danceAnimations == null)
            return;

        AnimatorStatesData statesData = characterData.animationData.animatorStatesData;
        if (HasForeignAnimatorState(statesData, danceAnimations))
        {
            // Some other animation owns the animator layer.
            // Release any dance parameter claimed before that animation took over.
            if (danceAnimations.wasDancing)
                StopDance(statesData, danceAnimations);
            return;
        }

        if (!danceAnimations.musicPlaying)
        {
            if (danceAnimations.notPlayingSince < 0f)
                danceAnimations.notPlayingSince = Time.realtimeSinceStartup;

            // Silence must last strictly longer than 1 s. Silence from t = 10.0 releases the dance
            // on the first frame after t = 11.0.
            bool shouldReleaseDance = Time.realtimeSinceStartup - danceAnimations.notPlayingSince > DANCE_STOP_DEBOUNCE_DURATION_SECONDS;
            if (danceAnimations.wasDancing && shouldReleaseDance)
            {
                // Clearing hasBpm makes the dance wait for a fresh estimate after music resumes
                // instead of reusing the old tempo.
                danceAnimations.hasBpm = false;
                StopDance(statesData, danceAnimations);
            }

            // Don't cut the current dance while the music is only briefly unavailable.
            return;
        }

        danceAnimations.notPlayingSince = -1f;

        if (!danceAnimations.hasBpm)
            return;

        // Switch only at a loop boundary so the current dance never snaps mid-move;
        // when resuming, a dance is chosen right away.
        bool resumingDance = !danceAnimations.wasDancing;
        if (resumingDance || DanceLoopCompleted(statesData, danceAnimations))
        {
            int danceIdx = SelectDance(danceAnimations);
            // -1 only when the dance list is empty.
            if (danceIdx < 0)
                return;

            if (danceIdx != danceAnimations.currentDanceIndex)
                SwitchDance(statesData, danceAnimations, danceIdx);

            // On resume, the stored speed is pushed even if it already equals the target, because
            // the easing below only writes when the two differ.
            if (resumingDance)
                AnimatorStatesController.SetDanceSpeed(statesData, danceAnimations.currentDanceSpeed);
        }

        // Ease the current dance towards the tempo it should run at, so the speed changes gradually
        // rather than jumping. The target is recomputed every frame to keep matching the track.
        danceAnimations.targetDanceSpeed = ComputeDanceSpeed(danceAnimations.currentBpm, danceAnimations.dances[danceAnimations.currentDanceIndex].nativeBpm);

        if (!Mathf.Approximately(danceAnimations.currentDanceSpeed, danceAnimations.targetDanceSpeed))
        {
            // At most 0.25 per second. Easing from 1.0 to 1.2 takes 0.8 s regardless of frame
            // rate.
            danceAnimations.currentDanceSpeed = Mathf.MoveTowards(danceAnimations.currentDanceSpeed, danceAnimations.targetDanceSpeed, DANCE_SPEED_CHANGE_PER_SECOND * Time.deltaTime);
            AnimatorStatesController.SetDanceSpeed(statesData, danceAnimations.currentDanceSpeed);
        }
    }

    private static bool DanceLoopCompleted(AnimatorStatesData statesData, DanceAnimations danceAnimations)
    {
        if (statesData == null || statesData.animator == null)
            return false;

        var stateInfo = statesData.animator.GetCurrentAnimatorStateInfo(0);
        // The integer part of normalizedTime counts completed loops. 2.3 means two loops done.
        int loopCount = Mathf.FloorToInt(stateInfo.normalizedTime);
        bool sameState = stateInfo.shortNameHash == danceAnimations.lastDanceStateHash;
        // The first frame in a new state only records the hash and count. A loop counts as
        // completed only when the count rises in the same state.
        bool loopCompleted = sameState && loopCount > danceAnimations.lastDanceLoopCount;
        danceAnimations.lastDanceStateHash = stateInfo.shortNameHash;
        danceAnimations.lastDanceLoopCount = loopCount;
        return loopCompleted;
    }

    private static void SwitchDance(AnimatorStatesData statesData, DanceAnimations danceAnimations, int danceIdx)
    {
        if (danceAnimations.currentDanceIndex >= 0)
            AnimatorStatesController.DeactivateAnimatorParameter(statesData, danceAnimations.dances[danceAnimations.currentDanceIndex].boolParamId);

        AnimatorStatesController.ActivateAnimatorParameter(statesData, danceAnimations.dances[danceIdx].boolParamId);
        danceAnimations.currentDanceIndex = danceIdx;
        danceAnimations.wasDancing = true;
    }

    private static void StopDance(AnimatorStatesData statesData, DanceAnimations danceAnimations)
    {
        if (danceAnimations.currentDanceIndex >= 0)
            AnimatorStatesController.DeactivateAnimatorParameter(statesData, danceAnimations.dances[danceAnimations.currentDanceIndex].boolParamId);

        danceAnimations.currentDanceIndex = -1;
        danceAnimations.wasDancing = false;
        // The hash and count are reset so the first check after resuming is not compared against
        // the previous dance.
        danceAnimations.lastDanceStateHash = 0;
        danceAnimations.lastDanceLoopCount = 0;
    }

    /// <summary>
    /// True when the animator layer is driven by a state or bool parameter the dance controller
    /// doesn't own. Idle, listening and speaking don't count as foreign.
    /// </summary>
    private static bool HasForeignAnimatorState(AnimatorStatesData statesData, DanceAnimations danceAnimations)
    {
        if (statesData == null)
            return false;

        // Only IDLE is exempt among states. Any other non-dance state blocks dancing.
        foreach (string stateId in statesData.currentPlayingStates)
        {
            if (stateId == AnimatorStatesData.IDLE_ID)
                continue;

            if (!IsDanceState(danceAnimations, stateId))
                return true;
        }

        foreach (string paramId in statesData.activeBoolParams)
        {
            bool isOwnParameter = paramId.Equals(AnimatorStatesData.LISTENING_ID)
                                  || paramId.Equals(AnimatorStatesData.SPEAKING_ID)
                                  || IsDanceParam(danceAnimations, paramId);

            if (!isOwnParameter)
                return true;
        }

        return false;
    }

    private static bool IsDanceState(DanceAnimations danceAnimations, string stateId)
    {
        foreach (DanceEntry entry in danceAnimations.dances)
        {
            if (entry.stateId == stateId)
                return true;
        }

        return false;
    }

    private static bool IsDanceParam(DanceAnimations danceAnimations, string paramId)
    {
        foreach (DanceEntry entry in danceAnimations.dances)
        {
            if (entry.boolParamId == paramId)
                return true;
        }

        return false;
    }

    /// <summary>
    /// The dance whose native BPM is closest to the current estimate.
    /// </summary>
    private static int SelectDance(DanceAnimations danceAnimations)
    {
        int danceIdx = -1;
        float minDelta = float.MaxValue;
        for (int i = 0; i < danceAnimations.dances.Count; i++)
        {
            // Strict < keeps the earlier entry on ties, so list order decides between dances with
            // equal distance.
            float delta = Mathf.Abs(danceAnimations.currentBpm - danceAnimations.dances[i].nativeBpm);
            if (delta < minDelta)
            {
                minDelta = delta;
                danceIdx = i;
            }
        }

        return danceIdx;
    }

    /// <summary>
    /// Animation playback speed that matches the detected music BPM, with octave snapping so a
    /// detected half-time / double-time estimate doesn't push the speed outside the comfortable dance range.
    /// </summary>
    public static float ComputeDanceSpeed(float detectedBpm, float nativeBpm)
    {
        // The guard also keeps the loops below from never ending, since a zero BPM would never
        // reach the window by doubling.
        if (nativeBpm <= 0f || detectedBpm <= 0f)
            return 1f;

        float adjustedBpm = detectedBpm;
        // The snapping folds detectedBpm into [0.75, 1.5] × nativeBpm, exactly one octave. Halving
        // from above 1.5n cannot fall below 0.75n. With native 100, detected 240 becomes 120
        // (speed 1.2), and detected 70 becomes 140 (speed 1.4).
        while (adjustedBpm > nativeBpm * 1.5f)
            adjustedBpm *= 0.5f;
        while (adjustedBpm < nativeBpm * 0.75f)
            adjustedBpm *= 2f;

        return adjustedBpm / nativeBpm;
    }
}    
