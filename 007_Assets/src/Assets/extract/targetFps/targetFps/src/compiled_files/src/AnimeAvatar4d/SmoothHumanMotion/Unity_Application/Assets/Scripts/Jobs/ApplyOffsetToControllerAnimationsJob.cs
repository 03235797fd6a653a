using Unity.Burst;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Animations;

/// <summary>
/// Applies the current AI hips offset to the hips during Animator Controller playback,
/// and to the props root as well when there is one.
/// </summary>
[BurstCompile]
public struct ApplyOffsetToControllerAnimationsJob : IAnimationJob
{
    public TransformStreamHandle hips;
    /// <summary>
    /// The job only reads the offset; its value is set outside the job.
    /// </summary>
    [ReadOnly] public NativeReference<Vector3> hipsOffset;
    public bool hasPropsRoot;
    public TransformStreamHandle propsRoot;

    public void ProcessAnimation(AnimationStream stream)
    {
        Vector3 hp = hips.GetPosition(stream);
        // The offset is added to whatever hips position the stream holds at this point in the
        // graph.
        hp += hipsOffset.Value;
        hips.SetPosition(stream, hp);

        if (hasPropsRoot)
        {
            Vector3 pp = propsRoot.GetPosition(stream);
            // The props root moves by the same vector so it stays aligned with the hips.
            pp += hipsOffset.Value;
            propsRoot.SetPosition(stream, pp);
        }
    }

    public void ProcessRootMotion(AnimationStream stream) { }
}
