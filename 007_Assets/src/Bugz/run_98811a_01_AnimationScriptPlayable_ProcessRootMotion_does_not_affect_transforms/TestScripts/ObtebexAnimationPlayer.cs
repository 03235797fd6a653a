/*
 * Builds a PlayableGraph on the binding pose's Animator that mixes a playback script job with the
 * Animator's own controller, optionally followed by a gaze job, and feeds it precalculated speech
 * frames. Start builds the graph and then registers for speech data. Each received AISpeechData
 * clears and refills a flat native float buffer, moves all mixer weight to the playback input and
 * starts the audio. Update advances a normalized progress value shared with the playback job and
 * writes the current time into the gaze job's shared time reference. Native containers are
 * allocated while the graph is built and released in OnDestroy, but only if the graph finished
 * initializing.
 */
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

/// <summary>
/// Plays precalculated speech animation data using Unity AnimationGraph API.
/// </summary>
public class ObtebexAnimationPlayer : MonoBehaviour, ISpeechDataSourceListener
{
#pragma warning disable 0414,0219
    /// <summary>
    /// Receives this component as a listener in Start; if it is unassigned, only a warning is
    /// logged and no speech data arrives.
    /// </summary>
    public ObtebexAnimationGenerationController source;

    /// <summary>
    /// Supplies the Animator, searched in its children, and the ordered bone list; that order sets
    /// both the handle order and the rotation layout of each buffered frame.
    /// </summary>
    public BindingPose bindingPose;

    public SkinnedMeshRenderer face;
    /// <summary>
    /// Its Count sets how many weights each buffered frame carries; null or empty turns blend shape
    /// playback off.
    /// </summary>
    public List<int> blendShapeMapping;

    public AudioSource audioSource;

    /// <summary>
    /// Copied into the gaze job once, when the graph is built, so later Inspector edits do not
    /// reach the running job.
    /// </summary>
    [Range(1.0f, 25.0f)]
    public float gazeDecay = 12.0f;

    public BlendShapesGaze blendShapesGaze;

    private PlayableGraph graph;
    private AnimationMixerPlayable mixer;
    private NativeArray<TransformStreamHandle> targetHandles;
    /// <summary>
    /// Flat frames shared with the playback job: time, 3 root position floats, 4 floats per bone,
    /// then one weight per mapping entry; for example 2 bones and 3 mapped shapes give 1 + 3 + 8 +
    /// 3 = 15 floats per frame.
    /// </summary>
    private NativeList<float> reviewBuffer;
    /// <summary>
    /// Normalized 0 to 1 position in the buffer, written on the main thread by UpdateProgress and
    /// shared with the playback job.
    /// </summary>
    private NativeReference<float> playbackProgress;
    private NativeReference<bool> gazeEnabled;
    /// <summary>
    /// Created only when gaze is built, which is why Update checks IsCreated before writing it.
    /// </summary>
    private NativeReference<float> gazeTime;
    private NativeReference<BlendShapesGazeJobState> gazeState;
    private NativeReference<bool> canLookAtCamera;
    private NativeArray<int> nativeBlendShapeMapping;
    private NativeArray<PropertyStreamHandle> nativeBlendShapesHandles;
    /// <summary>
    /// Set only after the graph starts playing; guards Play, UpdateProgress and Dispose.
    /// </summary>
    private bool graphInitialized;
    private bool isPlaybackActive;
    /// <summary>
    /// Running time stamp written into each buffered frame; ResetPlayback sets it back to zero
    /// before every fill.
    /// </summary>
    private float playbackTime;

    /// <summary>
    /// The graph is built before registering, so data that arrives later finds it ready; if
    /// InitGraph failed, Play only logs a warning.
    /// </summary>
    void Start() {
        InitGraph();

        if (source != null) {
            source.AddListener(this);
        } else {
            Debug.LogWarning("ObtebexAnimationPlayer: speech data source is not assigned.");
        }
    }

    /// <summary>
    /// Invoked when new speech animation data is received.
    /// </summary>
    public void OnSpeechDataUpdated(AISpeechData aiSpeechData) {
        // Every update restarts playback, discarding the previously buffered frames.
        Play(aiSpeechData);
    }

