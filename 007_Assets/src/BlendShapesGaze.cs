/*
 * Inspector-set references for blend-shape eye gaze: the eyes, the face mesh, a handle distance
 * and the offsets for each eye.
 */
using UnityEngine;
using Unity.Mathematics;

public class BlendShapesGaze : MonoBehaviour
{
    public CharacterEyes eyes;
    [Range(0.1f, 1)] public float eyesHandleDistance = 0.3f;
    public SkinnedMeshRenderer face;
    public BlendShapesGazeOffsets left;
    public BlendShapesGazeOffsets right;
}
