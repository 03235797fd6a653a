/*
 * Builds and runs the character's animation graph in code, with no animator controller. A review
 * playback job feeds a job that drives character bones from virtual bones, and its result passes
 * through a foot IK job to the animator output. As a speech data listener, it loads each incoming
 * batch into the review buffer and restarts review playback. Each frame it advances playback and
 * pushes the foot IK settings into the job's native data; gizmos draw the IK targets, and
 * OnDestroy frees the IK data.
 */
using Animation;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine.TextCore;

public class SimpleCharacterAnimationPlayer : MonoBehaviour, ISpeechDataSourceListener
{   
    [Range(0f, 1f)]
    [Tooltip("Overall foot IK weight, pushed into the job every frame — live-editable in play mode.")]
    public float footIKWeight = 1f;
    
    public CharacterData characterData;
    public ObtebexAnimationGenerationController source;
    
    [Header("Foot IK")]
    public FootIKSettings footIKSettings; // drag the asset here
    /// <summary>
    /// Created by FootIKFactory.CreateJob in Init and null before that, which is why Update and the
    /// gizmos test it.
    /// </summary>
    private FootIKJobData footIKJobData;
    
    
    private void Start()
    {
        // Init runs before registering as a listener, because OnSpeechDataUpdated writes into
        // aiJobData, which Init creates.
        Init(characterData);
        
        if (source != null) source.AddListener(this);
        else Debug.LogWarning("SimpleCharacterPlayableGraph: speech data source is not assigned.");
    }
    
    private void Update()
    {
        AICharacterController.UpdateReview(characterData, Time.deltaTime);
        
        // guard against the Null Reference
        if (footIKJobData != null && footIKJobData.weight.IsCreated)
            footIKJobData.weight.Value = footIKWeight;
        
        // --- Foot IK live weights ---
        
        if (footIKJobData != null && footIKJobData.parameters.IsCreated && footIKSettings != null)
        {
            // The whole settings struct is copied each frame so inspector edits apply live. The
            // floor height is resolved again from those parameters and the animator's current
            // world Y.
            var p = footIKSettings.parameters;
            footIKJobData.parameters.Value = p;
            footIKJobData.floorY.Value =
                FootIKFactory.ResolveFloorY(
                    in p,
                    characterData.animationData.animator.transform.position.y);
        }
        
        
    }
    
    private void LateUpdate() {}

    /// <summary>
    /// Replaces the review buffer with the batch, marks its frame count as read and starts review
    /// playback at progress 0, unpaused. While reviewAnimationMode is true, the timeline receiver
    /// skips command markers.
    /// </summary>
    public void OnSpeechDataUpdated(AISpeechData aiSpeechData)
    {
        var animationData = aiSpeechData.animationData;
        AICharacterController.FillReviewBuffer(
            animationData.positions,
            animationData.rotations,
            characterData.animationData);
        characterData.animationData.aiJobData.lastReadFrameNumber.Value = animationData.framesCount;
        
        var reviewModeData = characterData.reviewModeData;
        reviewModeData.reviewAnimationMode = true;
        reviewModeData.reviewPlaybackProgress = 0f;
        reviewModeData.reviewPlaybackPaused = false;
    }
    