    /// <summary>
    /// Uses Unity's main thread clock so playback stays synchronized with audio playback.
    /// </summary>
    void Update() {
        // Progress moves by the frame's delta time, matching the audio clip that runs on the same
        // clock.
        UpdateProgress(Time.deltaTime);
        if (gazeTime.IsCreated) {
            gazeTime.Value = Time.time;
        }
    }

    void OnDestroy() {
        Dispose();
    }

    /// <summary>
    /// Each early return happens before any native allocation, leaving graphInitialized false so
    /// Dispose has nothing to release.
    /// </summary>
    private void InitGraph() {
        if (bindingPose == null) {
            Debug.LogError("ObtebexAnimationPlayer: bindingPose is not assigned.");
            return;
        }

        var animator = bindingPose.GetComponentInChildren<Animator>();
        if (animator == null) {
            Debug.LogError("ObtebexAnimationPlayer: Animator not found on bindingPose GameObject.");
            return;
        }

        var runtimeController = animator.runtimeAnimatorController;
        if (runtimeController == null) {
            Debug.LogError("ObtebexAnimationPlayer: RuntimeAnimatorController not found on Animator.");
            return;
        }

        // The controller is played through the graph instead, so the Animator
        // must not keep it as a competing runtime controller.
        animator.runtimeAnimatorController = null;

        graph = PlayableGraph.Create("ObtebexAnimationGraph");

        var output = AnimationPlayableOutput.Create(graph, "output", animator);

        // Handle i is bound to bone i, matching the per-bone rotation order written by
        // FillReviewBuffer.
        int bonesCount = bindingPose.bones.Count;
        targetHandles = new NativeArray<TransformStreamHandle>(bonesCount, Allocator.Persistent);
        for (int i = 0; i < bonesCount; i++) {
            targetHandles[i] = animator.BindStreamTransform(bindingPose.bones[i]);
        }

        // The capacity is only the initial size; Add in FillReviewBuffer grows the list if more
        // frames arrive.
        reviewBuffer = new NativeList<float>(CharacterAnimationData.PLAYBACK_BUFFER_FRAME_CAPACITY, Allocator.Persistent);
        playbackProgress = new NativeReference<float>(0f, Allocator.Persistent);

        // Blend shapes need both a face renderer and a non-empty mapping.
        bool hasBlendShapes = face != null && blendShapeMapping != null && blendShapeMapping.Count > 0;
        if (hasBlendShapes) {
            Mesh mesh = face.sharedMesh;
            int meshBlendShapesCount = mesh.blendShapeCount;

            // Bind every blend shape of the mesh through the SkinnedMeshRenderer transform.
            nativeBlendShapesHandles = new NativeArray<PropertyStreamHandle>(meshBlendShapesCount, Allocator.Persistent);
            // One handle per mesh blend shape, indexed by the mesh's own order, independent of the
            // mapping's length.
            for (int i = 0; i < meshBlendShapesCount; i++) {
                string blendShapeName = mesh.GetBlendShapeName(i);
                nativeBlendShapesHandles[i] = animator.BindStreamProperty(
                    face.transform,
                    typeof(SkinnedMeshRenderer),
                    "blendShape." + blendShapeName);
            }

            nativeBlendShapeMapping = new NativeArray<int>(blendShapeMapping.Count, Allocator.Persistent);
            for (int i = 0; i < blendShapeMapping.Count; i++) {
                nativeBlendShapeMapping[i] = blendShapeMapping[i];
            }
        } else {
            // Zero-length arrays keep the job's fields created, so Dispose can release them like
            // the populated ones.
            nativeBlendShapesHandles = new NativeArray<PropertyStreamHandle>(0, Allocator.Persistent);
            nativeBlendShapeMapping = new NativeArray<int>(0, Allocator.Persistent);
        }

        var playbackJob = new CharacterPlaybackAnimationJob {
            targets = targetHandles,
            reviewBuffer = reviewBuffer,
            playbackProgress = playbackProgress,
            playbackBufferTimeLengthInSec = int.MaxValue,
            blendShapesHandles = nativeBlendShapesHandles,
            blendShapeMapping = nativeBlendShapeMapping,
            hasBlendShapes = hasBlendShapes,
            hasValidEyes = false,
        };
        var scriptPlayable = AnimationScriptPlayable.Create(graph, playbackJob);

        var controllerPlayable = AnimatorControllerPlayable.Create(graph, runtimeController);

        // Input 0 is the playback job and input 1 is the controller.
        mixer = AnimationMixerPlayable.Create(graph, 2);
        graph.Connect(scriptPlayable, 0, mixer, 0);
        graph.Connect(controllerPlayable, 0, mixer, 1);

        // Start from the animator controller pose. Playback overrides it later.
        mixer.SetInputWeight(0, 0f);
        // Until Play swaps the weights, only the controller pose is visible.
        mixer.SetInputWeight(1, 1f);

        // Gaze runs after the mixer, on top of its output.
        var eyeLookIndices = hasBlendShapes
            && blendShapesGaze != null
            && blendShapesGaze.eyes != null
            && blendShapesGaze.eyes.IsValid
                ? FindEyeLookBlendShapes(face.sharedMesh)
                : null;

        // Without all eight eye-look shapes, the output reads the mixer directly.
        if (eyeLookIndices != null) {
            var gazePlayable = CreateGazePlayable(animator, eyeLookIndices);
            // The gaze playable was created with one input, which the mixer fills here.
            graph.Connect(mixer, 0, gazePlayable, 0);
            gazePlayable.SetInputWeight(0, 1f);
            output.SetSourcePlayable(gazePlayable);
        } else {
            output.SetSourcePlayable(mixer);
        }

        graph.Play();
        graphInitialized = true;
    }

