/*
 * Holds the selected outfit id that OutfitLayerWeightBehaviour reads from the animator's object.
 */
using UnityEngine;

public class AnimatorOutfitState : MonoBehaviour
{
    public string outfitId;
}
