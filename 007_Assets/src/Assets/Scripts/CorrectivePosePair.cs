/*
 * Stores authored corrective poses: each pair ties a CharacterPose to the local rotation, position
 * and scale the helper bones should take in that pose, and the collection asset holds a list of
 * pairs. AddPair starts a new pair with its corrected values equal to the given rest.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class CorrectivePosePair
{
    public CharacterPose pose;
    public Quaternion[] correctedLocalRotations;
    public Vector3[] correctedLocalPositions;
    public Vector3[] correctedLocalScales;
    public bool isEnabled = true;

    public CorrectivePosePair()
    {
    }

    // The arrays are stored by reference, not copied. A caller must hand in freshly allocated arrays and must
    // not edit them after construction, or the pair changes with them.
    public CorrectivePosePair(CharacterPose pose, Quaternion[] correctedLocalRotations, Vector3[] correctedLocalPositions,
		Vector3[] correctedLocalScales)
    {
        this.pose = pose;
        this.correctedLocalRotations = correctedLocalRotations;
        this.correctedLocalPositions = correctedLocalPositions;
        this.correctedLocalScales = correctedLocalScales;
    }
}

[CreateAssetMenu(fileName = "CorrectivePosePairCollection", menuName = "Peldera/CorrectivePosePairCollection", order = 2)]
public class CorrectivePosePairCollection : ScriptableObject
{
    public List<CorrectivePosePair> pairs = new List<CorrectivePosePair>();

    /// <summary>
    /// Each rest array is copied first because the constructor keeps the arrays it receives;
    /// editing the new pair then leaves the caller's rest untouched. A null array throws on its
    /// Length here.
    /// </summary>
    public void AddPair(CharacterPose pose, Quaternion[] correctiveRest, Vector3[] correctiveRestPositions, Vector3[] correctiveRestScales)
    {
        Quaternion[] restCopy = new Quaternion[correctiveRest.Length];
        for (int i = 0; i < correctiveRest.Length; i++) restCopy[i] = correctiveRest[i];
        Vector3[] posRestCopy = new Vector3[correctiveRestPositions.Length];
        for (int i = 0; i < correctiveRestPositions.Length; i++) posRestCopy[i] = correctiveRestPositions[i];
        Vector3[] scaleRestCopy = new Vector3[correctiveRestScales.Length];
        for (int i = 0; i < correctiveRestScales.Length; i++) scaleRestCopy[i] = correctiveRestScales[i];
        pairs.Add(new CorrectivePosePair(pose, restCopy, posRestCopy, scaleRestCopy));
    }
}
