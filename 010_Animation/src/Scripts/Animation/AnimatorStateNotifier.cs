/*
 * Reports logical animation state changes on an Animator layer to the components on the animator's
 * object that implement IAnimatorStateListener. Several animator states can share one stateId, so
 * a crossfade between two of them sends neither an exit nor an enter. Each entered state records
 * its full-path hash in a static map that every notifier shares. A notifier uses that map to tell
 * whether the state being left or entered has its own id, and a hash is known only after its state
 * has been entered once.
 */
using System.Collections.Generic;
using UnityEngine;

public class AnimatorStateNotifier : StateMachineBehaviour
{
    /// <summary>
    /// Logical id sent to listeners; animator states with equal ids count as one state.
    /// </summary>
    [SerializeField]
    private string stateId;

    private readonly List<IAnimatorStateListener> receivers = new List<IAnimatorStateListener>();
    /// <summary>
    /// Set once the transition-to-exit notice has gone out, so it is sent at most once per entry;
    /// cleared again on enter.
    /// </summary>
    private bool transitionToExitNotified;

    private static readonly Dictionary<int, string> FULLPATHHASH_TO_STATEID = new Dictionary<int, string>();

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateEnter(animator, stateInfo, layerIndex);

        // Recorded before the crossfade check, so that later notifiers on this layer can recognise
        // this state by its hash.
        FULLPATHHASH_TO_STATEID[stateInfo.fullPathHash] = this.stateId;

        transitionToExitNotified = false;

        // Skip if entering due to a crossfade between clips both belonging to this same state
        if (animator.IsInTransition(layerIndex))
        {
            // During a transition the current info is the outgoing state; if that is a different
            // state with the same id, this entry continues that logical state and nothing is sent.
            var currentInfo = animator.GetCurrentAnimatorStateInfo(layerIndex);

            if (currentInfo.fullPathHash != stateInfo.fullPathHash &&
                FULLPATHHASH_TO_STATEID.TryGetValue(currentInfo.fullPathHash, out var currentStateId) &&
                currentStateId.Equals(this.stateId))
            {
                return;
            }
        }

        // Fills the reused list with listener components, avoiding a new list per call; it is
        // cleared afterwards so no component references stay held between callbacks.
        animator.GetComponents(receivers);

        foreach (var receiver in receivers)
        {
            receiver.OnStateEnter(this.stateId);
        }

        receivers.Clear();
    }

    public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateUpdate(animator, stateInfo, layerIndex);

        if (transitionToExitNotified)
            return;

        if (!animator.IsInTransition(layerIndex))
            return;

        var nextInfo = animator.GetNextAnimatorStateInfo(layerIndex);

        // A transition that re-enters this same state is not an exit.
        if (nextInfo.fullPathHash == stateInfo.fullPathHash)
            return;

        // An unknown hash means the target has never been entered; the flag stays clear, so a
        // later update can still send the notice.
        if (!FULLPATHHASH_TO_STATEID.TryGetValue(nextInfo.fullPathHash, out var nextStateId))
            return;

        if (nextStateId.Equals(this.stateId))
            return;

        transitionToExitNotified = true;

        animator.GetComponents(receivers);

        foreach (var receiver in receivers)
        {
            receiver.OnTransitionToExitStarted(this.stateId);
        }

        receivers.Clear();
    }

    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateExit(animator, stateInfo, layerIndex);

        // Skip if the exit is due to a crossfade between two clips both belonging to this same state
        if (HasActiveStateWithSameId(animator, stateInfo, layerIndex))
            return;

        animator.GetComponents(receivers);

        foreach (var receiver in receivers)
        {
            receiver.OnStateExit(this.stateId);
        }

        receivers.Clear();
    }

    /// <summary>
    /// True if the layer is already playing or transitioning to another state with the same id.
    /// </summary>
    private bool HasActiveStateWithSameId(Animator animator, AnimatorStateInfo exitingState, int layerIndex)
    {
        // The current info differs from the exiting state once the layer has already moved on, for
        // example when the crossfade has finished.
        var currentInfo = animator.GetCurrentAnimatorStateInfo(layerIndex);

        if (currentInfo.fullPathHash != exitingState.fullPathHash &&
            FULLPATHHASH_TO_STATEID.TryGetValue(currentInfo.fullPathHash, out var currentStateId) && currentStateId.Equals(stateId))
        {
            return true;
        }

        if (animator.IsInTransition(layerIndex))
        {
            var nextInfo = animator.GetNextAnimatorStateInfo(layerIndex);

            if (nextInfo.fullPathHash != exitingState.fullPathHash &&
                FULLPATHHASH_TO_STATEID.TryGetValue(nextInfo.fullPathHash, out var pendingStateId) && pendingStateId.Equals(stateId))
            {
                return true;
            }
        }

        return false;
    }
}
