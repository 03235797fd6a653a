using System;

// Identity of a target bone the bind datas were made for.
[Serializable]
public struct VirtualBoneFingerprint
{
}
