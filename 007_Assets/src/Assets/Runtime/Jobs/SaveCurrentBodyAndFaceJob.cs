using UnityEngine;
using UnityEngine.Animations;
using Unity.Collections;
using Unity.Burst;
using Unity.Mathematics;

/// <summary>
/// Saves the Animator Controller pose (mapped blend shapes, eye rotations, targets[0] local position,
/// targets[i] local rotations) that <see cref="BlendAIAndAnimatorJob"/> later blends toward.
/// </summary>
[BurstCompile]
public struct SaveCurrentBodyAndFaceJob : IAnimationJob
{
    public NativeArray<PropertyStreamHandle> handles;

    public NativeArray<int> blendShapeMapping;
    public TransformStreamHandle leftEye;
    public TransformStreamHandle rightEye;
    public bool hasValidEyes;
    public bool hasBlendShapes;

    public NativeArray<float> savedBlendShapeWeights;
    /// <summary>Indexing 0 - left, 1 - right</summary>
    public NativeArray<quaternion> savedEyeLocalRotations;

    public NativeArray<TransformStreamHandle> targets;
    public NativeArray<quaternion> savedBoneLocalRotations;
    public NativeReference<Vector3> savedBoneLocalPosition;

    public void ProcessRootMotion(AnimationStream stream) { }

    public void ProcessAnimation(AnimationStream stream)
    {
        if (hasBlendShapes)
        {
            for (int i = 0; i < blendShapeMapping.Length; i++)
                savedBlendShapeWeights[i] = handles[blendShapeMapping[i]].GetFloat(stream);
        }

        if (hasValidEyes)
        {
            savedEyeLocalRotations[0] = leftEye.GetLocalRotation(stream);
            savedEyeLocalRotations[1] = rightEye.GetLocalRotation(stream);
        }

        savedBoneLocalPosition.Value = targets[0].GetLocalPosition(stream);
        for (int i = 0; i < targets.Length; i++)
            savedBoneLocalRotations[i] = targets[i].GetLocalRotation(stream);
    }
}
