using System.Buffers;

/// <summary>
/// Generated body and face animation of one batch, in the Unity frame layout:
/// 3 root position floats and 244 rotation floats (61 xyzw quaternions) per body frame,
/// 52 blendshape weights per face frame. The arrays are rented from ArrayPool&lt;float&gt;.Shared.
/// </summary>
public struct AnimationResult
{
    public static readonly AnimationResult FAILED = new AnimationResult { success = false };

    public bool success;
    public float[] positions;
    public float[] rotations;
    public int bodyFrameCount;
    public float[] faceFrames;
    public int faceFramesLength;

    public void FreeDataArrays()
    {
        if (positions != null)
            ArrayPool<float>.Shared.Return(positions);
        if (rotations != null)
            ArrayPool<float>.Shared.Return(rotations);
        if (faceFrames != null)
            ArrayPool<float>.Shared.Return(faceFrames);
        positions = null;
        rotations = null;
        faceFrames = null;
    }
}
