/// <summary>The Follow camera's framing measured on the reference binding pose.</summary>
public struct CameraFramingReference
{
    /// Index of the tracked bone in the binding pose bones.
    public int followBoneIndex;
    /// Whole-mesh height.
    public float height;
    /// Height of the tracked bone within the mesh height (0 = bottom, 1 = top).
    public float followAnchorHeightRatio;
    public float followDistance;
    public float followNearClip;
}
