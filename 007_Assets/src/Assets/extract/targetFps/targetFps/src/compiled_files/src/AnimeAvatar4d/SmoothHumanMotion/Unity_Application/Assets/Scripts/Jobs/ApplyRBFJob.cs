/*
 * A Burst-compiled job that runs an RBF transform in place over each frame of a flat rotation
 * buffer. Execute gets the frame count by integer division, so a trailing partial frame is
 * ignored. It calls ApplyRBF once per frame, which reads that frame's points with GetPointJob,
 * transforms them with RBFTransformer.Transform and writes them back with SetPointJob.
 */
using Unity.Collections;
using Unity.Jobs;
using Unity.Burst;

[BurstCompile]
public struct ApplyRBFJob : IJob
{
    public int rotationFrameLength;
    public NativeArray<float> rotations;
    public int pointsDimension;
    public RBFOptions options;
    [ReadOnly] public NativeArray<float> weights;
    [ReadOnly] public NativeArray<float> controlPoints;
    [ReadOnly] public NativeArray<int> pointBones;
    public CharacterRBFData.CharacterRBFPointType pointType;

    public void Execute()
    {
        // An empty buffer returns before the division by rotationFrameLength.
        if (rotations.Length <= 0)
            return;
        int frames = rotations.Length / rotationFrameLength;
        for (int i = 0; i < frames; ++i)
        {
            ApplyRBF(rotations, i, rotationFrameLength, pointsDimension, options, weights, controlPoints, pointBones, pointType);
        }
    }

    public static void ApplyRBF(
        NativeArray<float> rotations,
        int frameIndex,
        int rotationFrameLength,
        int pointsDimension,
        RBFOptions rbfOptions,
        NativeArray<float> weights,
        NativeArray<float> controlPoints,
        NativeArray<int> pointBones,
        CharacterRBFData.CharacterRBFPointType pointType
    )
    {
        // Frame i starts at i * rotationFrameLength. For example, frame 2 with 40 floats per frame
        // starts at index 80.
        var start = frameIndex * rotationFrameLength;
        var points = CharacterRBFData.GetPointJob(pointType, rotations, pointBones, start);
        RBFTransformer.Transform(points, controlPoints, weights, pointsDimension, rbfOptions);
        CharacterRBFData.SetPointJob(pointType, rotations, pointBones, points, start);
        // Releases the temporary points container made by GetPointJob, once per frame.
        points.Dispose();
    }
}
