using System;
using JetBrains.Annotations;
using Unity.Cinemachine;
using UnityEngine;

/// <summary>
/// Scene-level configuration for a render run: which character, cameras and framing reference to
/// use, plus the processing options below.
/// </summary>
public sealed class RenderAppData : MonoBehaviour
{
    /// <summary>True to use source wav/mp3/aac in output video<br/>false to use AI voice in output video.</summary>
    public bool useSourceWavInOutput;

    /// <summary>Collection of prefabs the app can switch between.</summary>
    public CharacterPrefabsCollection characterPrefabsCollection = null!;
    
    public Camera camera = null!;
    /// <summary>Defines the character framing for the Follow camera.</summary>
    public BindingPose referenceBindingPose = null!;

    public CinemachineCamera followCamera = null!;
    public CinemachineCamera faceCamera = null!;
    
    public ActiveCameraController activeCameraController = null!;

    [Header("Runtime")] 
    public CharacterData characterData = null!;
    
    /// <summary>
    /// Starts from ProcessingConfiguration.Default. Each read of Default builds a fresh struct, so
    /// editing this field never changes the defaults.
    /// </summary>
    public ProcessingConfiguration processingConfiguration = ProcessingConfiguration.Default;
    
    /// Head size relative to frame height.
    [Range(0.1f, 1)]
    public float faceHeadFrameFraction = 0.75f;
    
    /// <summary>
    /// Serializable so Unity stores it on the component and shows it in the inspector. Being a
    /// struct, it is copied on assignment, so changing a copy leaves this component's value as it
    /// was.
    /// </summary>
    [Serializable]
    public struct ProcessingConfiguration
    {
        /// <summary>
        /// The default of 2048 lies inside the MIN_DIMENSION..MAX_DIMENSION range used on width and
        /// height.
        /// </summary>
        public const int DEFAULT_DIMENSION = 2048;
        // H.264 encoding fails for videos smaller than 16x16, so we ensure the minimum dimension is greater than that
        public const int MIN_DIMENSION = 512;
        /// <summary>
        /// The Range attributes on width and height only clamp inspector edits. Values assigned
        /// from code, including Default, are not checked against these bounds; the same holds for
        /// Min on cameraIndex.
        /// </summary>
        public const int MAX_DIMENSION = 8192;
        
        /// Wav/MP3/ACC path
        public string wavPath;
        /// Type of animation to use
        public AnimationMode animationMode;
        /// Final video output width - should only have a subset of resolutions allowed
        [Range(MIN_DIMENSION, MAX_DIMENSION)]
        public int width;
        /// Final video output height - should only have a subset of resolutions allowed
        [Range(MIN_DIMENSION, MAX_DIMENSION)]
        public int height;
        /// Id of the character
        public string characterId;
        /// True to use RBF when creating animation, otherwise, doesn't use it.
        public bool rbfActive;
        /// True to make character look at one bone and not the one aimed on the server
        public bool headAimEnabled;
        /// Output video mp4 path
        public string outputPath;
        /// Optional BVH dump of output body animation (in addition to CSV and wav)
        [CanBeNull] public string outputBvhPath;
        /// Optional CSV dump of output blendshape animation (in addition to BVH and wav)
        [CanBeNull] public string outputCsvPath;
        /// Whether to use verbose logging. It produces a lot of debug logging
        public bool verbose;
        /// Url with protocol of the server. Must have the format `<Protocol>://<Url>`.<br/>
        /// Example: http://localhost:8080
        [CanBeNull] public string serverBaseUrl;
        /// Jwt to authenticate at the specified server with.
        [CanBeNull] public string serverJwt;
        /// Acceleration for engine.<br/>
        /// Engine: Compute Engine, C#
        /// Possible values: cpu, gpu
        /// Default: cpu
        [CanBeNull] public string acceleration;
        /// Engine model.<br/>
        /// Engine: Compute Engine, C#
        /// Possible values: trained, pruned
        /// Default: pruned
        [CanBeNull] public string model;
        /// Camera index to render from. <br/>
        /// 0..5: scene cameras defined in the character prefab. <br/>
        /// 6: Follow camera; 7: Face camera.
        [Min(0)] public int cameraIndex;

        /// <summary>
        /// Defaults to UseExisting, yet the generationRequest is still filled so that switching to
        /// Generate starts from DEFAULT_BATCH_SIZE and seed -1. The seed field defines -1 as a
        /// random seed, and the other generation fields stay zero.
        /// </summary>
        public static ProcessingConfiguration Default => new()
        {
            wavPath = "<path/to.wav>",
            animationMode = new AnimationMode
            {
                type = AnimationMode.Type.UseExisting,
                existingAnimationPaths = new ExistingAnimationPaths
                {
                    bvhPath = "<path/to.bvh>",
                    csvPath = "<path/to.csv>"
                },
                generationRequest = new GenerationRequest
                {
                    batchSize = GenerationRequest.DEFAULT_BATCH_SIZE,
                    seed = -1,
                }
            },
            width = DEFAULT_DIMENSION,
            height = DEFAULT_DIMENSION,
            characterId = "0",
            rbfActive = true,
            headAimEnabled = true,
            outputPath = "<output/path.mp4>",
            cameraIndex = 0
        };
    }

    [Serializable]
    public struct AnimationMode
    {
        public Type type;
        /// <summary>
        /// Unity serializes enum fields by their integer value, so reordering or inserting members
        /// changes the meaning of already saved configurations.
        /// </summary>
        public enum Type
        {
            Generate,
            UseExisting,
            /// Generate new animation, discard
            GenerateDebug
        }

        public GenerationRequest generationRequest;

        public ExistingAnimationPaths existingAnimationPaths;
    }

    [Serializable]
    public struct ExistingAnimationPaths
    {
        public string bvhPath;
        public string csvPath;
    }

    [Serializable]
    public struct GenerationRequest
    {
        public const int DEFAULT_BATCH_SIZE = 10000;// This should be greater than audio clips and greater than ResponseStreamProducer.producerBatchSize

        /// Body keyframes per second
        public int stepsBody;
        /// Face keyframes per second
        public int stepsFace;
        /// Style of animation - HAPPY, ANGRY, SAD, NEUTRAL
        public int animationStyle;
        /// Face animation style - HAPPY, ANGRY, SAD, NEUTRAL 
        public int faceAnimationStyle;
        /// Whether to split audio into batches and generate animation a batch at the time
        public bool useAudioBatchProcessing;
        /// Seed for random generator - negative means no seed (random seed)
        public int seed;
        /// custom batch size to use if <see cref="useAudioBatchProcessing"/>
        public int batchSize;
        
        /// Start pose to use, null means use character default
        [CanBeNull] public string startPoseBvhPath;
        public int startPoseFrameIndex;
        public bool startPoseUseRandomFrame;
        
        /// Start blendshapes to use, null means use character default
        [CanBeNull] public string startBlendshapesCsvPath;
        public int startBlendshapesFrameIndex;
        public bool startBlendshapesUseRandomFrame;
    }
}
