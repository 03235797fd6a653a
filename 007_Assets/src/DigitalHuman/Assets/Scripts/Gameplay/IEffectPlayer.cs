/*
 * Contract for effect players: Play starts an effect by id, and UpdateData fills an
 * EffectPlayerData with the current active set and a changed flag.
 */
using System.Collections.Generic;
using UnityEngine;

public interface IEffectPlayer
{
    void Play(string effectId, bool writeForReviewMode);
    
    void UpdateData(EffectPlayerData data, ReviewModeData reviewModeData);
    
    public class EffectPlayerData
    {
        public bool changed;
        public HashSet<string> activeEffects = new ();
    }
}
