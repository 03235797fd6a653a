/*
 * Each frame, moves every listed target transform onto the position of the character bone picked
 * by its bone type. Bones are read from the scene's character animation data, and nothing moves
 * while the scene or character data is missing.
 */
using System.Collections.Generic;
using UnityEngine;

public class CharacterBonesTracker : MonoBehaviour
{
    public SceneData sceneData;
    public List<BoneTarget> boneTargets = new List<BoneTarget>();
    public Dictionary<BoneTypeObtebex, int> boneTypeToIndex;

    [System.Serializable]
    public class BoneTarget
    {
        public BoneTypeObtebex boneType;
        public Transform target;
    }

    public void Update()
    {
        UpdatePositions();
    }
    
    public void UpdatePositions()
    {
        if (sceneData == null)
            return;

        CharacterData characterData = sceneData.characterData;
        if (characterData == null)
            return;

        List<Transform> bones = characterData.animationData.bonesMapping.targetBones;

        for (var index = 0; index < boneTargets.Count; index++)
        {
            BoneTarget boneTarget = boneTargets[index];
            // The bone type's integer value indexes targetBones directly, so the enum order must
            // match that list.
            boneTarget.target.position = bones[(int)boneTarget.boneType].position;
        }
    }
}
