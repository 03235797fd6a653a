/*
 * Bundles the native buffers and the job handle for a closest-frame search, together with a
 * NOT_RUN, RUN or COMPLETED state. All allocations are persistent, so garbage collection does not
 * free them, and Destroy must be called exactly once to release them.
 */
using Unity.Collections;
using Unity.Jobs;

public class FindClosestFrameData
{
    public NativeReference<int> positionIndex;
    public NativeReference<int> rotationIndex;
    public NativeArray<float> framePositions;
    public NativeArray<float> frameRotations;
    public JobHandle jobHandle;
    public State state = State.NOT_RUN;
    
    /// <summary>
    /// The result indices start at -1. The frame buffers are sized from the animation data's frame
    /// lengths and are left uninitialised, so their contents are undefined until written.
    /// </summary>
    public static FindClosestFrameData CreateData(CharacterAnimationData animationData)
    {
        return new FindClosestFrameData
        {
            positionIndex = new NativeReference<int>(-1, Allocator.Persistent),
            rotationIndex = new NativeReference<int>(-1, Allocator.Persistent),
            framePositions = new NativeArray<float>(animationData.PositionsFrameLength, Allocator.Persistent, NativeArrayOptions.UninitializedMemory),
            frameRotations = new NativeArray<float>(animationData.RotationsFrameLength, Allocator.Persistent, NativeArrayOptions.UninitializedMemory)
        };
    }
    
    public void Destroy()
    {
        positionIndex.Dispose();
        rotationIndex.Dispose();
        framePositions.Dispose();
        frameRotations.Dispose();
    }

    public enum State
    {
        NOT_RUN,
        RUN,
        COMPLETED
    }
}
