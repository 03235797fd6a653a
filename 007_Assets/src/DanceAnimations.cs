/*
 * DanceEntry pairs an animator bool parameter and state id with the dance's native tempo.
 * DanceAnimations keeps the dance list together with music, tempo and playback state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class DanceEntry
{
    public string boolParamId;
    public string stateId;
    public float nativeBpm;
}

public class DanceAnimations : MonoBehaviour
{
    public bool musicPlaying;
    public bool hasBpm;
    public float currentBpm;

    [Header("Runtime Data")]
    public bool wasDancing;
    public int lastDanceStateHash;
    public int lastDanceLoopCount;

    public List<DanceEntry> dances = new List<DanceEntry>();
    /// <summary>
    /// -1 lies outside the range of any list index, so at start no dance is current.
    /// </summary>
    public int currentDanceIndex = -1;
    public float currentDanceSpeed = 1f;
    public float targetDanceSpeed = 1f;
    public float notPlayingSince = -1f;
}
