/*
 * Serializable pose snapshot: flat position and rotation arrays with an optional frame.
 */
using System;

[Serializable]
public class RBFPose
{
    public int frame; // optional
    public float[] positions;
    public float[] rotations;

    public RBFPose()
    {
    }
}