    /// <summary>
    /// The gaze references are allocated only here, so they stay uncreated when gaze is skipped;
    /// Dispose's IsCreated checks cover both cases.
    /// </summary>
    private AnimationScriptPlayable CreateGazePlayable(Animator animator, int[] eyeLookIndices) {
        var eyes = blendShapesGaze.eyes;
        eyes.leftEye.Init();
        eyes.rightEye.Init();

        // Gaze starts enabled, and looking at the camera starts off.
        gazeEnabled = new NativeReference<bool>(true, Allocator.Persistent);
        gazeTime = new NativeReference<float>(0f, Allocator.Persistent);
        gazeState = new NativeReference<BlendShapesGazeJobState>(default, Allocator.Persistent);
        canLookAtCamera = new NativeReference<bool>(false, Allocator.Persistent);

        var mesh = face.sharedMesh;

        var gazeJob = new GazeBlendShapesAnimationJob {
            eyeLookDownLeft = GazeBlendShapesJobUtil.BindEyeBlendShape(animator, face, mesh, eyeLookIndices[0]),
            eyeLookInLeft = GazeBlendShapesJobUtil.BindEyeBlendShape(animator, face, mesh, eyeLookIndices[1]),
            eyeLookOutLeft = GazeBlendShapesJobUtil.BindEyeBlendShape(animator, face, mesh, eyeLookIndices[2]),
            eyeLookUpLeft = GazeBlendShapesJobUtil.BindEyeBlendShape(animator, face, mesh, eyeLookIndices[3]),
            eyeLookDownRight = GazeBlendShapesJobUtil.BindEyeBlendShape(animator, face, mesh, eyeLookIndices[4]),
            eyeLookInRight = GazeBlendShapesJobUtil.BindEyeBlendShape(animator, face, mesh, eyeLookIndices[5]),
            eyeLookOutRight = GazeBlendShapesJobUtil.BindEyeBlendShape(animator, face, mesh, eyeLookIndices[6]),
            eyeLookUpRight = GazeBlendShapesJobUtil.BindEyeBlendShape(animator, face, mesh, eyeLookIndices[7]),
            leftEye = GazeBlendShapesJobUtil.CreateGazeEyeJobData(animator, eyes.leftEye, blendShapesGaze.left),
            rightEye = GazeBlendShapesJobUtil.CreateGazeEyeJobData(animator, eyes.rightEye, blendShapesGaze.right),
            cameraHandle = animator.BindSceneTransform(face.transform),
            decay = gazeDecay,
            gazeDistance = BlendShapesGazeUtil.GAZE_DISTANCE,
            enabled = gazeEnabled,
            currentTime = gazeTime,
            gazeState = gazeState,
            canLookAtCamera = canLookAtCamera,
        };

        return AnimationScriptPlayable.Create(graph, gazeJob, 1);
    }

