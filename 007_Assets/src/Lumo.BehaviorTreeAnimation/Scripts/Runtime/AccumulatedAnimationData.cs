/*
 * Collects body-animation chunks by appending their position and rotation floats to two persistent
 * native lists. It then hands out the whole-frame total as one animation copied into
 * AIAnimationData's shared arrays. Clear empties the lists for reuse, and Destroy must be called
 * to free them.
 */
using Unity.Collections;

public class AccumulatedAnimationData
{
    private NativeList<float> positions;
    private NativeList<float> rotations;

    private readonly int positionsFrameLength;
    private readonly int rotationsFrameLength;
    
    public AccumulatedAnimationData(int positionsFrameLength, int rotationsFrameLength)
    {
	    this.positionsFrameLength = positionsFrameLength;
	    this.rotationsFrameLength = rotationsFrameLength;
        positions = new NativeList<float>(positionsFrameLength * 30, Allocator.Persistent);
        rotations = new NativeList<float>(rotationsFrameLength * 30, Allocator.Persistent);
    }
    
    public void Add(AIAnimationData animationData)
    {
        positions.AddRange(animationData.positions);
        rotations.AddRange(animationData.rotations);
    }
    
    public void Clear()
    {
        positions.Clear();
        rotations.Clear();
    }

    public int FramesCount => positions.Length / positionsFrameLength;

    public AIAnimationData GetAnimationData()
    {
	    int framesCount = FramesCount;
	    // Both slices are cut to whole frames, e.g. 10 position floats with a frame length of 3
	    // give 3 frames and 9 floats; rotations must hold at least that many frames.
	    return AIAnimationData.CreateOnSharedArrays(positions.AsArray().GetSubArray(0, positionsFrameLength * framesCount), rotations.AsArray().GetSubArray(0, rotationsFrameLength * framesCount), framesCount);
    }

    public void Destroy()
    {
        positions.Dispose();
        rotations.Dispose();
    }
}
