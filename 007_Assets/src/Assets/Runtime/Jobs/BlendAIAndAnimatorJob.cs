using UnityEngine;
using UnityEngine.Animations;
using Unity.Collections;
using Unity.Burst;
using Unity.Mathematics;

/// <summary>
/// Blends AI-driven animation and Animator Controller animation on a single output layer.
/// 
/// Processing order within ProcessAnimation:
///   1. Blend every blend shape toward the AI value by <c>currentAIBlendShapeWeight</c>,
///      then apply the per-shape emotion blend mode by <c>currentFaceOverrideWeight</c>
///   2. Blend eye bone rotations toward the AI value by <c>currentAIBlendShapeWeight</c>
///   3. Blend targets[0] position toward the saved state by <c>animatorNodeWeight</c>
///   4. Blend targets[i] rotation toward the saved state by <c>animatorNodeWeight</c>
/// </summary>
[BurstCompile]
public struct BlendAIAndAnimatorJob : IAnimationJob
{
    // -------------------------------------------------------------------------
    // Per-frame state
    // -------------------------------------------------------------------------
    public NativeArray<PropertyStreamHandle> handles;

    /// <summary>
    /// Index i selects the handle index, the saved weight and the emotion mode.
    /// savedBlendShapeWeights and emotionBlendMode must be at least as long as this mapping.
    /// </summary>
    public NativeArray<int> blendShapeMapping;
    public TransformStreamHandle leftEye;
    public TransformStreamHandle rightEye;
    public bool hasValidEyes;
    public bool hasBlendShapes;

    public NativeArray<float> savedBlendShapeWeights;
    /// <summary>Indexing 0 - left, 1 - right</summary>
    
    public NativeArray<quaternion> savedEyeLocalRotations;

    // Saved local rotations for the animated bone chain (mirrors targets[])
    public NativeArray<TransformStreamHandle> targets;
    /// <summary>
    /// Must hold at least targets.Length entries. targets must not be empty, because targets[0] is
    /// read even when no blending is wanted.
    /// </summary>
    public NativeArray<quaternion> savedBoneLocalRotations;
    public NativeReference<Vector3> savedBoneLocalPosition;

    public NativeReference<float> currentAIBlendShapeWeight;

    public NativeReference<bool> isAIBlendshapesBufferInIdleState;

    public NativeReference<float> animatorNodeWeight;

    public NativeReference<bool> faceOverrideActive;
    public NativeReference<float> currentFaceOverrideWeight;
    public NativeReference<float> aiFaceLiveliness;

    /// <summary>Blend mode per blend shape, indexed like blendShapeMapping</summary>
    public NativeArray<byte> emotionBlendMode;

    // -------------------------------------------------------------------------
    // Emotion blend mode per blend shape
    // 0 = Max(saved, liveliness * ai)
    // 1 = plain AI/animator blend
    // 2 = saved animator value
    // -------------------------------------------------------------------------
    public const byte EMOTION_BLEND_MAX  = 0;
    public const byte EMOTION_BLEND_AI   = 1;
    public const byte EMOTION_BLEND_ANIMATOR = 2;

    /// <summary>
    /// Returns how a given blend shape index should be blended when an AI emotion clip is active.
    /// Indices 14–40 and 51 use the AI blend, indices 0–13 keep the animator value,
    /// all other indices use the max blend.
    /// </summary>
    public static byte GetEmotionBlendMode(int obtebexBlendShapeIndex)
    {
        // Negative or unlisted indices fall through to EMOTION_BLEND_MAX.
        if ((obtebexBlendShapeIndex >= 14 && obtebexBlendShapeIndex <= 40) || obtebexBlendShapeIndex == 51)
            return EMOTION_BLEND_AI;

        if (obtebexBlendShapeIndex >= 0 && obtebexBlendShapeIndex <= 13)
            return EMOTION_BLEND_ANIMATOR;

        return EMOTION_BLEND_MAX;
    }

    public void ProcessRootMotion(AnimationStream stream) { }

