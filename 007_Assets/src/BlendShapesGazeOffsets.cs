/*
 * Gaze points for one eye's in, out, up and down blend shapes, plus the average of the four.
 */
using System;
using UnityEngine;

[Serializable]
public class BlendShapesGazeOffsets
{
    public Vector3 inOffset;
    public Vector3 outOffset;
    public Vector3 upOffset;
    public Vector3 downOffset;
    public Vector3 average;
}
