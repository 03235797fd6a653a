/*
 * While enabled, sets the boneWeights entry of each listed bone to zero and switches the animator
 * on. Disabling restores all weights through ResetBoneWeights and switches the animator off.
 */
using System.Collections.Generic;
using UnityEngine;

public class SkipBones : MonoBehaviour
{
    public CharacterData characterData;
    public Animator animator;

    public List<BoneTypeObtebex> skipBones = new List<BoneTypeObtebex>();

    public void OnEnable()
    {
        var boneWeights = characterData.animationData.aiJobData.boneWeights;

        foreach (var bone in skipBones)
        {
            // The enum value is used directly as the array index.
            boneWeights[(int)bone] = 0f;
        }

        if (animator != null)
            animator.enabled = true;
    }

    public void OnDisable()
    {
        characterData.animationData.aiJobData.ResetBoneWeights();

        if (animator != null)
            animator.enabled = false;
    }
}
