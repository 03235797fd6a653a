/*
 * Picks the target weight for a character's animator controller node: 0 when the node is absent,
 * otherwise a manual value or 0 or 1.
 */
using UnityEngine;
using TalkingHead.Plugin;
using BodyBufferState = CharacterAnimationData.CharacterAnimationBufferState;

public class AnimatorNodeTargetWeightController : MonoBehaviour, IAnimatorNodeTargetWeightController
{
    [SerializeField] private bool manualControl = false;

    [SerializeField, Range(0f, 1f)]
    private float manualAnimatorTargetWeight;
    
    public float GetTargetWeight(CharacterData characterData)
    {
        if (!characterData.animationData.hasAnimatorControllerNode)
            return 0f;

        // The manual value applies only when the character has an animator controller node.
        if (manualControl)
            return manualAnimatorTargetWeight;

        var animationData = characterData.animationData;

        // In the IDLE body buffer state, the result is 1, except 0 when the animator is in its
        // default idle state and the current generation chain is in ERROR. Outside IDLE, the
        // result is 1 only when the current animator state overrides AI animation.
        if (animationData.bodyBufferState == BodyBufferState.IDLE)
        {
            bool isDefaultIdleState = AnimatorStatesController.IsCurrentStateIdle(animationData.animatorStatesData);

            if (isDefaultIdleState && AnimationConversationController.DATA != null &&
                AnimationConversationController.DATA.currentGenerationChain.State == GenerateChainState.ERROR)
            {
                return 0f;
            }
            return 1f;
        }

        if (AnimatorStatesController.IsCurrentStateOverrideAIAnimation(animationData.animatorStatesData))
            return 1f;

        return 0f;
    }
}
