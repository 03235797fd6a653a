/*
 * Holds the effect id that SceneEffectsController.StartIntro looks up on the SceneData object and
 * plays.
 */
using UnityEngine;

public class IntroCharacterEffect : MonoBehaviour
{
    public int effectIndex;
    public string effectId;
}
