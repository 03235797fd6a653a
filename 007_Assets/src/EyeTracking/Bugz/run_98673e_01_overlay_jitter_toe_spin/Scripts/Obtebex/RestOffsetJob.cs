using Unity.Burst;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Animations;
using AnimationMath;

/// <summary>
/// AnimationJob that applies the pelvis lift and the per-leg bind-pose deltas
/// to its input stream. When an AnimatedPropsRoot is present, PropsRoot is
/// moved by the same world offset as the pelvis.
/// </summary>
[BurstCompile]
public struct RestOffsetJob : IAnimationJob {

    public NativeArray<RestOffsetLeg> legs;

    public TransformStreamHandle pelvis;
    public NativeReference<float3> pelvisLocalLift;

    /// <summary>True when the animator has an AnimatedPropsRoot script.</summary>
    public bool hasPropsRoot;
    public TransformStreamHandle propsRoot;

    public void ProcessAnimation(AnimationStream stream) {
        // The world position is read before the lift so the world-space move can be measured and
        // copied to propsRoot.
        float3 beforePose = pelvis.GetPosition(stream);

        float3 localPosition = pelvis.GetLocalPosition(stream);
        pelvis.SetLocalPosition(stream, localPosition + pelvisLocalLift.Value);

        if (hasPropsRoot) {
            // Measured in world space, so the parent's rotation and scale are included and
            // PropsRoot moves exactly as the pelvis did.
            float3 offset = (float3) pelvis.GetPosition(stream) - beforePose;
            float3 propsRootPosition = propsRoot.GetPosition(stream);
            propsRoot.SetPosition(stream, propsRootPosition + offset);
        }

        for (int l = 0; l < legs.Length; l++) {
            RestOffsetLeg leg = legs[l];
            // Absent legs have unbound handles.
            if (!leg.present) {
                continue;
            }

            quaternion footPose = leg.foot.GetLocalRotation(stream);
            leg.foot.SetLocalRotation(stream, RestOffsetMath.ApplyRoot(footPose, leg.footDelta));

            quaternion ballPose = leg.ball.GetLocalRotation(stream);
            leg.ball.SetLocalRotation(stream, RestOffsetMath.ApplyChild(ballPose, leg.footDelta, leg.ballDelta));
        }
    }

    public void ProcessRootMotion(AnimationStream stream) {
    }
}
