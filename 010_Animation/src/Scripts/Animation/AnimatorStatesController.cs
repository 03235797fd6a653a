/*
 * Drives an Animator's bool parameters and keeps the logical state bookkeeping held in an
 * AnimatorStatesData. Init builds the id lookups and has to run first, because ids not in those
 * lookups are ignored. UpdateData runs once per frame: it stores the hips pose, publishes the
 * change flags, then updates NearCenter, the speaking parameter, expired parameter requests and
 * the look-at flag, in that order. State enter and exit events arrive between frames through the
 * tracker. A parameter switched while the hips are away from the idle anchor starts a timer that
 * forces NearCenter true after nearCenterMaxWaitSeconds.
 */
using System.Collections.Generic;
using UnityEngine;

public class AnimatorStatesController
{
    /// <summary>
    /// Rebuilds the lookups from the inspector lists; calling it again drops earlier entries. With
    /// no animator assigned, every bool param is registered unchecked. For a duplicate id, the
    /// later entry wins.
    /// </summary>
    public static void Init(AnimatorStatesData data)
    {
        if (data == null) return;

        var parameterHashes = new HashSet<int>();

        if (data.animator != null)
        {
            foreach (var param in data.animator.parameters)
            {
                parameterHashes.Add(param.nameHash);
            }
        }

        data.hasNearCenterParam = parameterHashes.Contains(AnimatorStatesData.NEAR_CENTER_PARAM_HASH);

        data.boolParamIdToHash.Clear();
        data.boolParamIdToParam.Clear();
        data.stateIdToState.Clear();

        foreach (var param in data.animatorBoolParams)
        {
            var hash = Animator.StringToHash(param.boolParamName);

            // A param whose name the controller lacks is left out of both lookups, so activating
            // or deactivating it later does nothing.
            if (data.animator != null && !parameterHashes.Contains(hash))
            {
                Debug.LogWarning($"AnimatorStatesData on '{data.name}': controller has no parameter '{param.boolParamName}', bool param '{param.id}' is disabled.");
                continue;
            }

            data.boolParamIdToHash[param.id] = hash;
            data.boolParamIdToParam[param.id] = param;
        }

        foreach (var state in data.animatorStateEntries)
        {
            data.stateIdToState[state.id] = state;
        }
    }

    public static void SetDanceSpeed(AnimatorStatesData animatorStatesData, float speed)
    {
        if (animatorStatesData == null) return;
        animatorStatesData.animator.SetFloat(AnimatorStatesData.DANCE_SPEED_PARAM_HASH, speed);
    }
    
    /// <summary>
    /// Meant to be called once per frame; hipsRotation may be omitted.
    /// </summary>
    public static void UpdateData(
        AnimatorStatesData animatorStatesData,
        bool isSpeaking,
        Vector3 hipsPositionXZ,
        Quaternion hipsRotation = default)
    {
        if (animatorStatesData == null) return;

        // default(Quaternion) is all zeros, not a valid rotation, so an omitted rotation is
        // treated as identity.
        if (hipsRotation.Equals(default(Quaternion)))
        {
            hipsRotation = Quaternion.identity;
        }

        animatorStatesData.currentHipsPositionXZ = hipsPositionXZ;
        animatorStatesData.currentHipsRotation = hipsRotation;

        // The first pose received becomes the idle anchor that NearCenter distances and angles are
        // measured from.
        if (!animatorStatesData.idleAnchorCaptured)
        {
            animatorStatesData.idleAnchorXZ = hipsPositionXZ;
            animatorStatesData.idleAnchorRotation = hipsRotation;
            animatorStatesData.idleAnchorCaptured = true;
        }

        // Flags raised by events since the previous call are published here for one update and
        // then cleared, so readers see each change exactly once per UpdateData.
        animatorStatesData.activeParamsChanged = animatorStatesData.internalActiveParamsChanged;
        animatorStatesData.internalActiveParamsChanged = false;

        animatorStatesData.currentStatesChanged = animatorStatesData.internalCurrentStatesChanged;
        animatorStatesData.internalCurrentStatesChanged = false;

        // NearCenter is computed first so that CheckRequestedBoolParams sees this frame's value.
        UpdateNearCenterParameter(animatorStatesData);
        UpdateSpeakingState(animatorStatesData, isSpeaking);
        CheckRequestedBoolParams(animatorStatesData);
        UpdateCanLookAtCamera(animatorStatesData);
    }

