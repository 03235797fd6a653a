/*
 * Gives a background asset an id from OutfitIdUtils and exposes it through IHasOutfitID.
 */
using UnityEngine;

public class OutfitBackground : MonoBehaviour, IHasOutfitID
{
    [HideInInspector]
    public string id = OutfitIdUtils.GetNewId();
    public CharacterBackgroundBase background;
    
    public string GetId() => id;
}
