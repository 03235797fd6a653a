/*
 * Forwards enter and exit notices to AnimatorStatesController with the AnimatorStatesData assigned
 * on this component; transition-to-exit notices are ignored.
 */
using UnityEngine;

public class AnimatorStateTracker : MonoBehaviour, IAnimatorStateListener
{
    public AnimatorStatesData animatorStatesData;

    public void OnStateExit(string stateId)
    {
        AnimatorStatesController.OnAnimatorStateExit(animatorStatesData, stateId);
    }

    public void OnStateEnter(string stateId)
    {
        AnimatorStatesController.OnAnimatorStateEnter(animatorStatesData, stateId);
    }

    public void OnTransitionToExitStarted(string stateId)
    {
        
    }
}