    public void ProcessAnimation(AnimationStream stream)
    {
        float blendWeight = 0f;
        
        // While the AI buffer is idle, the AI share is the complement of the animator weight.
        // Otherwise AI drives the face fully.
        if (isAIBlendshapesBufferInIdleState.Value)
            blendWeight = 1f - animatorNodeWeight.Value;
        else
            blendWeight = 1f;
        
        // With decay 12 at dt = 1/60, x = 0.2, so FastNegexp ≈ 0.819. Each frame then moves about
        // 18% of the way to the target.
        float interpolationFactor = AnimationUtil.GetInterpolationFactor(12f, stream.deltaTime);

        // The smoothed weights persist in NativeReferences across frames, so target changes ease
        // in instead of snapping.
        currentAIBlendShapeWeight.Value = math.lerp(currentAIBlendShapeWeight.Value, blendWeight, interpolationFactor);
        float currentBSWeight = currentAIBlendShapeWeight.Value;

        float faceOverrideTarget = faceOverrideActive.Value ? 1f : 0f;
        currentFaceOverrideWeight.Value = math.lerp(currentFaceOverrideWeight.Value, faceOverrideTarget, interpolationFactor);
        float faceOverrideWeight = currentFaceOverrideWeight.Value;

        // 1. Per-blend-shape lerp
        if (hasBlendShapes)
        {
            for (int i = 0; i < blendShapeMapping.Length; i++)
            {
                int bindex = blendShapeMapping[i];
                float saved = savedBlendShapeWeights[i];
                float ai = handles[bindex].GetFloat(stream);
                float blended = math.lerp(saved, ai, currentBSWeight);

                // Per-mode override, faded in by the face override weight.
                float overridden = blended;
                byte mode = emotionBlendMode[i];
                // EMOTION_BLEND_AI has no case, so for that mode overridden stays equal to the
                // plain blend.
                switch (mode)
                {
                    case EMOTION_BLEND_MAX:
                        overridden = math.max(saved, aiFaceLiveliness.Value * ai);
                        break;
                    case EMOTION_BLEND_ANIMATOR:
                        overridden = saved;
                        break;
                }

                // A face override weight of 0 keeps the plain AI/animator blend. A weight of 1
                // uses the per-mode result.
                blended = math.lerp(blended, overridden, faceOverrideWeight);
                handles[bindex].SetFloat(stream, blended);
            }
        }

        // 2. Eye bone rotation lerp (independent from blendshapes; driven by currentBSWeight)
        if (hasValidEyes)
        {
            quaternion savedLeft = savedEyeLocalRotations[0];
            quaternion savedRight = savedEyeLocalRotations[1];

            quaternion aiLeft = (quaternion)leftEye.GetLocalRotation(stream);
            quaternion aiRight = (quaternion)rightEye.GetLocalRotation(stream);

            // A weight of 0 keeps the saved eye pose and a weight of 1 keeps the AI pose.
            leftEye.SetLocalRotation(stream, (Quaternion)math.slerp(savedLeft, aiLeft, currentBSWeight));
            rightEye.SetLocalRotation(stream, (Quaternion)math.slerp(savedRight, aiRight, currentBSWeight));
        }

        // 3-4. Bone chain position and rotation lerp (driven by animatorNodeWeight)
        Vector3 currentPos = targets[0].GetLocalPosition(stream);
        // Only targets[0] gets a position blend. The direction is opposite to the eyes: a
        // nodeWeight of 1 gives the saved pose and 0 keeps the stream value.
        Vector3 savedPos   = savedBoneLocalPosition.Value;
        float nodeWeight   = animatorNodeWeight.Value;
        targets[0].SetLocalPosition(stream, Vector3.Lerp(currentPos, savedPos, nodeWeight));

        for (int i = 0; i < targets.Length; i++)
        {
            quaternion current = (quaternion)targets[i].GetLocalRotation(stream);
            quaternion saved   = savedBoneLocalRotations[i];
            targets[i].SetLocalRotation(stream, (Quaternion)math.slerp(current, saved, nodeWeight));
        }
    }
}
