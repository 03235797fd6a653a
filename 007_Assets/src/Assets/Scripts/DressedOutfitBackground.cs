/*
 * Pairs an outfit background asset with a nullable scene background id.
 */
using System;
using UnityEngine;

[Serializable]
public class DressedOutfitBackground
{
    public DressedOutfitBackground(OutfitBackground outfitBackground)
    {
        this.outfitBackground = outfitBackground;
    }

    public OutfitBackground outfitBackground;
    public SceneBackgroundsData.BackgroundID? backgroundID;
}
