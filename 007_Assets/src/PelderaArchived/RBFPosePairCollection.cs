/*
 * Stores an asset of pairs, each a source pose with editable corrected positions and rotations
 * plus an enabled flag. AddPoses appends only poses not yet present, matched by reference because
 * RBFPose doesn't override equality. Each new pair gets its own corrected arrays, copied from the
 * source pose or from given native arrays.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

[Serializable]
public class RBFPosePair
{
    public RBFPose pose;
    public float[] correctedPositions;
    public float[] correctedRotations;

    public bool isEnabled = true;

    public RBFPosePair(RBFPose pose, float[] correctedPositions, float[] correctedRotations)
    {
        this.pose = pose;
        this.correctedPositions = correctedPositions;
        this.correctedRotations = correctedRotations;
    }
}

public class RBFPosePairCollection : ScriptableObject
{
    public List<RBFPosePair> pairs = new();

    public void AddPoses(List<RBFPose> poses)
    {
        // The set holds only poses present before the call, so a pose repeated within poses is
        // added once per occurrence.
        HashSet<RBFPose> set = new HashSet<RBFPose>();
        foreach (var pair in pairs)
        {
            set.Add(pair.pose);
        }

        foreach (var collectionPose in poses)
        {
            if (set.Contains(collectionPose))
            {
                continue;
            }

            AddPose(collectionPose);
        }
    }

    public void AddPose(RBFPose collectionPose)
    {
        var correctedPositions = new float[collectionPose.positions.Length];
        var correctedRotations = new float[collectionPose.rotations.Length];
        // These are copies rather than shared references, so editing a correction leaves the
        // source pose unchanged.
        collectionPose.positions.CopyTo(correctedPositions, 0);
        collectionPose.rotations.CopyTo(correctedRotations, 0);
        pairs.Add(new RBFPosePair(collectionPose, correctedPositions, correctedRotations));
    }

    public void AddPose(RBFPose collectionPose, NativeArray<float> correctPositions,
        NativeArray<float> correctRotations)
    {
        var correctedPositions = new float[collectionPose.positions.Length];
        var correctedRotations = new float[collectionPose.rotations.Length];
        // Native CopyTo requires equal lengths, so the corrected arrays must match the lengths of
        // the source pose's arrays.
        correctPositions.CopyTo(correctedPositions);
        correctRotations.CopyTo(correctedRotations);
        pairs.Add(new RBFPosePair(collectionPose, correctedPositions, correctedRotations));
    }
}
