/*
 * Holds one typed group of face bones. BuildBones flattens every transform under each root,
 * depth-first in child order, into bones, and the group counts as valid only once that list is
 * non-empty. The type is fixed at construction, and the color and preset travel with the group.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class FaceBonesGroup
{
    public FaceBonesPresetType Type { get; private set; }
    public List<Transform> boneRoots = new List<Transform>();
    public List<Transform> bones = new List<Transform>();
    public Color bonesColor;
    public FaceBonesPreset preset;

    public FaceBonesGroup(FaceBonesPresetType faceBonesPresetType, Color bonesColor)
    {
        this.Type = faceBonesPresetType;
        this.bonesColor = bonesColor;
    }

    public void BuildBones()
    {
        // Clearing first lets BuildBones rerun after the roots change without piling up entries. A
        // transform reached from two listed roots still appears twice.
        bones.Clear();
        for (int i = 0; i < boneRoots.Count; i++)
        {
            var bone = boneRoots[i];
            AddBone(bones, bone);
        }
    }

    private static void AddBone(List<Transform> bones, Transform bone)
    {
        bones.Add(bone);
        for (int i = 0; i < bone.childCount; i++)
        {
            AddBone(bones, bone.GetChild(i));
        }
    }

    public bool IsValid()
    {
        return bones.Count > 0;
    }
}
