using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;

/// <summary>Characters the render app can load: the Addressables prefab and the URP renderer of each.</summary>
[CreateAssetMenu(menuName = "Configs/CharacterPrefabsCollection", fileName = "CharacterPrefabsCollection")]
public sealed class CharacterPrefabsCollection : ScriptableObject
{
    [Serializable]
    public class CharacterPrefab
    {
        public string characterId;
        public AssetReferenceGameObject prefab;
        /// Index into the URP asset's renderer list.
        public int rendererIndex;
    }

    public List<CharacterPrefab> characters = new List<CharacterPrefab>();

    public async Task<GameObject> LoadCharacterAsset(string characterId)
    {
        return await Addressables.LoadAssetAsync<GameObject>(Find(characterId).prefab).Task;
    }

    public int GetRenderer(string characterId)
    {
        return Find(characterId).rendererIndex;
    }

    private CharacterPrefab Find(string characterId)
    {
        foreach (CharacterPrefab character in characters)
        {
            if (character.characterId == characterId)
            {
                return character;
            }
        }

        throw new ArgumentException($"Unknown character id '{characterId}'");
    }
}
