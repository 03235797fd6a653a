using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

[CreateAssetMenu(menuName = "Configs/OutfitCollection", fileName = "OutfitCollection", order = 1)]
public class OutfitCollection : ScriptableObject
{
    public List<AssetReferenceGameObject> outfits = new();
    public List<string> outfitsIds = new();
    public List<AssetReferenceGameObject> hairs = new();
    public List<string> hairsIds = new();
}
