using Unity.Collections;

public static class DefaultPointBones
{
    /// <summary>
    /// The caller owns the result and must dispose it.
    /// </summary>
    public static NativeArray<int> ToNative(int[] bones, Allocator allocator)
    {
        var result = new NativeArray<int>(bones.Length, allocator, NativeArrayOptions.UninitializedMemory);
        for (var i = 0; i < bones.Length; i++) result[i] = bones[i];
        return result;
    }

    // 旧布局(兼容用): [leftarm, rightarm] x [upperarm, forearm, hand]
    public static readonly int[] Arms =
    {
        10, 11, 12, // left:  upper arm, lower arm, hand
        32, 33, 34, // right: upper arm, lower arm, hand
    };
}
