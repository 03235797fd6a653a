/*
 * Scrubs a recorded weight list: currentFrameTime from 0 to 1 picks a frame across the whole list,
 * which is then written to the renderer.
 */
using Unity.Collections;
using UnityEngine;
using UnityEngine.Playables;

public class BlendShapesReviewPlayableBehaviour : PlayableBehaviour
{
    public SkinnedMeshRenderer skinnedMeshRenderer;
    public NativeList<float> weights;
    public float currentFrameTime;
    public System.Collections.Generic.List<int> blendShapeMapping;

    public override void ProcessFrame(Playable playable, FrameData info, object playerData)
    {
        base.ProcessFrame(playable, info, playerData);

        if (weights.Length <= 0) return;

        var elapsedTime = currentFrameTime;

        // Values outside 0..1 leave the shapes as they are.
        if (elapsedTime < 0f || elapsedTime > 1) return;

        // With 11 frames and currentFrameTime 0.5, (11-1)*0.5 gives frame 5; the result is
        // multiplied back into a float offset.
        var currentFrameIndex = (int)((weights.Length / CharacterAnimationData.BLEND_SHAPES_COUNT - 1) * currentFrameTime) * CharacterAnimationData.BLEND_SHAPES_COUNT;
        for (int i = 0; i < CharacterAnimationData.BLEND_SHAPES_COUNT; i++)
        {
            SetValue(i, weights[currentFrameIndex + i] * 100);
        }
    }

    private void SetValue(int i, float value)
    {
        var index = blendShapeMapping[i];
        skinnedMeshRenderer.SetBlendShapeWeight(index, value);
    }
}
