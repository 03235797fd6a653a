/*
 * On entering an animator state, asks the inertialization job to blend if character data and job
 * data exist, layer 0 is not in a timed transition, and the history holds at least two frames.
 */
using UnityEngine;

public class InertializationStateEnterReceiver : MonoBehaviour, IAnimatorStateListener {
    public CharacterData characterData;
    public void OnStateEnter(string stateId) {
        if (characterData == null) {
            return;
        }
        var job = characterData.animationData.aiJobData.inertializationJobData;
        if (job == null) {
            return;
        }
        var transition = characterData.animationData.animator.GetAnimatorTransitionInfo(0);
        // A transition with nonzero duration already blends, so only instant state switches raise
        // the request.
        if (transition.duration > 0) {
            return;
        }

        if (job.historyLength.Value < 2) {
            // 历史长度<2, 可能造成惯性漂移
            return;
        }

        // Only sets the flag; nothing here clears it.
        job.requestInertialization.Value = true;
    }

    public void OnStateExit(string stateId) {
    }

    public void OnTransitionToExitStarted(string stateId) {
    }
}