    private void Init(CharacterData characterData)
    {
        CharacterAnimationData animationData = characterData.animationData;
        Animator animator = animationData.animator;
        // Clearing the controller leaves the animator driven only by this graph's output.
        animator.runtimeAnimatorController = null;
        
        var graph = PlayableGraph.Create();
        var output = AnimationPlayableOutput.Create(graph, "output", animator);
        BonesMapping bonesMapping = animationData.bonesMapping;

        AnimationJobData jobData = new AnimationJobData();
        
        int positionsFrameLength = animationData.PositionsFrameLength;
        int rotationsFrameLength = animationData.RotationsFrameLength;
        InitJobBuffers(jobData, positionsFrameLength, rotationsFrameLength, bonesMapping.targetBones.Count);
        
        var positionScale = AICharacterController.GetPositionScale(bonesMapping.virtualBones, bonesMapping.bindingPose.bones);
        Debug.Log($"Unity: positionScale: {positionScale.ToString("F4")}");
        
        AICharacterController.InitVirtualBonesDrivers(bonesMapping, animator, jobData, positionScale);

        var allBonesCount = bonesMapping.targetBones.Count;
        var notNullBonesCount = bonesMapping.GetNotNullBonesCount();
        
        
        
        // Pre-rig positions get one slot per non-null target bone and weights one per target bone;
        // both start zeroed before ResetBoneWeights runs.
        jobData.bonesBeforeRigPositions = new NativeArray<Vector3>(notNullBonesCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
        NativeArray<float> boneWeights = new NativeArray<float>(allBonesCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
        jobData.boneWeights = boneWeights;
        
        jobData.ResetBoneWeights();
        
        // The playback job's frame rotation and position buffers are also handed to the IK job
        // below.
        AICharacterController.CreateReviewPlaybackJob(jobData, out var playbackJob, out var playbackJobData);
        animationData.playbackAnimationJobData = playbackJobData;
        
        var playbackNode = AnimationScriptPlayable.Create(graph, playbackJob);
        NativeArray<TransformStreamHandle> targetBonesHandles = AICharacterController.CreateTargetBonesHandles(bonesMapping, animator);
        jobData.targetBoneHandles = targetBonesHandles;
        
        var virtualBonesToCharacterBonesJob = AICharacterController.CreateVirtualBonesToCharacterBonesJob(bonesMapping, jobData);
        var virtualBonesToCharacterBonesNode = AnimationScriptPlayable.Create(graph, virtualBonesToCharacterBonesJob);
        
        // Chain: playback → virtual-to-character bones → foot IK → output, each joined on input 0
        // at weight 1.
        virtualBonesToCharacterBonesNode.AddInput(playbackNode, 0, 1f);
        
        // ---- Foot IK (inserted between the virtual bones and the output) ----
        FootIKAnimationJob ikJob = FootIKFactory.CreateJob(
            bonesMapping, animator, animator.transform.position.y,
            playbackJobData.frameRotations, playbackJobData.framePosition, footIKSettings,
            out footIKJobData);
        // Seeded before the graph starts so the first evaluated frame already uses the inspector
        // weight.
        footIKJobData.weight.Value = footIKWeight;
        var ikNode = AnimationScriptPlayable.Create(graph, ikJob);
        ikNode.AddInput(virtualBonesToCharacterBonesNode, 0, 1f);
        output.SetSourcePlayable(ikNode);
        
        graph.Play();

        animationData.hasAnimatorControllerNode = false;
        animationData.graph = graph;
        animationData.needDestroyGraph = true;
        animationData.aiJobData = jobData;
        
        animationData.targetAnimatorNodeWeight = 0f;
        // Current weight is set equal to the target of 0, so there is no blend toward an animator
        // controller node, which this graph does not have.
        animationData.currentAnimatorNodeWeight = animationData.targetAnimatorNodeWeight;
        
        // Set last, so TimelineNotificationsReceiver acts only after the graph, job data and
        // buffers are in place.
        characterData.animationData.inited = true;
    }

    /// <summary>
    /// Each review buffer reserves PLAYBACK_BUFFER_FRAME_CAPACITY frames of its per-frame length,
    /// e.g. a 12-float frame reserves 12 times that capacity. Playback progress starts at -1 and
    /// the read frame number at 0.
    /// </summary>
    private static void InitJobBuffers(AnimationJobData jobData, int positionFrameLength, int rotationsFrameLength, int bonesCount)
    {
        var reviewPositions = new Unity.Collections.NativeList<float>(CharacterAnimationData.PLAYBACK_BUFFER_FRAME_CAPACITY * positionFrameLength, Unity.Collections.Allocator.Persistent);
        var reviewRotations = new Unity.Collections.NativeList<float>(CharacterAnimationData.PLAYBACK_BUFFER_FRAME_CAPACITY * rotationsFrameLength, Unity.Collections.Allocator.Persistent);

        jobData.reviewPositions = reviewPositions;
        jobData.reviewRotations = reviewRotations;
        jobData.currentPlaybackProgress = new Unity.Collections.NativeReference<float>(-1f, Unity.Collections.Allocator.Persistent);
        jobData.lastReadFrameNumber = new Unity.Collections.NativeReference<int>(0, Unity.Collections.Allocator.Persistent);
    }
    
    [Header("Foot IK debug")]
    public bool drawFootIKTargets = true;
    public bool drawFootIKContactLabels = true;
    public float footIKGizmoRadius = 0.02f;

    /// <summary>
    /// Per leg, in play mode, draws three things. A sphere marks the swing-smoothed foot, green in
    /// contact and red otherwise. A half-size yellow sphere marks the raw target, and a cyan line
    /// joins the two.
    /// </summary>
    private void OnDrawGizmos()
    {
        if (!drawFootIKTargets || !Application.isPlaying) return;
        if (footIKJobData == null || !footIKJobData.debugCurrent.IsCreated) return;

        float floorY = footIKJobData.floorY.Value;
        for (int i = 0; i < footIKJobData.debugCurrent.Length; i++)
        {
            Vector3 animatedWorld = footIKJobData.debugAnimated[i];
            Vector3 swingWorld = footIKJobData.debugCurrent[i];
            Vector3 targetWorld = footIKJobData.debugTarget[i];
            FootIKLegState state = footIKJobData.legStates[i];

            Gizmos.color = Color.red;
            if (state.inContact)
                Gizmos.color = Color.green;
            // swing-smoothed target — green while in contact
            Gizmos.DrawSphere(swingWorld, footIKGizmoRadius);
            // raw, unsmoothed target — yellow
            Gizmos.color = Color.yellow;
            Gizmos.DrawSphere(targetWorld, footIKGizmoRadius * 0.5f);

            // stride vector: from where the foot is now to where it's about to be
            Gizmos.color = Color.cyan;
            Gizmos.DrawLine(swingWorld, targetWorld);

            // Lock indicator — magenta sphere + line anchored to animated foot
            float lkw = FootIKMath.LockWeight(in state);
            // Drawn only above a lock weight of 0.001, with alpha equal to that weight, e.g. 0.5
            // draws a half-transparent magenta sphere.
            if (lkw > 0.001f)
            {
                // lockAnchor stores horizontal x and z in its x and y; the height comes from the
                // animated foot.
                var lockWorld = new Vector3(state.lockAnchor.x, animatedWorld.y, state.lockAnchor.y);
                Gizmos.color = new Color(1f, 0f, 1f, lkw);
                Gizmos.DrawWireSphere(lockWorld, footIKGizmoRadius * 0.8f);
                Gizmos.DrawLine(swingWorld, lockWorld);
            }
            
        }
    }
    
    private void OnDestroy()
    {
        // The null check covers Init never having run.
        footIKJobData?.Destroy();
    }
}
