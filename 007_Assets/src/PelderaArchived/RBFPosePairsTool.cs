/*
 * Holds state for a pose-pair editing component: the source character data and two hidden copies
 * of it, the RBF asset, pair indices, a play flag, the current and previous mode, a mesh toggle,
 * transform handle drivers, and two auxiliary cameras with Cinemachine counterparts.
 */
using System.Collections.Generic;
using Unity.Cinemachine;
using UnityEngine;

public class RBFPosePairsTool : MonoBehaviour
{
    public CharacterData original;
    [HideInInspector] public CharacterData characterInSourcePose;
    [HideInInspector] public CharacterData characterInCorrectedPose;
    public CharacterRBFData characterRbfData;
    public int pairIndex;
    public int currentPairIndex;
    public bool forcePlayPose;
    [HideInInspector] public List<TransformHandleDriver> drivers;

    public enum Mode
    {
        PLAYER,
        POSE_CORRECTION
    }

    public Mode mode;
    private Mode prevMode;
    public bool showObtebexMesh;
    private bool obtebexMeshShown;

    private Camera mainCamera;
    public Camera auxCamera1;
    public Camera auxCamera2;

    public CinemachineCamera auxCamera1CM;
    public CinemachineCamera auxCamera2CM;
    private bool inited;
}
