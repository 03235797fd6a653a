using System;

[Serializable]
public struct RBFOptions
{
    public RBFKernelType kernelType;
    public double epsilon; // note: double precision is important as the numbers get very small
    public double lambda; // note: double precision is important as the numbers get very small
    public RBFDistanceType distanceType;

    public RBFOptions(RBFKernelType kernelType, double epsilon, double lambda, RBFDistanceType distanceType)
    {
        this.kernelType = kernelType;
        this.epsilon = epsilon;
        this.lambda = lambda;
        this.distanceType = distanceType;
    }

    /// <summary>
    /// 0.01f widens to about 0.0099999998 as a double. Assigning DEFAULT copies the struct.
    /// </summary>
    public static RBFOptions DEFAULT =
        new(RBFKernelType.Gaussian, 0.01f, 1e-8, RBFDistanceType.EUCLIDEAN_DISTANCE);
}
