/*
 * Applies a solved RBF correction to a feature point. For every control point it measures the
 * distance from the input, passes it through the kernel, and adds the kernel value times that
 * control point's weight row. The managed overload validates RBFData and returns a new array. The
 * native overload takes raw arrays, skips validation and adds into point in place. Weights and
 * control points share one row layout, with row cpi starting at cpi * pointsDimension.
 */
using System;
using Unity.Collections;

public static class RBFTransformer
{
    public static double[] Transform(double[] point, RBFData rbfData)
    {
        if (!rbfData.IsValid())
        {
            throw new InvalidOperationException("Invalid rbf data");
        }

        var controlPoints = rbfData.controlPoints;
        var controlPointsCount = (controlPoints.Length / rbfData.pointsDimension);
        var pointsDimension = point.Length;

        if (pointsDimension != rbfData.pointsDimension)
        {
            throw new ArgumentException("Point dimension must match control points.");
        }

        //Y: the resulted transformed motion: Y = ∑(i=1 to N) W_i * φ(|X - X_i|​) + X
        var transformed = new double[pointsDimension];
        var subtracted = new double[pointsDimension];

        // The managed path measures with solver objects, which also support
        // EUCLIDEAN_AVG_DISTANCE; the native overload goes through RBFDistanceSolver.GetDistance
        // instead.
        var distanceSolver = RBFDistanceSolver.GetDistanceSolver(rbfData.options.distanceType);

        // forward the input point and get weighted sum
        for (var cpi = 0; cpi < controlPointsCount; cpi += 1)
        {
            for (int p = 0; p < pointsDimension; p += 1)
            {
                // The buffer holds one control point row for the distance, then is reused for the
                // output at the end.
                subtracted[p] = controlPoints[cpi * pointsDimension + p];
            }
            
            var distance = distanceSolver.GetDistance(point, subtracted);
            var kernelValue = RBFKernel.Compute(distance, rbfData.options.kernelType, rbfData.options.epsilon);

            for (int p = 0; p < pointsDimension; p += 1)
            {
                transformed[p] += kernelValue * rbfData.weights[cpi * pointsDimension + p];
            }
        }

        for (int p = 0; p < pointsDimension; p += 1)
        {
            // The result is the input plus the weighted sum. Example: a Gaussian kernel with
            // epsilon 0.01 and distance 10 gives exp(-1) ≈ 0.368, so a weight row (1, 0, 0) adds
            // 0.368 to the first value.
            subtracted[p] = point[p] + transformed[p];
        }

        return subtracted;
    }

    // Transform a point in place: point += ∑(i=1 to N) W_i * φ(|X - X_i|​)
    public static void Transform(
        NativeArray<float> point,
        NativeArray<float> controlPoints,
        NativeArray<float> weights,
        int pointsDimension,
        RBFOptions options
    )
    {
        var controlPointsCount = (controlPoints.Length / pointsDimension);
        var pointsCount = point.Length;
        // A NativeArray is zero-filled by default, which the += accumulation below relies on.
        var transformed = new NativeArray<double>(pointsCount, Allocator.TempJob);

        for (int cpi = 0; cpi < controlPointsCount; cpi += 1)
        {
            // The stride is point.Length, so the point must have exactly pointsDimension floats
            // for the rows to line up.
            var controlPoint = controlPoints.GetSubArray(cpi * pointsCount, pointsCount);
            var distance = RBFDistanceSolver.GetDistance(point, controlPoint, options.distanceType);
            var kernelValue = RBFKernel.Compute(distance, options.kernelType, options.epsilon);
            for (int j = 0; j < pointsCount; j += 1)
            {
                transformed[j] += kernelValue * weights[cpi * pointsCount + j];
            }
        }

        for (int p = 0; p < pointsCount; p += 1)
        {
            point[p] += (float)transformed[p];
        }

        transformed.Dispose();
    }
}
