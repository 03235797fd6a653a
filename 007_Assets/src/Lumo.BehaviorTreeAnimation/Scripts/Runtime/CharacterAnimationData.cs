/*
 * Holds one character's animation configuration and runtime playback state. Inspector references
 * cover the animator, face mesh, bone mapping, idle clip and IK/RBF settings, and the playable
 * graph, job data and buffer states are filled in at runtime. Static constants fix the frame rate
 * and per-frame layout shared by the animation data types, and the buffer capacities are derived
 * from them. Dispose releases the graph, job data and RBF data, and it does so only while inited
 * is set.
 */
using System;
using System.Collections.Generic;
using Animation;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using UnityEngine.XR;

[Serializable]
public class CharacterAnimationData
{
    public static readonly int FPS = 30;
    public static readonly int BUFFER_TIME_LENGTH_IN_SEC = 60; // 60 seconds for regular responses
    public static readonly int IDLE_BUFFER_TIME_LENGTH_IN_SEC = 300; // 5 minutes for idle animations (to allow longer idle periods without flicker)
    /// <summary>
    /// These give 1800 frames for regular buffers and 9000 for idle ones, from 30 FPS times 60 and
    /// 300 seconds.
    /// </summary>
    public static readonly int BUFFER_FRAME_CAPACITY = FPS * BUFFER_TIME_LENGTH_IN_SEC;
    public static readonly int IDLE_BUFFER_FRAME_CAPACITY = FPS * IDLE_BUFFER_TIME_LENGTH_IN_SEC;
    
    public static int PLAYBACK_BUFFER_TIME_LENGTH_IN_SEC = 60; // 60 seconds for regular responses
    /// <summary>
    /// This is computed on each read, so a change to PLAYBACK_BUFFER_TIME_LENGTH_IN_SEC takes
    /// effect at once; at 60 seconds it is 1800 frames.
    /// </summary>
    public static int PLAYBACK_BUFFER_FRAME_CAPACITY => FPS * PLAYBACK_BUFFER_TIME_LENGTH_IN_SEC;
    
    public static readonly int POSITIONS_FRAME_LENGTH = 3;
    public static readonly int ROTATIONS_FRAME_LENGTH = 244;
    public static readonly int MAX_TRANSITION_FRAME_COUNT = 30;
    public static readonly float HALFLIFE_POS_TRANSITION = 0.6f;
    public static readonly float HALFLIFE_ROT_TRANSITION = 0.6f;
    
    public static readonly int BLEND_SHAPES_COUNT = 52;
    
    public enum CharacterAnimationBufferState
    {
	    IDLE,
	    AI_ANIMATION,
	    COMMAND_ANIMATION_ULTIMATE,
	    COMMAND_ANIMATION,
	    COMMAND_ANIMATION_MIXED_FACE,
	    /// <summary>
	    /// The aliases share the values of the command states, so Ultimate ==
	    /// COMMAND_ANIMATION_ULTIMATE and Command == COMMAND_ANIMATION.
	    /// </summary>
	    Ultimate = COMMAND_ANIMATION_ULTIMATE,
	    Command = COMMAND_ANIMATION
    }
    
    public Animator animator;
    
    public bool animateBlendShapes;
    public SkinnedMeshRenderer face;
    public List<int> blendShapeMapping;
    public TextAsset blendShapesIdleAnimation;
    
    public bool applyPostProcessToBlendShapes;
    public PostProcessBlendShapesComponent postProcessBlendShapes;
    
    public BonesMapping bonesMapping;
    
    public BakedAnimation idleBakedAnimation;
    public bool idleLooped;
    
    public bool applyFootIK;
    public FootIKSettings footIKSettings;
    
    public bool applyRBF;
    public CharacterRBFData defaultRBFData;
    public CharacterRBFData rbfData;
    public CharacterRBFData newRBFData;
    public bool relativeAnimationPosition;
    
    public AnimationGenerationSettings generationSettings;

