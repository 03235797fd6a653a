/*
 * Reads both arrays as consecutive four-float quaternions and returns the mean geodesic angle
 * between matching pairs, in radians.
 */
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

public class QuaternionDistanceSolver : IRBFDistanceSolver
{
    private static List<double> temp = new List<double>();

    public double GetDistance(double[] a, double[] b)
    {
        var totalDistance = 0d;
        for (int i = 0; i < a.Length; i += 4)
        {
            var qa = new Quaternion((float)a[i], (float)a[i+1], (float)a[i+1+1], (float)a[i+1+1+1]);
            var qb = new Quaternion((float)b[i], (float)b[i+1], (float)b[i+1+1], (float)b[i+1+1+1]);
            totalDistance += GetDistance(qa, qb);
        }

        // Sum times 4 over the length equals the sum over the quaternion count. Example: two pairs
        // at 0 and pi give (pi * 4) / 8 = pi / 2.
        return (totalDistance * 4d) / a.Length;
    }

    private double GetDistance(Quaternion q1, Quaternion q2)
    {
        return GeodesicDistance(q1, q2);
    }

    private double GetChordalDistance(Quaternion q1, Quaternion q2)
    {
        float dot = Mathf.Clamp01(Mathf.Abs(Quaternion.Dot(q1, q2)));
        return Mathf.Sqrt(Mathf.Max(0f, 2f - 2f * dot));
    }

    public double GeodesicDistance(Quaternion a, Quaternion b)
    {
        // The absolute dot treats q and -q as one rotation; the clamp keeps Acos defined when
        // rounding pushes the dot above 1.
        float dot = Mathf.Clamp(Mathf.Abs(Quaternion.Dot(a, b)), 0f, 1f);
        return 2f * Mathf.Acos(dot);
    }
}
