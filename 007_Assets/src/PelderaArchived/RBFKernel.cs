/*
 * Maps a distance to a radial basis kernel value; epsilon scales the squared distance for the
 * Gaussian and both multiquadric forms and is unused by thin-plate spline and linear.
 */
using System;

public static class RBFKernel
{
    public static double Compute(double distance, RBFKernelType kernelType, double epsilon = 1d)
    {
        switch (kernelType)
        {
            case RBFKernelType.Gaussian:
                return Math.Exp(-(epsilon * distance * distance));
            case RBFKernelType.Multiquadric:
                return Math.Sqrt(1d + epsilon * distance * distance);
            case RBFKernelType.InverseMultiquadric:
                return 1d / Math.Sqrt(1d + epsilon * distance * distance);
            case RBFKernelType.ThinPlateSpline:
            {
                // Clamping avoids Log(0), which would make 0 * 0 * -Infinity evaluate to NaN.
                var r = Math.Max(distance, 1e-12);
                return r * r * Math.Log(r);
            }
            case RBFKernelType.Linear:
                return distance;
            default:
                throw new ArgumentException("Unknown RBF kernel type.");
        }
    }
}