    public AnimatorStatesData animatorStatesData;
    public IAnimatorNodeTargetWeightController animatorNodeTargetWeightController;
    
    
    [Range(0, 1)]
    public float footIKWeight = 1f;
    
    [Header("--Runtime--")]
    public PlayableGraph graph;

    public AnimationMixerPlayable mixerWithReview;

    public CharacterAnimationBufferState bodyBufferState = CharacterAnimationBufferState.IDLE;
    public CharacterAnimationBufferState faceBufferState = CharacterAnimationBufferState.IDLE;
    
    /// <summary>
    /// Reads the job data's last read frame, so aiJobData must be set up first.
    /// </summary>
    public int LastReviewFrameNumber => aiJobData.lastReadFrameNumber.Value;

    [Range(0,1)]public float targetAnimatorNodeWeight = 0;
    [Range(0,1)]public float currentAnimatorNodeWeight = 0;
    public bool idleBufferSyncedToAnimator = false; // Flag to track if idle buffer has been initialized with animator controller
    public bool hasAnimatorControllerNode = false; // Flag to track if animator controller node is in mixer
    public AIAnimationData idleAnimationData;
    public AnimationJobData aiJobData;
    public PlaybackAnimationJobData playbackAnimationJobData;
    public Vector3 characterOriginXZ;
    public Vector3 aiOrigin;
    public BackRetargetingData backRetargetingData;
    public bool needDestroyGraph = true;
    
    [Space]
    public float inertializationPositionHalflife = 0.6f;
    public float inertializationRotationHalflife = 0.6f;
    /// <summary>
    /// Reads the first transform handle driver, so aiJobData needs at least one driver.
    /// </summary>
    public Vector3 positionScale => aiJobData.transformHandleDrivers[0].positionScale;
    
    [HideInInspector]public float[] bindingPoseOffsets;
    
    public int BonesCount => bonesMapping.targetBones.Count;

    public int PositionsFrameLength => POSITIONS_FRAME_LENGTH;

    /// <summary>
    /// Four floats per target bone, so the per-frame rotation length follows the bone mapping
    /// rather than ROTATIONS_FRAME_LENGTH.
    /// </summary>
    public int RotationsFrameLength => BonesCount * 4;
    
    public bool inited = false;
    
    public void Dispose()
    {
        if(!inited)
            return;
        // Cleared before anything is released, so a second Dispose call returns at once.
        inited = false;
        if (needDestroyGraph)
        {
            graph.Destroy();
        }

        aiJobData.Destroy();
        // Playback job data may be absent, hence the null-conditional call.
        playbackAnimationJobData?.Destroy();
        if (rbfData != null && rbfData.rbfData != null)
            rbfData.rbfData.Destroy();
        idleAnimationData.positions.Dispose();
    }

    /// <summary>
    /// Frames in the job buffer plus frames in the raw buffer, e.g. 90 and 30 position floats give
    /// 30 + 10 = 40 frames.
    /// </summary>
    public int CurrentJobFrameCount => aiJobData.jobPositions.Length / PositionsFrameLength + 
                                                           aiJobData.rawPositions.Length / PositionsFrameLength;
    public int TransitionedJobFrameCount => aiJobData.jobPositions.Length / PositionsFrameLength;

    /// <summary>
    /// These read fixed slots 1–4 and 8–11 of blendShapeMapping, so the list needs at least 12
    /// entries.
    /// </summary>
    public int EyeLookDownLeftIndex => blendShapeMapping[1];
    public int EyeLookInLeftIndex => blendShapeMapping[2];
	public int EyeLookOutLeftIndex => blendShapeMapping[3];
	public int EyeLookUpLeftIndex => blendShapeMapping[4];
    
    public int EyeLookDownRightIndex => blendShapeMapping[8];
	public int EyeLookInRightIndex => blendShapeMapping[9];
	public int EyeLookOutRightIndex => blendShapeMapping[10];
	public int EyeLookUpRightIndex => blendShapeMapping[11];
}
