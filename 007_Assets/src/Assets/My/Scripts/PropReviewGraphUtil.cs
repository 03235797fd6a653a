using Unity.Burst;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

// Burst-compiled apply job: the only extra graph work of the review snapshot (no managed callback).
// Sets the bound transforms to the snapshot sample (stream-local TRS); visible[i] == 0 transforms are
// left untouched.
[BurstCompile]
public struct PropReviewApplyJob : IAnimationJob
{
    public NativeArray<TransformStreamHandle> handles;
    [ReadOnly]
    public NativeArray<float> values; // 10 floats per transform: position.xyz, rotation.xyzw, scale.xyz
    [ReadOnly]
    public NativeArray<byte> visible;

    public void ProcessAnimation(AnimationStream stream)
    {
        for (int i = 0; i < handles.Length; i++)
        {
            if (visible[i] == 0)
                continue;
            // Handles are copied out of the array, so a resolve must be written back or it repeats
            // every frame.
            TransformStreamHandle handle = handles[i];
            if (!handle.IsValid(stream))
                continue;
            if (!handle.IsResolved(stream))
            {
                handle.Resolve(stream);
                handles[i] = handle;
                if (!handle.IsResolved(stream))
                    continue;
            }

            // Index i matches the order of transforms bound in CreateApplyPlayable, so i * 10 is
            // its value slice.
            int o = i * AnimatedPropsRoot.VALUES_PER_TRANSFORM;
            handle.SetLocalPosition(stream, new float3(values[o + 0], values[o + 1], values[o + 2]));
            handle.SetLocalRotation(stream, new quaternion(values[o + 3], values[o + 4], values[o + 5], values[o + 6]));
            handle.SetLocalScale(stream, new float3(values[o + 7], values[o + 8], values[o + 9]));
        }
    }

    public void ProcessRootMotion(AnimationStream stream)
    {
    }
}

public static class PropReviewGraphUtil
{
    // Appends one script playable after the given input and registers its arrays on jobData.
    public static Playable CreateApplyPlayable(PlayableGraph graph, Playable input, Animator animator, AnimationJobData jobData)
    {
        AnimatedPropsRoot root = animator.GetComponent<AnimatedPropsRoot>();
        // Without a props root the graph is left unchanged and no review arrays are created.
        if (root == null)
            return input;

        // Transform order is the snapshot contract: root first, then each prop's GetComponentsInChildren(true) order.
        var transforms = new System.Collections.Generic.List<Transform> { root.propsRoot };
        // Reads props and reviewTransforms, so AnimatedPropsRoot.Awake must already have run.
        root.propsRootValuesOffset = 0;
        foreach (AnimatedProp prop in root.props)
        {
            // With the root first and a prop of 3 transforms next, that prop starts at 10 and the
            // following prop at 40.
            prop.reviewValuesOffset = transforms.Count * AnimatedPropsRoot.VALUES_PER_TRANSFORM;
            transforms.AddRange(prop.reviewTransforms);
        }

        var handles = new NativeArray<TransformStreamHandle>(transforms.Count, Allocator.Persistent);
        for (int i = 0; i < transforms.Count; i++)
            handles[i] = animator.BindStreamTransform(transforms[i]);

        jobData.propReviewHandles = handles;
        jobData.propReviewValues = new NativeArray<float>(transforms.Count * AnimatedPropsRoot.VALUES_PER_TRANSFORM, Allocator.Persistent);
        // One flag per transform, all zero at creation, so the job writes nothing until review
        // sets them.
        jobData.propReviewVisible = new NativeArray<byte>(transforms.Count, Allocator.Persistent);

        var job = new PropReviewApplyJob
        {
            handles = handles,
            values = jobData.propReviewValues,
            visible = jobData.propReviewVisible
        };
        var apply = AnimationScriptPlayable.Create(graph, job);
        // The job receives the input's output stream on port 0 at full weight, so its writes come
        // after the input's animation.
        apply.AddInput(input, 0, 1f);
        return apply;
    }
}
