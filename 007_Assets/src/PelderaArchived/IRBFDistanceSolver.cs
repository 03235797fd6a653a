public interface IRBFDistanceSolver
{
    double GetDistance(double[] a, double[] b);
}
