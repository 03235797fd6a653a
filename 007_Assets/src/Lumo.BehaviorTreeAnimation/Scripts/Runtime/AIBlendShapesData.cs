/*
 * Holds per-frame face blend-shape weights as a flat float array with a frame count. It is built
 * either straight from a baked animation asset or by copying caller data into one static shared
 * list. The shared list is created on first use, cleared and refilled by each shared call, and
 * freed only by DisposeShared. A result built on it therefore stays valid only until the next such
 * call, so callers must use or copy it first.
 */
using Unity.Collections;
using UnityEngine;

public struct AIBlendShapesData
{
    /// <summary>
    /// frameCount 0 and an uncreated weights array mark missing blend-shape data.
    /// </summary>
    public static AIBlendShapesData EMPTY = new()
    {
        frameCount = 0
    };
    
    public NativeArray<float> weights;
    public int frameCount;
    
    public static NativeList<float> TEMP_WEIGHTS;
    
    public static void DisposeShared()
    {
        if (TEMP_WEIGHTS.IsCreated)
            TEMP_WEIGHTS.Dispose();
    }

	public static AIBlendShapesData Create(BakedAnimation bakedAnimation)
	{
        if (bakedAnimation == null || bakedAnimation.bakedBlendShapes == null)
        {
            Debug.LogError("BakedAnimation '" + (bakedAnimation != null ? bakedAnimation.name : "null") + "' is missing bakedBlendShapes; returning EMPTY.");
            return EMPTY;
        }
        var weights = bakedAnimation.bakedBlendShapes.GetData<float>();
		// Each frame holds BLEND_SHAPES_COUNT (52) weights, so 520 floats give 10 frames, and any
		// partial trailing frame is dropped.
		var framesCount = weights.Length / CharacterAnimationData.BLEND_SHAPES_COUNT;
		return new AIBlendShapesData()
        {
            weights = weights,
            frameCount = framesCount
		};
	}
    
    public static unsafe AIBlendShapesData CreateOnSharedArray(float[] weights, int frameCount, int frameLength)
    {
        int totalByteCount = frameCount * frameLength;
        if (!TEMP_WEIGHTS.IsCreated)
	        TEMP_WEIGHTS = new NativeList<float>(totalByteCount, Allocator.Persistent);
        TEMP_WEIGHTS.Clear();
        fixed(float* p_weights = weights)
			TEMP_WEIGHTS.AddRange(p_weights, totalByteCount);
        return new AIBlendShapesData
        {
            weights = TEMP_WEIGHTS.AsArray(),
			frameCount = frameCount
        };
    }
    
    public static AIBlendShapesData CreateOnSharedArray(NativeArray<float> weights, int frameLength)
    {
        if (!TEMP_WEIGHTS.IsCreated)
            TEMP_WEIGHTS = new NativeList<float>(weights.Length, Allocator.Persistent);
        TEMP_WEIGHTS.Clear();
        TEMP_WEIGHTS.AddRange(weights);
        return new AIBlendShapesData
        {
            weights = TEMP_WEIGHTS.AsArray(),
            frameCount = weights.Length / frameLength
        };
    }
}