    /// <summary>
    /// Resolves the 8 eye look blend shape indices on the same mesh used by the
    /// playback job. Returns null if any is missing so gaze can be skipped.
    /// </summary>
    private static int[] FindEyeLookBlendShapes(Mesh mesh) {
        // This order is relied on by CreateGazePlayable, which reads indices 0 to 3 as the left
        // eye and 4 to 7 as the right eye, each as Down, In, Out, Up.
        var names = new string[] {
            "EyeLookDownLeft", "EyeLookInLeft", "EyeLookOutLeft", "EyeLookUpLeft",
            "EyeLookDownRight", "EyeLookInRight", "EyeLookOutRight", "EyeLookUpRight",
        };
        var indices = new int[names.Length];
        for (int i = 0; i < names.Length; i++) {
            indices[i] = BlendshapeMappingUtil.FindBlendShapeIndex(mesh, names[i]);
            // A negative index means the shape is missing; the first missing name stops the search
            // and turns gaze off.
            if (indices[i] < 0) {
                Debug.LogWarning("ObtebexAnimationPlayer: gaze disabled, mesh has no blend shape " + names[i]);
                return null;
            }
        }
        return indices;
    }

    private void Play(AISpeechData aiSpeechData) {
        if (!graphInitialized) {
            Debug.LogWarning("ObtebexAnimationPlayer: animation graph is not initialized.");
            return;
        }

        // Clearing must come before the fill, because FillReviewBuffer only appends.
        ResetPlayback();

        FillReviewBuffer(aiSpeechData);
        playbackProgress.Value = 0f;

        // Playback fully replaces the controller pose; nothing in this class moves the weight
        // back.
        mixer.SetInputWeight(0, 1f);
        mixer.SetInputWeight(1, 0f);

        isPlaybackActive = true;
        // Audio starts in the same call, and the first progress step comes on the next Update.
        PlayAudio(aiSpeechData.audioData);
        Debug.Log("ObtebexAnimationPlayer: playback is started");
    }

    /// <summary>
    /// Progress grows by deltaTime divided by the buffer's duration; with a 4 second buffer, a 0.02
    /// s frame adds 0.005.
    /// </summary>
    private void UpdateProgress(float deltaTime) {
        if (!graphInitialized) {
            return;
        }

        if (!isPlaybackActive) {
            return;
        }

        if (!reviewBuffer.IsCreated || reviewBuffer.Length <= 0) {
            return;
        }

        int bonesCount = bindingPose.bones.Count;
        int blendShapesCount = blendShapeMapping != null ? blendShapeMapping.Count : 0;
        int frameLength = WriteCharacterStateToReviewBufferJob.GetFrameLength(bonesCount, blendShapesCount, false);
        // Integer division drops any trailing floats that do not fill a whole frame.
        int writableFramesCount = reviewBuffer.Length / frameLength;

        if (writableFramesCount <= 0) {
            return;
        }

        float playbackDuration = writableFramesCount / (float)CharacterAnimationData.FPS;
        float progressDelta = deltaTime / playbackDuration;
        float progress = playbackProgress.Value + progressDelta;

        // At the end, progress holds at 1 while isPlaybackActive stays true.
        if (progress >= 1.0f) {
            progress = 1.0f;
        }

        playbackProgress.Value = progress;
    }

    /// <summary>
    /// Native samples are copied into a managed array because AudioClip.SetData takes a float
    /// array.
    /// </summary>
    private void PlayAudio(AIAudioData audioData) {
        if (audioSource == null) {
            return;
        }

        if (!audioData.audioSamples.IsCreated || audioData.audioSamples.Length <= 0) {
            return;
        }

        float[] samples = new float[audioData.audioSamples.Length];
        audioData.audioSamples.CopyTo(samples);

        // The clip is mono and not streamed; with one channel, the sample count equals the clip
        // length in samples.
        AudioClip clip = AudioClip.Create("GeneratedSpeech", samples.Length, 1, audioData.sampleRate, false);
        clip.SetData(samples, 0);

        audioSource.clip = clip;
        audioSource.Play();
    }

