/*
 * Holds both eyes; IsValid is true only when both eye transforms are assigned.
 */
using System;
using UnityEngine;

public class CharacterEyes : MonoBehaviour
{
    public Eye leftEye;
    public Eye rightEye;

    public bool IsValid => leftEye.eye != null && rightEye.eye != null;
    [Range(0.005f, 0.1f)] public float gizmoSphereSize = 0.05f;
}
