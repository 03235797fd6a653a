using System;
using UnityEngine;

// Retarget basis of one bone: two axes from the virtual (source) bone to the character (target) bone, plus the position offset.
[Serializable]
public struct VirtualBoneBindData
{
    public bool drivePosition;
    public Vector3 axisASourceLocalSpace;
    public Vector3 axisATargetLocalSpace;
    public Vector3 axisBSourceLocalSpace;
    public Vector3 axisBTargetLocalSpace;
    public Vector3 offset;
}