    /// <summary>
    /// nearCenter is true when the hips are near the anchor, or when a pending far switch has
    /// waited long enough. Example: a switch requested at Time.time 10 with a 2.5 s wait forces
    /// true from 12.5 on. It stays forced while far, because the timer resets only when the hips
    /// are near again or all parameters are reset.
    /// </summary>
    public static void UpdateNearCenterParameter(AnimatorStatesData animatorStatesData)
    {
        var nearCenter = IsNearCenter(animatorStatesData);

        if (nearCenter)
        {
            animatorStatesData.farSwitchRequestTime = -1f;
        }

        var switchDeadlineReached = animatorStatesData.farSwitchRequestTime >= 0f &&
            Time.time - animatorStatesData.farSwitchRequestTime >= animatorStatesData.nearCenterMaxWaitSeconds;

        animatorStatesData.nearCenter = nearCenter || switchDeadlineReached;

        if (animatorStatesData.hasNearCenterParam)
        {
            animatorStatesData.animator.SetBool(AnimatorStatesData.NEAR_CENTER_PARAM_HASH, animatorStatesData.nearCenter);
        }
    }

    /// <summary>
    /// Until an anchor exists the character counts as near. Otherwise both a distance test and a
    /// rotation test must pass.
    /// </summary>
    private static bool IsNearCenter(AnimatorStatesData animatorStatesData)
    {
        if (!animatorStatesData.idleAnchorCaptured) return true;

        // The whole Vector3 difference is used, so any Y the caller passes also counts toward the
        // distance.
        var deltaXZ = animatorStatesData.currentHipsPositionXZ - animatorStatesData.idleAnchorXZ;
        var distance = animatorStatesData.nearCenterDistance;

        // Squared lengths avoid a square root. With a distance of 0.4 the limit is 0.16, so a
        // delta of (0.3, 0, 0.3), which has a squared length of 0.18, is far.
        if (deltaXZ.sqrMagnitude > distance * distance) return false;

        var currentRotation = animatorStatesData.currentHipsRotation;
        var anchorRotation = animatorStatesData.idleAnchorRotation;

        // Quaternion.Angle gives degrees, compared with nearCenterMaxRotationDegrees (25 by
        // default).
        var angle = Quaternion.Angle(currentRotation, anchorRotation);

        return angle <= animatorStatesData.nearCenterMaxRotationDegrees;
    }

    /// <summary>
    /// Acts only when the value changes, so staying in the speaking state does not re-request the
    /// parameter each frame and restart its auto-reset window.
    /// </summary>
    private static void UpdateSpeakingState(AnimatorStatesData animatorStatesData, bool isSpeaking)
    {
        if (isSpeaking != animatorStatesData.isSpeaking)
        {
            animatorStatesData.isSpeaking = isSpeaking;

            if (animatorStatesData.isSpeaking)
            {
                ActivateAnimatorParameter(animatorStatesData, AnimatorStatesData.SPEAKING_ID);
            }
            else
            {
                DeactivateAnimatorParameter(animatorStatesData, AnimatorStatesData.SPEAKING_ID);
            }
        }
    }

