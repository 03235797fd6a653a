/*
 * Returns the shortest rotation taking one direction onto another, with a half-turn fallback for
 * nearly opposite directions.
 */
using Unity.Mathematics;

namespace AnimationMath;

public static class FromToRotation
{
    private const float OPPOSITE_DOT = -0.999999f;

    public static quaternion Get(float3 from, float3 to)
    {
        from = math.normalizesafe(from);
        to = math.normalizesafe(to);
        var d = math.dot(from, to);
        if (d <= OPPOSITE_DOT)
            return HalfTurnAround(from);
        var c = math.cross(from, to);
        // The cross product (sin times axis) with w = 1 + cos, once normalized, gives the
        // half-angle quaternion: x to y yields (0,0,1,1), which is 90° about z.
        return math.normalize(new quaternion(new float4(c, 1f + d)));
    }

    private static quaternion HalfTurnAround(float3 from)
    {
        var a = math.abs(from);
        float3 axis;
        // Picking the axis least aligned with the input keeps the cross product away from zero.
        if (a.x <= a.y && a.x <= a.z)
            axis = new float3(1f, 0f, 0f);
        else if (a.y <= a.z)
            axis = new float3(0f, 1f, 0f);
        else
            axis = new float3(0f, 0f, 1f);
        return quaternion.AxisAngle(math.normalize(math.cross(from, axis)), math.PI);
    }
}
