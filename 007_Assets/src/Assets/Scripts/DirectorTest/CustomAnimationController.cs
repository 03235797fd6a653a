/*
 * Mixes a hand-written animation job with an Animator Controller through a PlayableGraph. Input 0
 * of a two-input mixer is a script playable that sets the first child's height from a precomputed
 * table, input 1 plays the controller, and weight cross-fades between them. Update advances the
 * job's frame index and pushes it back into the playable. The graph plays while the component is
 * enabled and is destroyed along with the table.
 */
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

public class CustomAnimationController : MonoBehaviour
{
    public RuntimeAnimatorController controller;
    private PlayableGraph graph;
    [Range(0, 1f)]
    public float weight;
    AnimationScriptPlayable animationScriptPlayable;
    AnimationMixerPlayable mixerPlayable;

    NativeArray<float> frames;
    public void Awake()
    {
        
        Animator animator = this.GetComponent<Animator>();
        
        graph = PlayableGraph.Create();

        AnimationPlayableOutput output = AnimationPlayableOutput.Create(graph, "output", animator);
        mixerPlayable = AnimationMixerPlayable.Create(graph, 2);
        output.SetSourcePlayable(mixerPlayable);

        AnimationJob animationJob = default;
        
        
        animationJob.rootHandle = animator.BindStreamTransform(this.gameObject.transform);
        animationJob.childHandle = animator.BindStreamTransform(this.gameObject.transform.GetChild(0));
        
        // 200 heights from 0 to 1.99 in steps of 0.01.
        frames = new NativeArray<float>(200, Allocator.Persistent);
        animationJob.frames = frames;
        for (int i = 0; i < 200; i++)
        {
            frames[i] = (0.01f) * i;
        }
        
        animationScriptPlayable = AnimationScriptPlayable.Create(graph, animationJob);
        AnimatorControllerPlayable controllerPlayable = AnimatorControllerPlayable.Create(graph, controller);
        
        graph.Connect(animationScriptPlayable, 0, mixerPlayable, 0);
        graph.Connect(controllerPlayable, 0, mixerPlayable, 1);
        graph.Play();
    }

    private void Update()
    {
        // GetJobData returns a copy of the struct, so the incremented index only reaches the job
        // through SetJobData.
        AnimationJob job= animationScriptPlayable.GetJobData<AnimationJob>();
        // Wraps to 0 after index 199, the last entry.
        if (job.frameIndex >= job.frames.Length - 1) job.frameIndex = 0;
        else job.frameIndex++;
        
        animationScriptPlayable.SetJobData(job);
        
        
        weight = Mathf.Clamp01(weight);
        // A weight of 0 plays only the job, and a weight of 1 plays only the controller.
        mixerPlayable.SetInputWeight(0, 1 - weight);
        mixerPlayable.SetInputWeight(1, weight);
    }
    
    

    private void OnEnable()
    {
        graph.Play();
    }

    private void OnDisable()
    {
        graph.Stop();
    }

    private void OnDestroy()
    {
        graph.Destroy();
        // The graph is destroyed before the table it references is freed.
        frames.Dispose();
    }

    [Unity.Burst.BurstCompile]
    public struct AnimationJob : IAnimationJob

    {
        public NativeArray<float> frames;
        public int frameIndex;
        public TransformStreamHandle rootHandle;
        public TransformStreamHandle childHandle;
        public void ProcessAnimation(AnimationStream stream)
        {
            // Even indices reuse the previous sample, so the child holds each odd entry for two
            // frames: index 2 reads frames[1], index 4 reads frames[3], and index 0 reads
            // frames[0].
            if( frameIndex % 2 == 0) childHandle.SetLocalPosition(stream, new Vector3(0, frames[math.max(0, frameIndex-1)], 0));
            else childHandle.SetLocalPosition(stream, new Vector3(0, frames[frameIndex], 0));
        }

        public void ProcessRootMotion(AnimationStream stream)
        {
        }
    }
}
