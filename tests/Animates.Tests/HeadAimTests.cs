using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using UnityEngine.StandIn;
using Xunit;

// J2/J60: the head-aim job turns the head toward the camera target, within its angle limit, over a played graph.
public class HeadAimTests
{
    [Theory]
    [InlineData(60f, 45f, 45f)]     // inside the limit: aims fully
    [InlineData(20f, 30f, 12.96f)]  // past the limit: clamped to it and faded
    [InlineData(20f, 60f, 0f)]      // past the limit + 25: no aim
    [InlineData(60f, 45f, 45f, 20f)] // a bowing body (the head's parent pitched): the head still aims at the target
    public void HeadTurnsTowardTheTargetUpToItsLimit(float limit, float targetYaw, float expectedYaw, float rootPitch = 0f)
    {
        Player.Reset();
        var root = new GameObject("Character");
        var animator = root.AddComponent<Animator>();
        root.transform.rotation = Quaternion.Euler(rootPitch, 0f, 0f);
        var head = new GameObject("Head").transform;
        head.SetParent(root.transform, false);
        head.position = new Vector3(0f, 1.6f, 0f);
        var target = new GameObject("Camera").transform;
        target.position = new Vector3(Mathf.Tan(targetYaw * Mathf.Deg2Rad), 1.6f, 1f);

        var job = new HeadAimAnimationJob
        {
            boneHandles = new NativeArray<TransformStreamHandle>(new[] { animator.BindStreamTransform(head) }, Allocator.Persistent),
            boneWeights = new NativeArray<float>(new[] { 1f }, Allocator.Persistent),
            boneMinLimits = new NativeArray<float>(new[] { -limit }, Allocator.Persistent),
            boneMaxLimits = new NativeArray<float>(new[] { limit }, Allocator.Persistent),
            targetHandle = animator.BindSceneTransform(target),
            aimAxis = new float3(0f, 0f, 1f),
            upAxis = new float3(0f, 1f, 0f),
            decay = 1000f,
            enabled = new NativeReference<bool>(true, Allocator.Persistent),
            globalWeight = new NativeReference<float>(1f, Allocator.Persistent),
            smoothedDeltaRotations = new NativeArray<quaternion>(1, Allocator.Persistent),
        };
        var graph = PlayableGraph.Create("HeadAim");
        var output = AnimationPlayableOutput.Create(graph, "Out", animator);
        output.SetSourcePlayable(AnimationScriptPlayable.Create(graph, job));
        graph.Play();
        for (int i = 0; i < 5; i++)
        {
            head.localRotation = Quaternion.identity; // the animation pose each frame
            Player.Frame(1f / 30f);
        }

        Vector3 forward = head.rotation * Vector3.forward;
        Assert.Equal(expectedYaw, Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg, 1);
        Assert.Equal(0f, forward.y, 3);
    }
}
