/*
 * Serializable face bone data: FaceBone stores one bone's name, index and local position, rotation
 * and scale. FaceBonesPreset is a ScriptableObject asset holding an id, a preset type and a list
 * of these records.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class FaceBone
{
    public string name;
    public int index;
    public Vector3 localPosition;
    public Quaternion localRotation;
    public Vector3 localScale;
    public FaceBone(string name, int index, Vector3 localPosition, Quaternion localRotation, Vector3 localScale)
    {
        this.name = name;
        this.localPosition = localPosition;
        this.localRotation = localRotation;
        this.localScale = localScale;
        this.index = index;
    }
}

public class FaceBonesPreset: ScriptableObject
{
  public string id;
  public FaceBonesPresetType presetType;
  public List<FaceBone> faceBones;
  
}