    /// <summary>
    /// Expires auto-reset parameters whose linked state was never reached. Each request is decided
    /// once, after a three-frame grace period. If its state is playing, the parameter stays true;
    /// if not, it is set false. In both cases the request stops being tracked.
    /// </summary>
    private static void CheckRequestedBoolParams(AnimatorStatesData animatorStatesData)
    {
        if (animatorStatesData.requestedBoolParams.Count <= 0) return;

        // Don't check if NearCenter is false (animations will stop/go to idle)
        if (!animatorStatesData.nearCenter)
        {
            // Reset the frame counters so we don't immediately reset params when nearCenter becomes true
            foreach (var paramId in animatorStatesData.requestedBoolParams)
            {
                // Refreshing the request frame restarts the grace period, so checks resume three
                // frames after NearCenter turns true.
                animatorStatesData.requestedBoolParamFrames[paramId] = Time.frameCount;
            }
            return;
        }

        animatorStatesData.checkedRequestedBoolParams.Clear();

        // Check only params requested at least 3 frames ago to avoid false negatives
        foreach (var paramId in animatorStatesData.requestedBoolParams)
        {
            // A request without a recorded frame is checked at once. Example: a request made at
            // frame 100 is first checked at frame 103.
            if (!animatorStatesData.requestedBoolParamFrames.TryGetValue(paramId, out var requestFrame) ||
                Time.frameCount - requestFrame >= 3)
            {
                var boolParam = animatorStatesData.boolParamIdToParam[paramId];

                // If param has a stateId and it's currently playing, keep it active
                if (!string.IsNullOrEmpty(boolParam.stateId) && animatorStatesData.currentPlayingStates.Contains(boolParam.stateId))
                {
                    animatorStatesData.checkedRequestedBoolParams.Add(paramId);
                    continue;
                }

                // Otherwise reset it
                SetAnimatorParameter(animatorStatesData, paramId, false);
                animatorStatesData.checkedRequestedBoolParams.Add(paramId);
            }
        }

        // Removal happens after the loop because the set cannot change while it is being
        // enumerated.
        foreach (var paramId in animatorStatesData.checkedRequestedBoolParams)
        {
            animatorStatesData.requestedBoolParams.Remove(paramId);
            animatorStatesData.requestedBoolParamFrames.Remove(paramId);
        }

        animatorStatesData.checkedRequestedBoolParams.Clear();
    }

    private static bool HasBoolParam(AnimatorStatesData animatorStatesData, string id)
    {
        if (animatorStatesData == null) return false;

        return animatorStatesData.boolParamIdToHash.ContainsKey(id);
    }

    /// <summary>
    /// Ids that Init did not register are ignored. Only params with autoResetIfStateNotReached are
    /// tracked for expiry.
    /// </summary>
    public static void ActivateAnimatorParameter(AnimatorStatesData animatorStatesData, string paramId)
    {
        if (!HasBoolParam(animatorStatesData, paramId)) return;

        if (animatorStatesData.boolParamIdToParam[paramId].autoResetIfStateNotReached)
        {
            animatorStatesData.requestedBoolParams.Add(paramId);
            animatorStatesData.requestedBoolParamFrames[paramId] = Time.frameCount;
        }

        SetAnimatorParameter(animatorStatesData, paramId, true);
    }

    /// <summary>
    /// Also stops any pending expiry check, so a later CheckRequestedBoolParams leaves this param
    /// alone.
    /// </summary>
    public static void DeactivateAnimatorParameter(AnimatorStatesData animatorStatesData, string paramId)
    {
        if (!HasBoolParam(animatorStatesData, paramId)) return;

        SetAnimatorParameter(animatorStatesData, paramId, false);
        animatorStatesData.requestedBoolParams.Remove(paramId);
        animatorStatesData.requestedBoolParamFrames.Remove(paramId);
    }

    /// <summary>
    /// Single point where bool parameters are written; it keeps activeBoolParams and its change
    /// flag in step with the animator.
    /// </summary>
    private static void SetAnimatorParameter(AnimatorStatesData animatorStatesData, string paramId, bool value)
    {
        animatorStatesData.animator.SetBool(animatorStatesData.boolParamIdToHash[paramId], value);

        // This uses the geometric test, not the nearCenter field, so a forced NearCenter does not
        // stop a new timer from starting. The timer is not restarted while one is already pending.
        if (!IsNearCenter(animatorStatesData) && animatorStatesData.farSwitchRequestTime < 0f)
        {
            // Wait at most nearCenterMaxWaitSeconds for the NearCenter condition before forcing a far switch
            animatorStatesData.farSwitchRequestTime = Time.time;
        }

        if (value)
        {
            animatorStatesData.activeBoolParams.Add(paramId);
        }
        else
        {
            animatorStatesData.activeBoolParams.Remove(paramId);
        }

        animatorStatesData.internalActiveParamsChanged = true;
    }

