/*
 * Holds a scene's effect setup and runtime state: the serialized id-to-GameObject entries, the
 * recorded effect timestamps used for review replay, and the review mode data. It also holds the
 * player lookups and active-effect lists that SceneEffectsController builds and refreshes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Playables;

public class EffectsData : MonoBehaviour
{
    public string changeClothEffectId;

    [Serializable]
    public struct EffectEntry
    {
        public string id;
        public GameObject effect;
    }

    public List<EffectEntry> effectsEntries = new ();
    public readonly List<EffectTimestamp> effectTimestamps = new ();
    public bool activeEffectsChanged;
    [HideInInspector]
    public int lastPlaybackFrameIndex = -1;
    public ReviewModeData reviewModeData = new ();
    
    // Runtime fields built in SceneEffectsController.InitEffects
    public Dictionary<string, IEffectPlayer> idToEffectPlayer = new ();
    public Dictionary<IEffectPlayer, IEffectPlayer.EffectPlayerData> playerToData = new ();
    public List<string> activeAnimatorEffects = new();
    public List<string> otherActiveEffects = new();
    
    public struct EffectTimestamp
    {
        public int frame;
        public string effectId;
        /// <summary>
        /// Left null for particle effects, whose timestamps carry only the frame and id.
        /// </summary>
        public PlayableDirector playableDirector;
    }
}
