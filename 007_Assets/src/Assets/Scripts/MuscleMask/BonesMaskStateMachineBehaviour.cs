/*
 * Writes the per-bone weights of an animator state's bone mask into the shared
 * aiJobData.boneWeights. The writes happen on state enter, update and exit, and during transitions
 * they are blended by transition progress.
 */
using System.Collections.Generic;
using UnityEngine;

public class BonesMaskStateMachineBehaviour : StateMachineBehaviour
{
	public List<bool> boneSelected = new List<bool>();

	public List<float> boneWeights = new List<float>();

	public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		Debug.Log($"OnStateEnter {stateInfo.fullPathHash}");
		UpdateBoneWeights(animator, stateInfo, layerIndex);
	}

	public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		UpdateBoneWeights(animator, stateInfo, layerIndex);
	}

	public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		UpdateBoneWeights(animator, stateInfo, layerIndex);
	}

	public override void OnStateMove(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
	}

	private void UpdateBoneWeights(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		// Does nothing until the scene loop exists and its scene data is initialized.
		if (SceneLoop.INSTANCE == null) return;
		if (!SceneLoop.INSTANCE.sceneData.inited) return;
		var characterData = SceneLoop.INSTANCE.sceneData.characterData;

		var state = animator.GetCurrentAnimatorStateInfo(layerIndex);
		var isState = state.fullPathHash == stateInfo.fullPathHash;

		// The array is reset whenever this state is current, so values from the previous update
		// are not stacked.
		if (isState)
		{
			// Reset current bone's weights
			characterData.animationData.aiJobData.ResetBoneWeights();
		}

		var isInTransition = animator.IsInTransition(layerIndex);

		var boneWeightsArray = characterData.animationData.aiJobData.boneWeights;

		if (!isInTransition)
		{
			// Reaching here outside a transition means another state is current, so this mask is
			// cleared.
			if (!isState)
			{
				// The state was left (OnStateExit): its mask goes with it
				characterData.animationData.aiJobData.ResetBoneWeights();
				return;
			}
			// Ordinary case - assign all bone's weight by its boneSelected.weight
			for (int i = 0; i < boneWeightsArray.Length; i++)
			{
				// A selected bone with weight 0.8 gets 0.2; bones that are not selected keep 1.
				// boneSelected and boneWeights need at least as many entries as the array.
				boneWeightsArray[i] = boneSelected[i] ? (1f - boneWeights[i]) : 1f;
			}
		}
		else
		{
			var nextState = animator.GetNextAnimatorStateInfo(layerIndex);
			var nextHash = stateInfo.fullPathHash == nextState.fullPathHash;
			var transitionInfo = animator.GetAnimatorTransitionInfo(layerIndex);
			var normalizedTime = transitionInfo.normalizedTime;
			var lerp = 0f;
			// An outgoing state fades as 1 - t and an incoming state rises as t.
			if (isState)
			{
				lerp = 1f - normalizedTime;
			}

			if (nextHash)
			{
				lerp = normalizedTime;
			}

			for (int i = 0; i < boneWeightsArray.Length; i++)
			{
				// for blending the ordinary weight and this weight
				var thisWeight = boneSelected[i] ? (1f - boneWeights[i]) : 1f;

				// Subtracts this state's reduction scaled by its share; for example, a selected
				// bone weight of 0.8 at t = 0.25 as the outgoing state removes 0.8 * 0.75 = 0.6.
				boneWeightsArray[i] -= (1f - thisWeight) * lerp;
			}
		}
	}
}
