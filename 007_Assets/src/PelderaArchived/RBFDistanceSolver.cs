/*
 * Computes a distance between two float vectors for RBF use, in one of three ways chosen by
 * RBFDistanceType. The array overloads copy their input into temporary NativeArrays, pass them to
 * the NativeArray overload, and dispose the copies in finally even if the distance throws.
 */
using System;
using Unity.Collections;
using Unity.Mathematics;

public static class RBFDistanceSolver
{
    /// <summary>
    /// Scales only the plain Euclidean result.
    /// </summary>
    public static readonly float DISTANCE_SCALE = 10.0f;

    public static IRBFDistanceSolver GetDistanceSolver(RBFDistanceType distanceType)
    {
        return distanceType switch
        {
            RBFDistanceType.EUCLIDEAN_DISTANCE => new EuclideanDistanceSolver(),
            RBFDistanceType.EUCLIDEAN_AVG_DISTANCE => new AvgEuclideanDistanceSolver(),
            RBFDistanceType.QUATERNION_DISTANCE => new QuaternionDistanceSolver(),
            _ => throw new NotSupportedException($"Unsupported RBF distance type: {distanceType}")
        };
    }

    public static double GetDistance(NativeArray<float> a, NativeArray<float> b, RBFDistanceType distanceType)
    {
        return distanceType switch
        {
            RBFDistanceType.EUCLIDEAN_DISTANCE => EuclideanDistance(a, b),
            RBFDistanceType.EUCLIDEAN_AVG_DISTANCE => AvgEuclideanDistance(a, b),
            RBFDistanceType.QUATERNION_DISTANCE => QuaternionDistance(a, b),
            _ => throw new NotSupportedException($"Unsupported RBF distance type: {distanceType}")
        };
    }

    public static double GetDistance(float[] a, float[] b, RBFDistanceType distanceType)
    {
        var aa = new NativeArray<float>(a, Allocator.TempJob);
        var bb = new NativeArray<float>(b, Allocator.TempJob);
        try
        {
            return GetDistance(aa, bb, distanceType);
        }
        finally
        {
            aa.Dispose();
            bb.Dispose();
        }
    }

    public static double GetDistance(double[] a, double[] b, RBFDistanceType distanceType)
    {
        // Doubles are narrowed to float one element at a time; uninitialized memory is acceptable
        // because every slot is written before use.
        var aa = new NativeArray<float>(a.Length, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
        var bb = new NativeArray<float>(b.Length, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
        try
        {
            for (int i = 0; i < a.Length; i += 1) aa[i] = (float)a[i];
            for (int i = 0; i < b.Length; i += 1) bb[i] = (float)b[i];
            return GetDistance(aa, bb, distanceType);
        }
        finally
        {
            aa.Dispose();
            bb.Dispose();
        }
    }

    public static double QuaternionDistance(NativeArray<float> a, NativeArray<float> b)
    {
        var totalDistance = 0d;
        // Reads four floats per step, so a.Length is expected to be a multiple of 4; b is indexed
        // with a's positions.
        for (int i = 0; i < a.Length; i += 4)
        {
            // Taking abs of the dot treats q and -q as the same rotation, and the clamp keeps acos
            // defined when rounding pushes the dot past 1.
            var dot = math.clamp(math.abs(
                a[i] * b[i] + a[i + 1] * b[i + 1] + a[i + 2] * b[i + 2] + a[i + 3] * b[i + 3]), 0.0f, 1.0f);
            totalDistance += 2 * math.acos(dot);
        }

        // Multiplying by 4 and dividing by the float count gives the mean angle per quaternion:
        // angles 0.2 and 0.4 over 8 floats give 0.6*4/8 = 0.3.
        return (totalDistance * 4d) / a.Length;
    }

    public static double AvgEuclideanDistance(NativeArray<float> a, NativeArray<float> b)
    {
        int n = a.Length / 3; // number of points
        var totalDistance = 0d;
        // Floats past the last full triple are ignored; with n = 0 the double division yields NaN.
        for (int i = 0; i < n * 3; i += 3)
        {
            totalDistance += math.distance(new float3(a[i], a[i + 1], a[i + 2]), new float3(b[i], b[i + 1], b[i + 2]));
        }

        return totalDistance / n;
    }

    public static double EuclideanDistance(NativeArray<float> a, NativeArray<float> b)
    {
        var sum = 0.0d;
        for (int i = 0; i < a.Length; i++)
        {
            var d = a[i] - b[i];
            sum += d * d;
        }

        // For a=(0,0) and b=(3,4): the sum is 25, its root is 5, and the scaled result is 50.
        return DISTANCE_SCALE * math.sqrt(sum);
    }
}
