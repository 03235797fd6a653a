/*
 * Sets the weight of the animator layer this behaviour sits on from two things: the selected
 * outfit and which Base Layer state plays. While the outfit id is not listed, the weight is zero.
 * Otherwise a phase follows a target derived from Base Layer states, moving at a rate capped by
 * minWeightChangeSeconds. The weight is that phase eased by SmoothStep. Non-looping inactive
 * states raise the target early near their end.
 */
using UnityEngine;

public class OutfitLayerWeightBehaviour : StateMachineBehaviour
{
    [Tooltip("Outfit ids (OutfitCollection.outfitsIds) for which the layer is used")]
    public string[] outfitIds;

    [Tooltip("Base Layer states in which the layer is active")]
    public string[] activeStates;

    [Tooltip("For non-looping inactive Base Layer states: from this normalized time (0-1) the layer weight starts growing to 1, before the transition out of the state begins")]
    [Range(0.5f, 1f)]
    public float raiseStartNormalizedTime = 0.75f;

    [Tooltip("Minimum time for the layer weight to go from 1 to 0 or back, whatever the Base Layer transition duration is. 0 = no limit")]
    [Min(0f)]
    public float minWeightChangeSeconds = 0.5f;

    private AnimatorOutfitState outfitState;
    /// <summary>
    /// Linear progress toward the target weight, kept between updates.
    /// </summary>
    private float weightPhase;

    public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // Fetched lazily and retried on every update while the component is missing.
        if (outfitState == null)
        {
            animator.TryGetComponent(out outfitState);
        }

        // Turning the layer off is immediate and resets the phase, so the next raise starts from
        // zero.
        if (!IsOutfitSelected())
        {
            weightPhase = 0f;
            animator.SetLayerWeight(layerIndex, 0f);
            return;
        }

        var target = GetBaseLayerStateWeight(animator);

        if (minWeightChangeSeconds <= 0f)
        {
            weightPhase = target;
        }
        else
        {
            // Moves at 1/minWeightChangeSeconds per second; with 0.5 s, a full change from 0 to 1
            // takes half a second.
            weightPhase = Mathf.MoveTowards(weightPhase, target, Time.deltaTime / minWeightChangeSeconds);
        }

        // SmoothStep eases both ends of the change. A phase of 0.5 gives a weight of 0.5, and a
        // phase of 0.25 gives about 0.16.
        animator.SetLayerWeight(layerIndex, Mathf.SmoothStep(0f, 1f, weightPhase));
    }

    private bool IsOutfitSelected()
    {
        if (outfitState == null || outfitIds == null) return false;

        for (var i = 0; i < outfitIds.Length; i++)
        {
            if (outfitIds[i] == outfitState.outfitId) return true;
        }

        return false;
    }

    /// <summary>
    /// Uses layer 0 as the Base Layer. It returns 1 for an active state, 0 for an inactive one, a
    /// blend between the two during a transition, and the early raise where it applies.
    /// </summary>
    private float GetBaseLayerStateWeight(Animator animator)
    {
        var currentInfo = animator.GetCurrentAnimatorStateInfo(0);
        var current = IsActiveState(currentInfo) ? 1f : 0f;

        if (!animator.IsInTransition(0))
        {
            return Mathf.Max(current, GetEarlyRaiseWeight(currentInfo));
        }

        var next = IsActiveState(animator.GetNextAnimatorStateInfo(0)) ? 1f : 0f;
        // Example: inactive to active at transition time 0.4 gives 0.4.
        var interpolated = Mathf.Lerp(current, next, animator.GetAnimatorTransitionInfo(0).normalizedTime);

        // When heading to an inactive state, no early raise is applied, so the weight falls with
        // the transition.
        if (next < 1f) return interpolated;

        // Keeps a weight already raised before the transition began from dropping back to the
        // transition's lower value.
        return Mathf.Max(interpolated, GetEarlyRaiseWeight(currentInfo));
    }

    private float GetEarlyRaiseWeight(AnimatorStateInfo currentInfo)
    {
        // Example: with a start of 0.75, a normalized time of 0.9 gives 0.6, and times past 1 stay
        // at 1.
        if (currentInfo.loop || IsActiveState(currentInfo)) return 0f;

        return Mathf.Clamp01(Mathf.InverseLerp(raiseStartNormalizedTime, 1f, currentInfo.normalizedTime));
    }

    private bool IsActiveState(AnimatorStateInfo info)
    {
        if (activeStates == null) return false;

        for (var i = 0; i < activeStates.Length; i++)
        {
            var state = activeStates[i];
            if (string.IsNullOrEmpty(state)) continue;

            // Accepts either the short state name or its full path under "Base Layer".
            if (info.IsName(state) || info.IsName("Base Layer." + state)) return true;
        }

        return false;
    }
}
