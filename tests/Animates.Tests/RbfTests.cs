using System;
using Unity.Collections;
using Xunit;

// RBF correctives (J2 pipeline, J76 tools): Y = X + sum_i W_i * phi(|X - X_i|), with the distance chosen by RBFOptions.
public class RbfTests
{
    static RBFData Data(RBFDistanceType distanceType, float[] controlPoints, float[] weights, int dimension)
    {
        return new RBFData
        {
            pointsDimension = dimension,
            controlPointsCount = controlPoints.Length / dimension,
            options = new RBFOptions(RBFKernelType.Gaussian, 0.5, 1e-8, distanceType),
            controlPoints = new NativeArray<float>(controlPoints, Allocator.Persistent),
            weights = new NativeArray<float>(weights, Allocator.Persistent),
            pointBonesNative = new NativeArray<int>(new[] { 10 }, Allocator.Persistent),
        };
    }

    [Fact]
    public void TransformAddsTheKernelWeightedCorrections()
    {
        // Two control points; at the first one the Gaussian of the second is exp(-0.5 * (10 * 1)^2) ~ 0.
        RBFData data = Data(RBFDistanceType.EUCLIDEAN_DISTANCE, new[] { 0f, 0f, 0f, 1f, 0f, 0f }, new[] { 0.1f, 0.2f, 0.3f, 5f, 5f, 5f }, 3);

        double[] atFirst = RBFTransformer.Transform(new[] { 0d, 0d, 0d }, data);
        double[] between = RBFTransformer.Transform(new[] { 0.02d, 0d, 0d }, data);

        Assert.Equal(new[] { 0.1, 0.2, 0.3 }, atFirst, new Tolerance(1e-6));
        double phi = Math.Exp(-0.5 * 0.2 * 0.2); // distance scale 10: |0.02| -> 0.2
        Assert.Equal(0.02 + 0.1 * phi, between[0], 6);
        Assert.Equal(0.3 * phi, between[2], 6);
        Assert.Throws<ArgumentException>(() => RBFTransformer.Transform(new[] { 0d, 0d }, data));
    }

    [Theory]
    [InlineData(RBFDistanceType.EUCLIDEAN_DISTANCE)]
    [InlineData(RBFDistanceType.QUATERNION_DISTANCE)]
    [InlineData(RBFDistanceType.EUCLIDEAN_AVG_DISTANCE)]
    public void RuntimePathMatchesTheAuthoringPath(RBFDistanceType distanceType)
    {
        float[] controlPoints = { 0f, 0f, 0f, 1f, 0.6f, 0f, 0f, 0.8f };
        float[] weights = { 0.01f, 0.02f, 0.03f, 0.04f, -0.02f, 0.01f, 0f, 0.05f };
        RBFData data = Data(distanceType, controlPoints, weights, 4);
        float[] query = { 0.1f, 0.1f, 0f, 0.99f };

        double[] authored = RBFTransformer.Transform(Array.ConvertAll(query, v => (double)v), data);
        var point = new NativeArray<float>(query, Allocator.Persistent);
        RBFTransformer.Transform(point, data.controlPoints, data.weights, 4, data.options);
        for (int i = 0; i < query.Length; i++)
        {
            Assert.Equal(authored[i], point[i], 4);
        }
    }

    [Fact]
    public void AnAssetSavedBeforePointBonesReadsTheArmLayout()
    {
        // Unity loads the missing int[] of an old asset as an empty array
        var data = new RBFData { pointsDimension = 18, controlPointsCount = 1, pointBones = new int[0],
            data = new UnityEngine.TextAsset(System.Runtime.InteropServices.MemoryMarshal.AsBytes(new float[36].AsSpan())) };

        data.LoadData();

        Assert.True(data.IsValid(CharacterRBFData.CharacterRBFPointType.ENCODE_TO_3D));
        data.Destroy();
    }

    sealed class Tolerance : System.Collections.Generic.IEqualityComparer<double>
    {
        readonly double eps;
        public Tolerance(double eps) => this.eps = eps;
        public bool Equals(double a, double b) => Math.Abs(a - b) < eps;
        public int GetHashCode(double v) => 0;
    }
}
