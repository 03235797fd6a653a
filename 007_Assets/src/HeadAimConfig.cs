/*
 * Serializable head-aim settings: an enable flag, bones with weights and angle limits, aim and up
 * axes, smoothing decay, speak and idle transition times, and a target-move distance and hold
 * time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class HeadAimConfig
{
    public bool enabled = true;
    public List<HeadAimBoneConfig> bones = new();

    public Vector3 aimAxis = Vector3.forward;
    public Vector3 upAxis = Vector3.up;

    [Range(1f, 25f)] public float decay = 12f;

    [Range(0f, 5f)] public float riseToSpeakSeconds = 2.0f;
    [Range(0f, 5f)] public float releaseToIdleSeconds = 2.0f;

    [Range(0f, 2f)] public float targetMoveDistance = 0.3f;
    [Range(0f, 10f)] public float targetMoveHoldSeconds = 2.0f;
}

[Serializable]
public class HeadAimBoneConfig
{
    public Transform bone;
    [Range(0f, 1f)] public float weight = 0.5f;
    /// <summary>
    /// The inspector ranges keep minLimit at or below 0 and maxLimit at or above 0, so min never
    /// exceeds max when edited there.
    /// </summary>
    [Range(-180f, 0f)] public float minLimit = -40f;
    [Range(0f, 180f)] public float maxLimit = 40f;
}
