/// <summary>
/// Holds the skeleton's bone count as a compile-time constant of 61.
/// </summary>
public static class SkeletonConstants
{
    public const int BONE_COUNT = 61;
}
