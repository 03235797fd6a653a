using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Configures rigging bone positions which are to be used at the start of the
/// playback or the start of animation mode. After rigging starts these are no
/// longer used, rigging will determine the positions of the bones.
///
/// The requested positions are also informational and are used to determine the
/// starting position of the camera.
/// </summary>
public class BeforeRiggingBonePositionsData : MonoBehaviour
{
    [Serializable]
    public class BoneTarget
    {
        public BoneTypeObtebex boneType;
        public Transform target;
    }

    public List<BoneTarget> boneTargets = new List<BoneTarget>();

    /// <summary>
    /// Unity does not serialize dictionaries, so this lookup is empty after loading and has to be
    /// filled at runtime.
    /// </summary>
    public Dictionary<BoneTypeObtebex, int> boneTypeToIndex;
}
