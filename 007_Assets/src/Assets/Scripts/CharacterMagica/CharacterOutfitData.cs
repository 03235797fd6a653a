/*
 * Holds one character's outfit state: its root bone, its per-character render controller, a feet
 * rest pose, the dressed cloth and hair, and lists of review timestamps for each. The base class
 * reaches the render controller through a by-reference property. Callers choose the cloth or hair
 * slot with an OutfitType.
 */
using System;
using System.Collections.Generic;
using MagicaCloth2;
using Plugins.AnimeShader.Runtime;
using UnityEngine;

public class CharacterOutfitData : AnimeControllerConvertibleBase
{
    public static float MAX_LOADING_TIME = 10f; // Maximum time to wait for character load

    public Transform rootBone;
    
    public Transform root => transform;
    
    public AnimePerCharacterRenderController animeRenderController;
    /// <summary>
    /// Returns a ref to the field, so the base class can read or replace the serialized controller
    /// in place.
    /// </summary>
    public override ref AnimePerCharacterRenderController AnimeRenderController => ref animeRenderController;

    public FeetRestPose feetRestPose = new FeetRestPose();
    
    // Timestamp is a frame in the timeline
    public List<OutfitReviewTimestamp> clothReviewTimestamps = new List<OutfitReviewTimestamp>();
    public List<OutfitReviewTimestamp> hairReviewTimestamps = new List<OutfitReviewTimestamp>();

    public DressedOutfit dressedOutfit;
    public DressedOutfit dressedHair;
    
    public string clothIdToSetFromTimeline;
    
    [ColorUsage(true, true)]
    public Color hairColor;

    public  DressedOutfit GetDressedOutfit(OutfitType outfitType)
    {
        // Only CLOTH and HAIR map to a slot; any other OutfitType value throws
        // ArgumentOutOfRangeException.
        return outfitType switch
        {
            OutfitType.CLOTH => dressedOutfit,
            OutfitType.HAIR => dressedHair,
            _ => throw new ArgumentOutOfRangeException(nameof(outfitType), outfitType, null)
        };
    }

    public bool IsDressedOutfitNull()
    {
        // True when no cloth DressedOutfit is assigned or it has no outfit; the hair slot is not
        // checked.
        return dressedOutfit == null || dressedOutfit.outfit == null;
    }
    
    /// <summary>
    /// Immutable pairing of an outfit and its colour with the timeline frame where it is reviewed.
    /// </summary>
    public readonly struct OutfitReviewTimestamp
    {
        public readonly int reviewFrame;
        public readonly Outfit outfit;
        public readonly Color color;
        
        
        public OutfitReviewTimestamp(Outfit outfit, Color color, int reviewFrame)
        {
            this.outfit = outfit;
            this.reviewFrame = reviewFrame;
            this.color = color;
        }
    }
}
