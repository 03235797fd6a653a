/*
 * Holds a scene's last-sent visual state on a component, plus one static serializable snapshot
 * that is turned into JSON. The prev fields are values the controller compares against each frame
 * to detect face and body changes.
 */
using System.Collections.Generic;
using UnityEngine;

public class SceneVisualStateData : MonoBehaviour
{
    /// <summary>
    /// Shared JSON snapshot of key scene data.
    /// ATTENTION: When this class changed - dependencies must be updated too!!!
    /// </summary>
    [System.Serializable]
    public class SceneVisualState
    {
        public List<string> activeAnimatorEffects;
        public List<string> otherActiveEffects;
        public List<string> activeBodyAnimationStates;
        public List<string> activeFaceAnimationStates;
        public bool isGenerationRunning;
        public string generationType;
        public bool isSpeaking;
        public bool isReviewMode;
        public string outfitId;
    }

    /// <summary>
    /// One shared instance written by WriteSnapshot; its list fields alias the lists of whichever
    /// component wrote to it last.
    /// </summary>
    public static readonly SceneVisualState SNAPSHOT = new SceneVisualState();

    public List<string> activeAnimatorEffects = new List<string>();
    public List<string> otherActiveEffects = new List<string>();
    public List<string> activeBodyAnimationStates = new List<string>();
    public List<string> activeFaceAnimationStates = new List<string>();
    public bool isGenerationRunning;
    public GenerationChainType generationType;
    public bool isSpeaking;
    public bool isReviewMode;
    public string outfitId = string.Empty;

    /// <summary>
    /// Starts at 0, so the first body check compares against a node weight of 0.
    /// </summary>
    public float prevAnimatorNodeWeight;
    public float prevCurrentAIBlendShapeWeight;
    public CharacterAnimationData.CharacterAnimationBufferState prevFaceBufferState;
    public CharacterAnimationData.CharacterAnimationBufferState prevBodyBufferState;
}
