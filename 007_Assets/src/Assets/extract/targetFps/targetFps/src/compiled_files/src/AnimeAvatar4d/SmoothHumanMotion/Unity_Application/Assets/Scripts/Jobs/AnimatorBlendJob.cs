/*
 * Holds the native containers for the animator blend state: single values such as node weights and
 * flags sit in NativeReference fields, while per-shape and per-bone values saved before the blend
 * sit in NativeArray fields. Destroy disposes only the containers whose IsCreated is true, so
 * fields that were never allocated are skipped.
 */
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Animations;

public class AnimatorBlendJobData
{
    public NativeReference<float> animatorNodeWeight;

    // Blendshape blend state.
    public NativeReference<float> currentAIBlendShapeWeight;
    public NativeReference<bool> faceOverrideActive;
    public NativeReference<float> currentFaceOverrideWeight;
    public NativeReference<float> aiFaceLiveliness;
    // Blend mode per ARKit shape.
    public NativeArray<byte> emotionBlendMode;
    // Values saved before the blend.
    public NativeArray<float> savedBlendShapeWeights;
    public NativeArray<quaternion> savedEyeLocalRotations;
    public NativeArray<quaternion> savedBoneLocalRotations;
    public NativeReference<Vector3> savedBoneLocalPosition;

    /// <summary>
    /// Releases only the native containers. The owner must call it, because nothing else in the
    /// class frees them.
    /// </summary>
    public void Destroy()
    {
        if (animatorNodeWeight.IsCreated) animatorNodeWeight.Dispose();
        if (currentAIBlendShapeWeight.IsCreated) currentAIBlendShapeWeight.Dispose();
        if (faceOverrideActive.IsCreated) faceOverrideActive.Dispose();
        if (currentFaceOverrideWeight.IsCreated) currentFaceOverrideWeight.Dispose();
        if (aiFaceLiveliness.IsCreated) aiFaceLiveliness.Dispose();
        if (emotionBlendMode.IsCreated) emotionBlendMode.Dispose();
        if (savedBlendShapeWeights.IsCreated) savedBlendShapeWeights.Dispose();
        if (savedEyeLocalRotations.IsCreated) savedEyeLocalRotations.Dispose();
        if (savedBoneLocalRotations.IsCreated) savedBoneLocalRotations.Dispose();
        if (savedBoneLocalPosition.IsCreated) savedBoneLocalPosition.Dispose();
    }
}
