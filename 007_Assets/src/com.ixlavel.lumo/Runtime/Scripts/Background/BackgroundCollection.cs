/*
 * Asset, created from the Lumo create menu, that keeps addressable background prefab references
 * beside a separate list of string ids.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

[CreateAssetMenu(menuName = "Lumo/BackgroundCollection", fileName = "BackgroundCollection", order = 1)]
public class BackgroundCollection : ScriptableObject
{
    public List<AssetReferenceGameObject> backgrounds = new();
    public List<string> backgroundIds = new();
}