    /// <summary>
    /// Ids that Init did not register are ignored. Leaving a state can also clear its linked bool
    /// param when the entry asks for that.
    /// </summary>
    public static void OnAnimatorStateExit(AnimatorStatesData animatorStatesData, string stateId)
    {
        if (!animatorStatesData.stateIdToState.ContainsKey(stateId)) return;

        animatorStatesData.currentPlayingStates.Remove(stateId);
        animatorStatesData.internalCurrentStatesChanged = true;

        var state = animatorStatesData.stateIdToState[stateId];

        if (state.overrideAIAnimation)
        {
            animatorStatesData.currentPlayingAIOverrideStates.Remove(stateId);
        }

        if (state.overrideAIFaceAnimation)
        {
            animatorStatesData.currentPlayingAIFaceOverrideStates.Remove(stateId);
        }

        // Goes through DeactivateAnimatorParameter, so any pending auto-reset request for that
        // param is dropped as well.
        if (state.resetBoolParamOnExit && !string.IsNullOrEmpty(state.boolParamId))
        {
            DeactivateAnimatorParameter(animatorStatesData, state.boolParamId);
        }
    }

    /// <summary>
    /// Adds the state to the playing set and to any override sets its entry flags; the sets hold
    /// each id once.
    /// </summary>
    public static void OnAnimatorStateEnter(AnimatorStatesData animatorStatesData, string stateId)
    {
        if (!animatorStatesData.stateIdToState.ContainsKey(stateId)) return;

        animatorStatesData.currentPlayingStates.Add(stateId);
        animatorStatesData.internalCurrentStatesChanged = true;

        var state = animatorStatesData.stateIdToState[stateId];

        if (state.overrideAIAnimation)
        {
            animatorStatesData.currentPlayingAIOverrideStates.Add(stateId);
        }

        if (state.overrideAIFaceAnimation)
        {
            animatorStatesData.currentPlayingAIFaceOverrideStates.Add(stateId);
        }
    }

    /// <summary>
    /// Sets every registered param false, then clears all request tracking.
    /// </summary>
    public static void ResetAllAnimatorParameters(AnimatorStatesData animatorStatesData)
    {
        if (animatorStatesData == null) return;

        foreach (var kv in animatorStatesData.boolParamIdToHash)
        {
            SetAnimatorParameter(animatorStatesData, kv.Key, false);
        }

        animatorStatesData.requestedBoolParams.Clear();
        animatorStatesData.requestedBoolParamFrames.Clear();
        animatorStatesData.checkedRequestedBoolParams.Clear();
        // Reset after the loop, because each SetAnimatorParameter call there can start the
        // far-switch timer.
        animatorStatesData.farSwitchRequestTime = -1f;
    }

    public static bool IsCurrentStateOverrideAIAnimation(AnimatorStatesData animatorStatesData)
    {
        if (animatorStatesData == null) return false;

        return animatorStatesData.currentPlayingAIOverrideStates.Count > 0;
    }

    public static bool IsCurrentStateOverrideAIFaceAnimation(AnimatorStatesData animatorStatesData)
    {
        if (animatorStatesData == null) return false;

        return animatorStatesData.currentPlayingAIFaceOverrideStates.Count > 0;
    }
    
    /// <summary>
    /// True only when exactly one logical state, the idle id, is playing.
    /// </summary>
    public static bool IsCurrentStateIdle(AnimatorStatesData animatorStatesData)
    {
        if (animatorStatesData == null) return false;

        return animatorStatesData.currentPlayingStates.Count == 1 &&
               animatorStatesData.currentPlayingStates.Contains(AnimatorStatesData.IDLE_ID);
    }

    /// <summary>
    /// Any playing state that disallows looking at the camera blocks it; with no playing states the
    /// result is true.
    /// </summary>
    private static void UpdateCanLookAtCamera(AnimatorStatesData animatorStatesData)
    {
        foreach (var stateId in animatorStatesData.currentPlayingStates)
        {
            if (!animatorStatesData.stateIdToState[stateId].canLookAtCamera)
            {
                animatorStatesData.canLookAtCamera = false;
                return;
            }
        }

        animatorStatesData.canLookAtCamera = true;
    }
}
