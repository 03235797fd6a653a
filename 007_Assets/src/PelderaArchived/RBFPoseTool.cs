/*
 * Holds a character, baked animation, target pose-pair collection and pose count (default 20).
 */
using UnityEngine;

public class RBFPoseTool : MonoBehaviour
{
    public CharacterData characterData;
    public BakedAnimation bakedAnimation;
    public RBFPosePairCollection targetCollection;

    private bool inited;
    public int generatePoseCount = 20;
}
