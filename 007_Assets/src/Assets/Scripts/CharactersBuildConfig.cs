/*
 * Asset listing scene build entries, each with an id, a scene path and an Addressables reference;
 * IsSceneId reports whether any entry has the given id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Serialization;

[CreateAssetMenu (fileName = "CharactersBuildConfig", menuName = "Configs/CharactersBuildConfig", order = 1)]
public class CharactersBuildConfig : ScriptableObject
{
    [Serializable]
    public struct SceneBuildData
    {
        public string id;
        public string scenePath;
        public AssetReference sceneRef;
    }
    /// <summary>
    /// FormerlySerializedAs keeps entries that assets saved under the old field name "data".
    /// </summary>
    [FormerlySerializedAs("data")] public List<SceneBuildData> scenes = new();
    
    public bool IsSceneId(string id)
    {
        return scenes.Exists((s) => s.id == id);
    }
}
