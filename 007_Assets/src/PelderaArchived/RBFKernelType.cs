public enum RBFKernelType
{
    Gaussian,
    Multiquadric,
    InverseMultiquadric,
    ThinPlateSpline,
    Linear
}
