using Unity.Mathematics;
using UnityEngine.Animations;

/// <summary>Blittable copy of one Eye and its blend-shape gaze offsets for GazeBlendShapesAnimationJob.</summary>
public struct GazeEyeJobData {
    public float3 forwardDirLocalSpace;
    public float3 upDirLocalSpace;
    public quaternion originLocalRotation;
    public float originPivotToPupilDistance;
    public float originEyeToPupilDistance;
    public bool hasRotationPivot;

    public TransformStreamHandle rotationPivotHandle;
    public TransformStreamHandle eyeHandle;
    public TransformStreamHandle eyeParentHandle;

    public float3 gazeOffsetIn;
    public float3 gazeOffsetOut;
    public float3 gazeOffsetUp;
    public float3 gazeOffsetDown;
    public float3 gazeOffsetAverage;
}
