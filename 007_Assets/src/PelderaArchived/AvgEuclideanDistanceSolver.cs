/*
 * Averages the Euclidean distance between matching fixed-size points packed in two flat arrays;
 * the interface method treats every three doubles as one point.
 */
using System;
using Unity.Collections;

public class AvgEuclideanDistanceSolver : IRBFDistanceSolver
{
    public static double GetDistance(double[] a, double[] b, int dimension)
    {
        int n = a.Length / dimension; // number of points
        double totalDistance = 0;
        for (int i = 0; i < n; i += 1) 
        {
            double dimDistance = 0;
            int j = i * dimension;
            for (int d = 0; d < dimension; d += 1)
            {
                double diff = a[j+d] - b[j + d];
                dimDistance += diff * diff;
            }

            totalDistance += Math.Sqrt(dimDistance);     
        }

        // Elements past the last whole point are ignored, and fewer elements than one point give n
        // = 0 and a NaN result.
        return totalDistance / n;
    }
    
    public double GetDistance(double[] a, double[] b)
    {
        return GetDistance(a, b, 3);
    }
}
