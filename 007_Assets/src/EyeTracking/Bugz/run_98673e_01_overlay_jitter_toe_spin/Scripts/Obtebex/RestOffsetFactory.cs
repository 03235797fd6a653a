using System.Collections.Generic;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

/// <summary>
/// Creates the RestOffsetJob script playable and its main-thread data.
/// </summary>
public static class RestOffsetFactory {

    /// <summary>
    /// Creates the RestOffsetJob script playable, stores its data in jobData,
    /// and adds the playback source as input 0 with weight 1.
    /// </summary>
    public static AnimationScriptPlayable CreatePlayable(PlayableGraph graph, Animator animator, BonesMapping bonesMapping, AnimationJobData jobData, AnimationScriptPlayable input) {
        // The job and jobData share the same native containers, so main-thread writes to legs and
        // pelvisLocalLift reach the running job without a rebuild.
        RestOffsetJob job = CreateJob(bonesMapping, animator, out RestOffsetJobData data);
        jobData.restOffsetJobData = data;
        AnimationScriptPlayable playable = AnimationScriptPlayable.Create(graph, job);
        // The playback source is the only input, at full weight.
        playable.AddInput(input, 0, 1.0f);
        return playable;
    }

    /// <summary>Binds both legs and the pelvis, allocates the lift, captures defaults.</summary>
    public static RestOffsetJob CreateJob(BonesMapping bonesMapping, Animator animator, out RestOffsetJobData jobData) {
        List<Transform> target = bonesMapping.targetBones;
        NativeArray<RestOffsetLeg> legs = new NativeArray<RestOffsetLeg>(2, Allocator.Persistent);
        // Index 0 is left and 1 is right, matching RestOffsetJobData.LEFT and RIGHT.
        legs[0] = CreateLeg(target, animator, BoneTypeObtebex.FOOT_L, BoneTypeObtebex.BALL_L);
        legs[1] = CreateLeg(target, animator, BoneTypeObtebex.FOOT_R, BoneTypeObtebex.BALL_R);

        jobData = new RestOffsetJobData {
            legs = legs,
            pelvisLocalLift = new NativeReference<float3>(float3.zero, Allocator.Persistent),
            defaultPose = CaptureRestPose(bonesMapping),
        };

        RestOffsetJob job = new RestOffsetJob {
            legs = jobData.legs,
            pelvis = animator.BindStreamTransform(target[(int) BoneTypeObtebex.PELVIS_TRANSLATION]),
            pelvisLocalLift = jobData.pelvisLocalLift,
        };

        // hasPropsRoot stays false and propsRoot unbound when the script is absent.
        AnimatedPropsRoot propsScript = animator.GetComponent<AnimatedPropsRoot>();
        if (propsScript != null) {
            job.hasPropsRoot = true;
            job.propsRoot = animator.BindStreamTransform(propsScript.propsRoot);
        }

        return job;
    }

    /// <summary>Captures the scene's bind pose from its bonesMapping.</summary>
    public static FeetRestPose CaptureRestPose(BonesMapping bonesMapping) {
        List<Transform> target = bonesMapping.targetBones;
        FeetRestPose pose = new FeetRestPose();
        FeetRestPoseReader.ReadLeg(target[(int) BoneTypeObtebex.FOOT_L], target[(int) BoneTypeObtebex.BALL_L], pose.left);
        FeetRestPoseReader.ReadLeg(target[(int) BoneTypeObtebex.FOOT_R], target[(int) BoneTypeObtebex.BALL_R], pose.right);
        FeetRestPoseReader.ReadPelvis(target[(int) BoneTypeObtebex.PELVIS_TRANSLATION], pose);
        return pose;
    }

    /// <summary>
    /// Builds one leg with its index pair. A null foot or ball yields a leg
    /// with present = false and no handles; the bone indices are kept.
    /// </summary>
    private static RestOffsetLeg CreateLeg(List<Transform> target, Animator animator, BoneTypeObtebex footType, BoneTypeObtebex ballType) {
        Transform foot = target[(int) footType];
        Transform ball = target[(int) ballType];
        RestOffsetLeg leg = new RestOffsetLeg {
            footIndex = (int) footType,
            ballIndex = (int) ballType,
            footDelta = Unity.Mathematics.quaternion.identity,
            ballDelta = Unity.Mathematics.quaternion.identity,
        };
        // No handles are bound here, so the job and UndoOnFrames must skip legs whose present flag
        // is false.
        if (foot == null || ball == null) {
            return leg;
        }
        leg.present = true;
        leg.foot = animator.BindStreamTransform(foot);
        leg.ball = animator.BindStreamTransform(ball);
        return leg;
    }
}
