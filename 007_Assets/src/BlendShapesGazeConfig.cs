/*
 * Serializable tuning values for eye gaze: an angle toward the camera, a decay rate, and minimum
 * and maximum durations for gazing at the camera and for breaks.
 */
using System;
using UnityEngine;

[Serializable]
public class BlendShapesGazeConfig
{
    public float toCameraAngle = 10;
    [Range(1f, 25f)] public float decay = 12;
    public float minGazeToCameraDuration = 0.25f;
    public float maxGazeToCameraDuration = 0.5f;
    public float minBreakDuration = 1f;
    public float maxBreakDuration = 2f;
}
