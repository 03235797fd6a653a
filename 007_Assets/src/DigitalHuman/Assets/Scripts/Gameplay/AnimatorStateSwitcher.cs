/*
 * Effect player that turns effect ids into animator bool parameters. An id starting with stop_
 * switches its parameter off, and any other id switches it on. UpdateData reports the active
 * parameters and the change flag kept in AnimatorStatesData.
 */
using UnityEngine;

public class AnimatorStateSwitcher : MonoBehaviour, IEffectPlayer
{
    public AnimatorStatesData animatorStatesData;

    public void Play(string effectId, bool writeForReviewMode)
    {
        if (effectId.StartsWith("stop_"))
        {
            // Drops the five-character prefix, so stop_wave deactivates the parameter for wave.
            effectId = effectId[5..];
            AnimatorStatesController.DeactivateAnimatorParameter(animatorStatesData, effectId);
            return;
        }
        AnimatorStatesController.ActivateAnimatorParameter(animatorStatesData, effectId);
    }

    public void UpdateData(IEffectPlayer.EffectPlayerData data, ReviewModeData reviewModeData)
    {
        data.changed = animatorStatesData.activeParamsChanged;
        data.activeEffects = animatorStatesData.activeBoolParams;
    }
}
