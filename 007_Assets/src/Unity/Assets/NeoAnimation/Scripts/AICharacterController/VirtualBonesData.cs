/*
 * An asset holding per-bone bind data, indexed by VirtualBoneDriver.index, plus fingerprints of
 * the target bones.
 */
using System.Collections.Generic;
using UnityEngine;


public class VirtualBonesData : ScriptableObject
{

    public List<VirtualBoneBindData> bindDatas = new List<VirtualBoneBindData>();
    public List<VirtualBoneFingerprint> targetBonesFingerprint = new List<VirtualBoneFingerprint>();
}
