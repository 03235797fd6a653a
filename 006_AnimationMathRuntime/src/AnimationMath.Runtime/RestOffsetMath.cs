/*
 * Offsets bone local rotations by a rest delta, adding a parent-delta correction for child bones;
 * each Undo reverses its Apply, and AngleDegrees measures how far apart two rotations are.
 */
using Unity.Mathematics;

namespace AnimationMath;

public static class RestOffsetMath
{
    /// <summary>
    /// Returns the delta d for which defaultLocal·d equals parentDelta·newLocal.
    /// </summary>
    public static quaternion ChildRestDelta(quaternion parentDelta, quaternion defaultLocal, quaternion newLocal)
        => math.mul(math.inverse(defaultLocal), math.mul(parentDelta, newLocal));

    public static quaternion ApplyRoot(quaternion local, quaternion delta) => math.mul(local, delta);

    public static quaternion UndoRoot(quaternion offsetLocal, quaternion delta)
        => math.mul(offsetLocal, math.inverse(delta));

    public static quaternion ApplyChild(quaternion local, quaternion parentDelta, quaternion delta)
        => math.mul(math.inverse(parentDelta), math.mul(local, delta));

    public static quaternion UndoChild(quaternion offsetLocal, quaternion parentDelta, quaternion delta)
        => math.mul(parentDelta, math.mul(offsetLocal, math.inverse(delta)));

    public static float AngleDegrees(quaternion a, quaternion b)
    {
        var d = math.mul(math.inverse(a), b);
        var len = math.length(d.value.xyz);
        // Taking abs(w) treats q and -q as the same rotation, so the result stays within 0 to 180
        // degrees.
        var w = math.abs(d.value.w);
        return math.degrees(2f * math.atan2(len, w));
    }
}
