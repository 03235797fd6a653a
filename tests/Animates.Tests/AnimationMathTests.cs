using AnimationMath;
using Unity.Mathematics;
using Xunit;

// The rotation helpers under foot IK, head aim and the rest offset of the idle character (J2).
public class AnimationMathTests
{
    static void Near(float3 expected, float3 actual) => Assert.True(math.distance(expected, actual) < 1e-4f, $"{expected} != {actual}");

    [Theory]
    [InlineData(0f, 1f, 0f, 1f, 0f, 0f)]
    [InlineData(0f, 0f, 2f, 0f, 0f, -3f)] // opposite: the half turn around a perpendicular axis
    public void FromToRotationTurnsFromOntoTo(float fx, float fy, float fz, float tx, float ty, float tz)
    {
        var from = new float3(fx, fy, fz);
        var to = new float3(tx, ty, tz);
        Near(math.normalize(to), math.mul(FromToRotation.Get(from, to), math.normalize(from)));
    }

    [Fact]
    public void RestOffsetUndoesWhatItApplies()
    {
        var local = quaternion.Euler(new float3(0.3f, -0.2f, 0.9f));
        var delta = quaternion.Euler(new float3(0.1f, 0.5f, 0f));
        var parentDelta = quaternion.Euler(new float3(-0.4f, 0f, 0.2f));
        var v = new float3(0.2f, 1f, -0.5f);

        Near(math.mul(local, v), math.mul(RestOffsetMath.UndoRoot(RestOffsetMath.ApplyRoot(local, delta), delta), v));
        Near(math.mul(local, v), math.mul(RestOffsetMath.UndoChild(RestOffsetMath.ApplyChild(local, parentDelta, delta), parentDelta, delta), v));
        Assert.Equal(0f, RestOffsetMath.AngleDegrees(local, local), 2);
        Assert.Equal(90f, RestOffsetMath.AngleDegrees(quaternion.identity, quaternion.AxisAngle(new float3(0f, 1f, 0f), math.PI / 2f)), 2);
    }
}
