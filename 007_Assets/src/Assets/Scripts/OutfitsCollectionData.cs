using System;
using UnityEngine;

public class OutfitsCollectionData : MonoBehaviour
{
    public OutfitCollection outfitCollection;
    [NonSerialized] public IdToAssetStorage assetStorage;
}