    /// <summary>
    /// Appends one frame per animation frame in the layout the playback job reads, converting each
    /// root position and bone rotation with ChangeBasisX first.
    /// </summary>
    private void FillReviewBuffer(AISpeechData aiSpeechData) {
        AIAnimationData animationData = aiSpeechData.animationData;
        AIBlendShapesData blendShapesData = aiSpeechData.blendShapesData;
        NativeArray<float> positions = animationData.positions;
        NativeArray<float> rotations = animationData.rotations;
        int bonesCount = bindingPose.bones.Count;
        int framesCount = animationData.framesCount;
        float frameDelta = 1.0f / CharacterAnimationData.FPS;
        int blendShapesCount = blendShapeMapping != null ? blendShapeMapping.Count : 0;

        for (int frame = 0; frame < framesCount; frame++) {
            // Time is advanced before it is stored, so the first frame is stamped 1 / FPS and not
            // 0.
            playbackTime += frameDelta;
            reviewBuffer.Add(playbackTime);

            // Root positions are packed 3 floats per frame.
            int positionIndex = frame * 3;
            Vector3 rootPosition = new Vector3(
                positions[positionIndex],
                positions[positionIndex + 1],
                positions[positionIndex + 2]
            );
            Vector3 correctedRootPosition;
            AnimationUtil.ChangeBasisX(rootPosition, out correctedRootPosition);
            reviewBuffer.Add(correctedRootPosition.x);
            reviewBuffer.Add(correctedRootPosition.y);
            reviewBuffer.Add(correctedRootPosition.z);

            // Rotations are packed bonesCount groups of 4 floats per frame.
            int rotationIndex = frame * bonesCount * 4;
            for (int bone = 0; bone < bonesCount; bone++) {
                int i = rotationIndex + bone * 4;
                Quaternion rotation = new Quaternion(
                    rotations[i],
                    rotations[i + 1],
                    rotations[i + 2],
                    rotations[i + 3]
                );
                Quaternion correctedRotation;
                AnimationUtil.ChangeBasisX(rotation, out correctedRotation);
                reviewBuffer.Add(correctedRotation.x);
                reviewBuffer.Add(correctedRotation.y);
                reviewBuffer.Add(correctedRotation.z);
                reviewBuffer.Add(correctedRotation.w);
            }

            // Frames beyond the blend shape data are padded with zeros, so every frame keeps the
            // same length.
            if (frame < blendShapesData.frameCount) {
                // The source stride is BLEND_SHAPES_COUNT, but only the first blendShapesCount
                // weights of each frame are read.
                int blendShapesIndex = frame * CharacterAnimationData.BLEND_SHAPES_COUNT;
                for (int i = 0; i < blendShapesCount; i++) {
                    // Scaled by 100, so a weight of 0.35 is stored as 35.
                    float weight = blendShapesData.weights[blendShapesIndex + i] * 100.0f;
                    reviewBuffer.Add(weight);
                }
            } else {
                for (int i = 0; i < blendShapesCount; i++) {
                    reviewBuffer.Add(0f);
                }
            }
        }
    }

    /// <summary>
    /// Progress is not touched here; Play resets it after refilling the buffer.
    /// </summary>
    private void ResetPlayback() {
        reviewBuffer.Clear();
        playbackTime = 0f;
    }

    /// <summary>
    /// The graph is destroyed first, so its jobs no longer hold the native containers when they are
    /// released.
    /// </summary>
    private void Dispose() {
        if (!graphInitialized) {
            return;
        }

        if (graph.IsValid()) {
            graph.Destroy();
        }

        if (targetHandles.IsCreated) {
            targetHandles.Dispose();
        }

        if (reviewBuffer.IsCreated) {
            reviewBuffer.Dispose();
        }

        if (playbackProgress.IsCreated) {
            playbackProgress.Dispose();
        }

        if (nativeBlendShapeMapping.IsCreated) {
            nativeBlendShapeMapping.Dispose();
        }

        if (nativeBlendShapesHandles.IsCreated) {
            nativeBlendShapesHandles.Dispose();
        }

        if (gazeEnabled.IsCreated) {
            gazeEnabled.Dispose();
        }

        if (gazeTime.IsCreated) {
            gazeTime.Dispose();
        }

        if (gazeState.IsCreated) {
            gazeState.Dispose();
        }

        if (canLookAtCamera.IsCreated) {
            canLookAtCamera.Dispose();
        }

        graphInitialized = false;
    }
#pragma warning restore 0414,0219
}
