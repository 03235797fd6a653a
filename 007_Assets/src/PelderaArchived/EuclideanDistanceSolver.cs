/*
 * Returns DISTANCE_SCALE times the L2 norm of a minus b, buffering the differences in one static
 * list shared by every instance.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;

public class EuclideanDistanceSolver : IRBFDistanceSolver
{
    private static List<double> temp = new List<double>();
    
    public double GetDistance(double[] a, double[] b)
    {
        return CalculateDistance(a, b);
    }

    public static double CalculateDistance(double[] a, double[] b)
    {
        temp.Clear();
        // The loop runs over a.Length, so b must be at least as long, and extra elements of b are
        // ignored.
        for (int i = 0; i < a.Length; i++)
        {
            temp.Add(a[i] - b[i]);
        }

        return RBFDistanceSolver.DISTANCE_SCALE * L2Norm(temp);
    }

    private static double L2Norm(List<double> array)
    {
        var sum = 0.0;
        for (int i = 0; i < array.Count; i++)
        {
            sum += array[i] * array[i];
        }

        return Math.Sqrt(sum);
    }
}
