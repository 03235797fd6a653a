/*
 * Drives an AI-animated character through a static API. Init and InitAnimation copy the bone
 * hierarchy, load the idle and command clips, and build a PlayableGraph of animation jobs. All of
 * those jobs read and write native containers held in one AnimationJobData, together with its
 * BlendShapesJobData for face, gaze and head aim. Callers feed generated body, face and audio data
 * through the Start, Append and Interrupt methods, which rewrite or extend those shared buffers
 * and record whether each buffer is in AI or idle state. UpdateCharacter pushes settings into the
 * jobs, refills the body buffer with idle when it runs low and advances review playback;
 * LateUpdateCharacter then evaluates corrective bones, copies pre-rig bone positions and clears
 * the frame's events. The remaining methods convert between world and AI space and write buffered,
 * idle or recorded frames into flat arrays used to start a new generation.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using UnityEngine.SceneManagement;
using AI;

/// <summary>
/// Holds no instance state: apart from one constant, every member is a static method and all
/// per-character state lives in the CharacterData passed in, so one controller serves any number of
/// characters.
/// </summary>
public class AICharacterController
{


    /// <summary>
    /// Order matters here. InitAudio runs before InitAnimation, so it sees animateBlendShapes as
    /// configured, before InitPlayableGraph may lower it when no face renderer exists. Outfits are
    /// set up only when both outfit fields are assigned. The camera distance is measured last, from
    /// target bone 0.
    /// </summary>
    public static void Init(CharacterData characterData, Camera camera)
    {
        InitEyes(characterData, camera);
        InitAudio(characterData);
        InitAnimation(characterData, camera);
        InitMagicaCloth(characterData);
        InitCorrectiveBones(characterData);
        if (characterData.outfitsCollectionData != null && characterData.characterOutfitData != null)
        {
            CharacterOutfitsController.Init(characterData);
        }

        characterData.toCameraDistanceXZ = CalculateToCameraDistanceXZ(camera, characterData);
    }

    /// <summary>
    /// Prefers the controller already assigned on CharacterData and falls back to a component on
    /// the same object. The result is written back so LateUpdateCharacter can call Evaluate on it.
    /// With neither present the method does nothing, and LateUpdateCharacter then skips evaluation.
    /// </summary>
    private static void InitCorrectiveBones(CharacterData characterData)
    {
        var controller = characterData.correctiveBonesController != null
            ? characterData.correctiveBonesController
            : characterData.GetComponent<CorrectiveBonesController>();
        if (controller == null) return;

        characterData.correctiveBonesController = controller;
        controller.Init(characterData.animationData.bonesMapping);
    }


    /// <summary>
    /// Measures horizontal distance only: both points have y set to 0 before Vector3.Distance.
    /// Example: target bone 0 at (1, 1.2, 0) and the camera at (4, 1.6, 4) give sqrt(3² + 4²) = 5,
    /// whatever their heights.
    /// </summary>
    public static float CalculateToCameraDistanceXZ(Camera camera, CharacterData characterData)
    {
        Vector3 a = characterData.animationData.bonesMapping.targetBones[0].position;
        Vector3 b = camera.transform.position;
        a.y = 0;
        b.y = 0;
        return Vector3.Distance(a, b);
    }

    /// <summary>
    /// Target bone 0 serves as the hips here. The returned position keeps x and z and sets height
    /// to 0, the same XZ convention used for characterOriginXZ.
    /// </summary>
    public static Vector3 GetHipsPositionXZ(CharacterAnimationData animationData)
    {
        Transform hips = animationData.bonesMapping.targetBones[0];
        Vector3 hipsPosition = hips.position;
        hipsPosition.y = 0;
        return hipsPosition;
    }

    /// <summary>
    /// World rotation of target bone 0, passed together with the XZ position to
    /// AnimatorStatesController.UpdateData.
    /// </summary>
    public static Quaternion GetHipsRotation(CharacterAnimationData animationData)
    {
        return animationData.bonesMapping.targetBones[0].rotation;
    }

    public static void UpdateCharacter(CharacterData characterData, Camera camera)
    {
        try
        {
            var reviewModeData = characterData.reviewModeData;
            // The condition reduces to: not in review mode, or in review mode and playing. Eyes
            // are left untouched only while review playback is paused.
            if (!reviewModeData.reviewAnimationMode ||
                reviewModeData.reviewAnimationMode && !reviewModeData.reviewPlaybackPaused)
            {
                UpdateEyes(characterData);
            }

            var animationData = characterData.animationData;
            Vector3 hipsPositionXZ = GetHipsPositionXZ(animationData);
            Quaternion hipsRotation = GetHipsRotation(animationData);
            // Animator state data is refreshed first because the next statement copies its
            // canLookAtCamera into the blend-shape job's NativeReference, and UpdateHeadAimWeight
            // reads the same flag to allow head gestures.
            AnimatorStatesController.UpdateData(animationData.animatorStatesData, characterData.isSpeaking,
                hipsPositionXZ, hipsRotation);
            animationData.aiJobData.blendShapesJobData.canLookAtCamera.Value =
                animationData.animatorStatesData.canLookAtCamera;

            UpdateHeadAimWeight(characterData);

            // UpdateRBF runs before UpdatePlayableGraph, so a newly queued RBF asset reaches the
            // job's native lists in the same update that refreshes the graph's inputs.
            UpdateRBF(characterData);
            UpdatePlayableGraph(characterData);
            UpdateAudio(characterData);
            CharacterOutfitsController.UpdateData(characterData);
        }
        catch (Exception e)
        {
            // Any exception from the steps above is caught and handed to UpdateLoopGuard.Report
            // instead of propagating. Steps after the failing one are skipped for this call only.
            UpdateLoopGuard.Report("AICharacterController.UpdateCharacter", e);
        }
    }

    public static void LateUpdateCharacter(CharacterData characterData)
    {
        if (characterData == null) return;

        // Runs only when InitCorrectiveBones found a controller; otherwise only the pre-rig copy
        // and the event clearing happen.
        if (characterData.correctiveBonesController != null)
        {
            characterData.correctiveBonesController.Evaluate();
        }

        UpdateBonesDataBeforeRigging(characterData);

        // Events are cleared at the end, so anything added to characterEvents during this frame's
        // update stays readable until this call and is gone for the next frame.
        characterData.characterEvents.Clear();
    }

    /// <summary>
    /// Copies each requested bone's position onto a target transform. The positions are the ones
    /// VirtualBonesToCharacterBonesJob wrote into bonesBeforeRigPositions. The driver array and
    /// bonesBeforeRigPositions are both compacted over non-null target bones, so a bone type's
    /// driver index is also its index in the positions array.
    /// </summary>
    private static void UpdateBonesDataBeforeRigging(CharacterData characterData)
    {
        BeforeRiggingBonePositionsData beforeRiggingBonePositionsData =
            characterData.GetComponent<BeforeRiggingBonePositionsData>();
        if (beforeRiggingBonePositionsData == null) return;
        // Nothing to do without the component or without targets, and the map is not built in that
        // case.
        if (beforeRiggingBonePositionsData.boneTargets.Count <= 0) return;

        AnimationJobData jobData = characterData.animationData.aiJobData;
        // The bone-type-to-index map is built once, lazily, from the drivers made by
        // CreateVirtualBonesToCharacterBonesJob. Add would throw on a repeated bone type, but each
        // driver's type is its own target-bone index, so the types are distinct.
        if (beforeRiggingBonePositionsData.boneTypeToIndex == null)
        {
            beforeRiggingBonePositionsData.boneTypeToIndex = new Dictionary<BoneTypeObtebex, int>();
            for (int i = 0; i < jobData.virtualBoneToCharacterBoneDrivers.Length; i++)
            {
                VirtualBoneToCharacterBoneDriver driver = jobData.virtualBoneToCharacterBoneDrivers[i];
                beforeRiggingBonePositionsData.boneTypeToIndex.Add(driver.boneType, i);
            }
        }


        foreach (BeforeRiggingBonePositionsData.BoneTarget boneTarget in
                 beforeRiggingBonePositionsData.boneTargets)
        {
            // The indexer throws KeyNotFoundException when a target asks for a bone type with no
            // driver. That is the case for any bone whose target transform is null.
            int index = beforeRiggingBonePositionsData.boneTypeToIndex[boneTarget.boneType];

            // Positions come from the job's native array, so they are the values written in the
            // latest graph evaluation.
            boneTarget.target.position = jobData.bonesBeforeRigPositions[index];
        }
    }

    /// <summary>
    /// Can be called again: an inited state is disposed first. The steps build on each other.
    /// Copies of the character bones must exist before the virtual bones are copied and wired to
    /// them, and the graph must exist before InitRBF. inited is set last because
    /// UpdatePlayableGraph and UpdateReview return early until it is true.
    /// </summary>
    public static void InitAnimation(CharacterData characterData, Camera camera,
        bool updateCharacterBones = true)
    {
        CharacterAnimationData animationData = characterData.animationData;

        if (animationData.inited)
        {
            animationData.Dispose();
            animationData.inited = false;
        }

        BonesMapping bonesMapping = characterData.animationData.bonesMapping;

        List<Transform> characterBones = CreateCharacterBoneCopies(bonesMapping.targetBones,
            bonesMapping.gameObject.scene);
        // The virtual-bone copy is wired to the bone copies, not the live skeleton. The
        // back-retargeting data built from it is later used by
        // WriteFramesToStartGenerationFromCharacter.
        List<Transform> characterVirtualBones = CopyVirtualBones(bonesMapping.virtualBones, characterBones);

        animationData.backRetargetingData = BackRetargetingData.Create(
            characterVirtualBones, bonesMapping.bindingPose.bones, true);

        InitIdleAnimation(animationData);

        PopulateCommandAnimationData(characterData);

        // characterOriginXZ is the hips position at init with height removed. WorldPosToAISpacePos
        // and AISpacePosToWorldPos measure offsets from it.
        Vector3 characterOrigin = bonesMapping.targetBones[0].position;
        characterOrigin.y = 0;
        animationData.characterOriginXZ = characterOrigin;

        // aiOrigin is the world position of the parent of binding-pose bone 0, the second anchor
        // of the world/AI space conversions.
        Transform virtualBone = bonesMapping.bindingPose.bones[0];
        animationData.aiOrigin = virtualBone.parent.position;

        InitPlayableGraph(characterData, camera, updateCharacterBones);
        // InitRBF only queues the default RBF asset; UpdateRBF loads it on the next update.
        InitRBF(characterData);

        // Binding-pose offsets must be filled before any frame-writing call here, since each one
        // passes them to the AI keyframe converter.
        FillBindingPoseOffsets(animationData);

        animationData.inited = true;
    }

    /// <summary>
    /// Instantiates a copy of the whole virtual-bone tree as a sibling of the original root and
    /// points each VirtualBoneDriver on it at the matching character-bone copy. Copies are paired
    /// with characterBones purely by position in the GetComponentsInChildren list. That list puts
    /// the root first, walks depth-first and leaves out inactive objects. The pairing therefore
    /// relies on that order matching the target-bone order.
    /// </summary>
    private static List<Transform> CopyVirtualBones(List<Transform> virtualBones, List<Transform> characterBones)
    {
        Transform root = virtualBones[0];
        GameObject go = UnityEngine.Object.Instantiate(root.gameObject, root.parent);

        List<Transform> virtualBonesCopy = new List<Transform>();
        go.GetComponentsInChildren(virtualBonesCopy);

        for (int i = 0; i < virtualBonesCopy.Count; i++)
        {
            Transform virtualBoneCopy = virtualBonesCopy[i];
            VirtualBoneDriver driver = virtualBoneCopy.GetComponent<VirtualBoneDriver>();
            if (driver != null)
            {
                // characterBones holds null where a target bone had no copy, and such a driver
                // gets a null target.
                driver.target = characterBones[i];
                driver.source = virtualBoneCopy;
            }
        }

        return virtualBonesCopy;
    }

    /// <summary>
    /// Builds a component-free duplicate of the subtree under targetBones[0], placed in the given
    /// scene, and returns a list aligned index for index with targetBones. An entry is null where
    /// the original bone is null, lies outside that subtree or sits under a skipped branch.
    /// Example: targets [Hips, null, Spine] give [HipsCopy, null, SpineCopy].
    /// </summary>
    public static List<Transform> CreateCharacterBoneCopies(List<Transform> targetBones, Scene scene)
    {
        int boneCount = targetBones.Count;
        Transform originalRoot = targetBones[0];

        GameObject copyRoot = new GameObject("CharacterBonesCopy");
        // New objects are created in the active scene, so the root is moved into the bones
        // mapping's scene; the children created under it follow their parent.
        SceneManager.MoveGameObjectToScene(copyRoot, scene);

        // Maps each copied original transform to its copy so the result list can be filled by
        // lookup.
        Dictionary<Transform, Transform> originalToCopy = new Dictionary<Transform, Transform>();
        CopyHierarchyRecursive(originalRoot, copyRoot.transform, originalToCopy);

        List<Transform> result = new List<Transform>(boneCount);
        for (int i = 0; i < boneCount; i++)
        {
            Transform originalBone = targetBones[i];
            // A null original is checked before the lookup, since it cannot be a dictionary key.
            if (originalBone != null && originalToCopy.TryGetValue(originalBone, out Transform copy))
            {
                result.Add(copy);
            }
            else
            {
                result.Add(null);
            }
        }

        return result;
    }

    /// <summary>
    /// Depth-first copy of name and local position, rotation and scale only; no components are
    /// copied.
    /// </summary>
    private static void CopyHierarchyRecursive(Transform source, Transform parent,
        Dictionary<Transform, Transform> originalToCopy)
    {
        // A transform whose name starts with this prefix is skipped together with its entire
        // subtree, so none of its descendants appear in the map.
        if (source.name.StartsWith("Magica"))
        {
            return;
        }

        GameObject copyObj = new GameObject(source.name);
        Transform copy = copyObj.transform;
        // worldPositionStays false keeps the local values assigned just below as the copy's actual
        // local pose. The copy therefore has the same pose relative to its parent as the source.
        copy.SetParent(parent, false);
        copy.localPosition = source.localPosition;
        copy.localRotation = source.localRotation;
        copy.localScale = source.localScale;

        originalToCopy[source] = copy;

        for (int i = 0; i < source.childCount; i++)
        {
            CopyHierarchyRecursive(source.GetChild(i), copy, originalToCopy);
        }
    }

    /// <summary>
    /// Starts a full speech turn: body, audio and face all restart from the new data. isSpeaking
    /// stays true until UpdateAudio sees the audio player finish. The body is marked AI before the
    /// transition, so UpdatePlayableGraph sends the completion notice when it later falls back to
    /// idle.
    /// </summary>
    public static void StartSpeaking(CharacterData characterData, AISpeechData aiSpeechData, bool isLast = false)
    {
        Debug.Log("AICharacterController: StartSpeaking " + AISpeechData.TraceStr(aiSpeechData));
        characterData.isSpeaking = true;

        CharacterAnimationData animationData = characterData.animationData;
        animationData.bodyBufferState = CharacterAnimationData.CharacterAnimationBufferState.AI_ANIMATION;

        // Empty body data leaves the current body buffer as it is, although the state has already
        // been set to AI above.
        StartNewAnimationWithTransition(animationData, aiSpeechData.animationData);
        // Audio starts before the face buffer is replaced, and both are given the same audio
        // samples.
        PlayAudio(characterData, aiSpeechData.audioData, isLast);
        StartNewBlendShapesData(characterData, aiSpeechData.blendShapesData, aiSpeechData.audioData,
            CharacterAnimationData.CharacterAnimationBufferState.AI_ANIMATION);
    }

    /// <summary>
    /// Replaces only the body animation; isSpeaking, audio and the face buffer are left untouched.
    /// </summary>
    public static void StartSpeakingBody(CharacterData characterData,
        AIAnimationData aiAnimationData)
    {
        CharacterAnimationData animationData = characterData.animationData;
        animationData.bodyBufferState = CharacterAnimationData.CharacterAnimationBufferState.AI_ANIMATION;

        StartNewAnimationWithTransition(animationData, aiAnimationData);
    }

    // Extra buffered frames required beyond the seam frame before a body rejoin.
    private const int BodyRejoinSeamMargin = 2;

    public static bool HasFramesForBodyRejoin(CharacterData characterData, int startFrameNumber)
    {
        var animationData = characterData.animationData;
        // The frames needed are the distance from the last consumed frame to the seam, plus the
        // margin. Example: lastRead 100, seam at 130 and margin 2 give 32, so the rejoin is
        // allowed only if at least 32 transitioned frames are buffered.
        int needed = startFrameNumber - GetLastReadFrameNumber(characterData) + BodyRejoinSeamMargin;
        return animationData.TransitionedJobFrameCount >= needed;
    }

    /// <summary>
    /// Guarantees the playable graph still has buffered frames at every seam of a
    /// queued body rejoin animation. Topping up appends whole idle cycles
    /// continuing from idle's last frame.
    /// </summary>
    public static void TopUpIdleForBodyRejoin(CharacterData characterData, int startFrameNumber)
    {
        var animationData = characterData.animationData;
        // Checks the total buffered count (raw plus transitioned), unlike HasFramesForBodyRejoin,
        // which counts only transitioned frames. Example: lastRead 100 and seam 130 need 32; with
        // 20 buffered, one idle cycle is appended. Each call appends at most one cycle, so a seam
        // further away than one cycle needs further calls.
        int needed = startFrameNumber - GetLastReadFrameNumber(characterData) + BodyRejoinSeamMargin;
        if (animationData.CurrentJobFrameCount >= needed) return;

        // Without an idle clip there is nothing to append, and the rejoin precondition then stays
        // unmet in StartSpeakingBodyAtFrame.
        if (!animationData.idleAnimationData.positions.IsCreated)
        {
            Debug.LogError("TopUpIdleForBodyRejoin: no idle animation to top up — rejoin cannot proceed.");
            return;
        }

        // No interrupt, no transition: these frames are appended after whatever the
        // graph currently holds, and the eventual rejoin replaces them.
        animationData.aiJobData.AddFrames(animationData.idleAnimationData.positions,
            animationData.idleAnimationData.rotations);
    }

    /// <summary>
    /// Host-driven replacement of the head/intro of the remote body animation:
    /// the data for a newer generation arrived, so its frames are scheduled at the
    /// frame where the host's earlier frames left off.
    /// Precondition: HasFramesForBodyRejoin(startFrameNumber); otherwise the call is refused.
    /// </summary>
    public static void StartSpeakingBodyAtFrame(CharacterData characterData,
        AIAnimationData aiAnimationData, int startFrameNumber)
    {
        // Empty data is ignored before the check, so it neither logs nor changes any state.
        if (aiAnimationData.framesCount <= 0) return;

        // On refusal nothing is changed: body state, buffers and interrupt fields keep their
        // values.
        if (!HasFramesForBodyRejoin(characterData, startFrameNumber))
        {
            Debug.LogError($"StartSpeakingBodyAtFrame: refused — seam at frame {startFrameNumber} needs " +
                           $"{startFrameNumber - GetLastReadFrameNumber(characterData) + BodyRejoinSeamMargin} " +
                           $"transitioned frames, only {characterData.animationData.TransitionedJobFrameCount} buffered. " +
                           "Callers must check HasFramesForBodyRejoin and top up idle first.");
            return;
        }

        CharacterAnimationData animationData = characterData.animationData;
        // The AI state is set only after the check passes, so a refused call leaves the body state
        // as it was.
        animationData.bodyBufferState = CharacterAnimationData.CharacterAnimationBufferState.AI_ANIMATION;

        AnimationJobData jobData = animationData.aiJobData;
        jobData.ClearFrames();
        // StartNewAnimationWithTransition sets interruptStartFrame to -1. This call instead hands
        // the seam frame number to the transition job, which reads interruptStartFrame together
        // with the interrupt flag.
        jobData.interruptStartFrame.Value = startFrameNumber;
        jobData.interrupt.Value = true;

        // After ClearFrames these frames are the only content of the buffer.
        jobData.AddFrames(aiAnimationData.positions, aiAnimationData.rotations);

        Debug.Log($"Unity: rejoin body animation at frame {startFrameNumber} " +
                  $"({aiAnimationData.framesCount / (CharacterAnimationData.FPS * 1f)} sec) " +
                  $"frames={aiAnimationData.framesCount} {BodyBufferTrace(characterData.animationData)}");
    }

    /// <summary>
    /// Face and audio only; the body buffer and its state are not touched, so any body animation
    /// keeps playing.
    /// </summary>
    public static void StartSpeaking(CharacterData characterData, AIBlendShapesData blendShapesData,
        AIAudioData audioData, bool isLast = false)
    {
        Debug.Log("AICharacterController: StartSpeaking " + AISpeechData.TraceStr(blendShapesData, audioData));
        characterData.isSpeaking = true;

        PlayAudio(characterData, audioData, isLast);
        StartNewBlendShapesData(characterData, blendShapesData, audioData,
            CharacterAnimationData.CharacterAnimationBufferState.AI_ANIMATION);
    }

    public static void AppendAnimation(CharacterData characterData, AIAnimationData aiAnimationData,
        CharacterAnimationData.CharacterAnimationBufferState
            newBufferState = CharacterAnimationData.CharacterAnimationBufferState.AI_ANIMATION)
    {
        // Appends only while the body buffer still holds the expected state. Once the buffer has
        // moved on, later chunks are dropped and logged instead of being added to the new
        // animation. Examples of moving on are UpdatePlayableGraph falling back to IDLE when the
        // buffer ran low, or an interrupt into another state. Empty chunks take the same logging
        // path.
        if (characterData.animationData.bodyBufferState == newBufferState && aiAnimationData.framesCount > 0)
        {
            characterData.animationData.aiJobData.AddFrames(aiAnimationData.positions, aiAnimationData.rotations);
            return;
        }

        Debug.Log($"Unity: Body animation append cancelled because character is in state " +
                  $"{characterData.animationData.bodyBufferState}");
    }

    public static void AppendBlendShapesData(CharacterData characterData, AIBlendShapesData blendShapesData,
        AIAudioData audioData, bool isLast = false,
        CharacterAnimationData.CharacterAnimationBufferState bufferState =
            CharacterAnimationData.CharacterAnimationBufferState.AI_ANIMATION)
    {
        var animationData = characterData.animationData;
        // Returns silently on an empty chunk or when blend shapes are disabled; no audio is
        // appended to the player in that case either.
        if (blendShapesData.frameCount <= 0 || !animationData.animateBlendShapes) return;

        // Same ownership rule as the body: if the face buffer is no longer mid-way
        // through this generation, its blendshape frames must not be appended.
        UpdateFaceBufferState(characterData);
        // The refresh just above can only lower the state to IDLE, which happens once the face
        // job's isIdleState flag is set. A state recorded by StartNewBlendShapesData is otherwise
        // kept.
        if (animationData.faceBufferState != bufferState)
        {
            Debug.LogError($"AppendBlendShapesData: face buffer is {animationData.faceBufferState}, " +
                           $"caller expected {bufferState} — dropping {blendShapesData.frameCount} face frames.");
            return;
        }

        // Weights and audio samples go into the face job together, so face frames and their sound
        // slices advance from the same data.
        animationData.aiJobData.blendShapesJobData.Append(blendShapesData.weights, audioData.audioSamples);

        if (characterData.needPlayAudio)
        {
            UnityInferenceLogger.Log($"AppendBlendShapesData append_audio_samples length:{audioData.audioSamples.Length}");
            // The player receives the same samples, with isLast passed through.
            characterData.characterAudioPlayer.AppendSamples(audioData.audioSamples, isLast);
        }
    }

    public static void StartNewBlendShapesData(CharacterData characterData, AIBlendShapesData blendShapesData,
        AIAudioData audioData,
        CharacterAnimationData.CharacterAnimationBufferState faceBufferState =
            CharacterAnimationData.CharacterAnimationBufferState.AI_ANIMATION)
    {
        // Disabled blend shapes or an empty chunk change nothing, including the recorded face
        // state.
        if (!characterData.animationData.animateBlendShapes) return;
        if (blendShapesData.frameCount <= 0) return;

        // The face state is recorded before the interrupt, so AppendBlendShapesData accepts later
        // chunks carrying the same state.
        characterData.animationData.faceBufferState = faceBufferState;

        characterData.animationData.aiJobData.blendShapesJobData.Interrupt(
            blendShapesData.weights, audioData.audioSamples);
    }

    public static void InterruptAnimation(CharacterData characterData)
    {
        // Falls back to the idle clip and marks the body IDLE; with an empty idle clip only the
        // state changes.
        InterruptAnimation(characterData, characterData.animationData.idleAnimationData,
            CharacterAnimationData.CharacterAnimationBufferState.IDLE);
    }

    public static void InterruptAnimation(CharacterData characterData, AIAnimationData aiAnimationData,
        CharacterAnimationData.CharacterAnimationBufferState newBufferState =
            CharacterAnimationData.CharacterAnimationBufferState.AI_ANIMATION)
    {
        // The state is set even when aiAnimationData is empty and the buffer therefore is not
        // replaced.
        characterData.animationData.bodyBufferState = newBufferState;

        StartNewAnimationWithTransition(characterData.animationData, aiAnimationData);
    }

    public static void InterruptBlendshapes(CharacterData characterData, AIBlendShapesData blendShapesData)
    {
        // Replaces the face with new weights but no speech: the player is stopped and the face job
        // receives silence of matching length.
        ForceStopAudio(characterData);

        // The silence has one audio frame per face frame, so each face frame keeps its slice of
        // samples. Example: 30 face frames give 30 × EXPECTED_AUDIO_FRAME_LENGTH zero samples.
        // With no frames, the empty audio is passed on and StartNewBlendShapesData returns at once
        // on the zero frame count.
        var audioData = blendShapesData.frameCount > 0
            ? AIAudioData.CreateSilence(CharacterData.EXPECTED_AUDIO_SAMPLE_RATE,
                blendShapesData.frameCount * CharacterData.EXPECTED_AUDIO_FRAME_LENGTH)
            : AIAudioData.EMPTY;

        StartNewBlendShapesData(characterData, blendShapesData, audioData,
            CharacterAnimationData.CharacterAnimationBufferState.AI_ANIMATION);
    }

    public static void InterruptBlendshapes(CharacterData characterData)
    {
        // Audio stops even when blend shapes are disabled; the face state and buffer change only
        // when they are enabled.
        ForceStopAudio(characterData);
        var animationData = characterData.animationData;
        if (!animationData.animateBlendShapes) return;

        animationData.faceBufferState = CharacterAnimationData.CharacterAnimationBufferState.IDLE;
        animationData.aiJobData.blendShapesJobData.Interrupt();
    }

    public static void InterruptAndPlay(CharacterData characterData, int commandId,
        CharacterAnimationData.CharacterAnimationBufferState newBufferState)
    {
        // Command ids index commandToAnimation, which PopulateCommandAnimationData filled in the
        // order of the animations list. An id outside that list throws from the list indexer. A
        // missing component or an empty entry (a null clip was stored as EMPTY) falls back to
        // idle.
        CommandAnimations commandAnimations = characterData.GetComponent<CommandAnimations>();
        if (commandAnimations == null)
        {
            Debug.Log($"Unity: Cannot execute {commandId} — command missing. Switching to idle.");
            InterruptAnimation(characterData);
            return;
        }

        AIAnimationData aiAnimationData = commandAnimations.commandToAnimation[commandId];
        if (aiAnimationData.framesCount > 0)
        {
            if (characterData.animationData.relativeAnimationPosition)
            {
                // With relative positioning, the clip's root positions are shifted so its first
                // frame starts at the current buffer's XZ. The shift is written into the clip's
                // positions array itself.
                AlignAnimationToCurrentXZ(characterData.animationData, aiAnimationData);
            }

            InterruptAndPlay(characterData, aiAnimationData, newBufferState);
        }
        else
        {
            Debug.Log($"Unity: Cannot execute {commandId} — command missing. Switching to idle.");
            InterruptAnimation(characterData);
        }
    }

    public static void InterruptAndPlay(CharacterData characterData, AIAnimationData animationData,
        CharacterAnimationData.CharacterAnimationBufferState newBufferState)
    {
        // Same effect as InterruptAnimation with an explicit state; the state is set even when the
        // clip is empty.
        characterData.animationData.bodyBufferState = newBufferState;

        StartNewAnimationWithTransition(characterData.animationData, animationData);
    }

    /// <summary>
    /// Index of the last generated frame the playable graph has consumed.
    /// </summary>
    public static int GetLastReadFrameNumber(CharacterData characterData)
    {
        return characterData.animationData.aiJobData.lastReadFrameNumber.Value;
    }

    /// <summary>
    /// The three positionings of the body buffer used for rejoin decisions:
    /// lastRead (what the graph has consumed), the job buffer count
    /// (transitioned frames, lastRead base) and the raw buffer count.
    /// </summary>
    private static string BodyBufferTrace(CharacterAnimationData animationData)
    {
        int lastRead = animationData.aiJobData.lastReadFrameNumber.Value;
        int jobFrames = animationData.TransitionedJobFrameCount;
        // CurrentJobFrameCount counts raw and transitioned frames together, so the raw count is
        // the difference. Example: a current count of 50 with 32 transitioned gives raw=18.
        int rawFrames = animationData.CurrentJobFrameCount - jobFrames;
        return $"lastRead={lastRead} job={jobFrames} raw={rawFrames}";
    }

    private static void InitAudio(CharacterData characterData)
    {
        ICharacterAudioPlayer characterAudioPlayer = characterData.GetComponent<ICharacterAudioPlayer>();
        // An ICharacterAudioPlayer already on the character is used as is; otherwise a
        // UnityCharacterAudioPlayer is added and bound to aiAudioSource.
        if (characterAudioPlayer == null)
        {
            UnityCharacterAudioPlayer unityCharacterAudioPlayer = characterData.gameObject.AddComponent<UnityCharacterAudioPlayer>();
            unityCharacterAudioPlayer.audioSource = characterData.aiAudioSource;
            characterAudioPlayer = unityCharacterAudioPlayer;
        }

        characterData.characterAudioPlayer = characterAudioPlayer;
        // needPlayAudio is set to true here unconditionally. PlayAudio, AppendBlendShapesData,
        // UpdateAudio and StartReviewPlayback all check it.
        characterData.needPlayAudio = true;
        Debug.Log($"Unity: InitAudio needPlay: {characterData.needPlayAudio}");
        UnityInferenceLogger.Log($"InitAudio needPlayAudio:{characterData.needPlayAudio} " +
                                 $"animateBlendShapes:{characterData.animationData.animateBlendShapes}");
        // In the editor, the lip-sync component and the audio object are left as they are.
        if (Application.isEditor) return;

        if (characterData.animationData.animateBlendShapes)
        {
            // With blend-shape animation on, the lip-sync component on the audio source is
            // disabled when present, leaving the face to the blend-shape job.
            var uLipSyncSource = characterData.aiAudioSource.GetComponent<uLipSync.uLipSync>();
            if (uLipSyncSource != null)
                uLipSyncSource.enabled = false;
            
            if (!characterData.needPlayAudio) 
                characterData.aiAudioSource.gameObject.SetActive(false);
        }
    }

    private static void InitMagicaCloth(CharacterData characterData)
    {
        var magicaClothSettings = characterData.magicaClothSettingsPrefab;
        // Settings are optional. When set, a runtime copy is made with Instantiate and kept on
        // CharacterData, so runtime changes go to the copy and not to the referenced object.
        if (magicaClothSettings == null) return;
        

        var clothSettingsInstance = UnityEngine.Object.Instantiate(magicaClothSettings);
        characterData.magicaClothSettingsInstance = clothSettingsInstance;

        Debug.Log($"Unity: InitMagicaCloth simulationFrequency: {clothSettingsInstance.simulationFrequency}, " +
                  $"maxSimulationCountPerFrame: {magicaClothSettings.maxSimulationCountPerFrame}");
    }

    private static void PlayAudio(CharacterData characterData, AIAudioData audioData,
        bool isLast = false)
    {
        // Starts the player on the whole sample array at its own sample rate; nothing happens when
        // audio playback is off.
        if (!characterData.needPlayAudio) return;

        UnityInferenceLogger.Log($"PlayAudio start_play length:{audioData.audioSamples.Length} sampleRate:{audioData.sampleRate}");
        characterData.characterAudioPlayer.StartPlay(audioData.audioSamples, audioData.sampleRate, isLast);
    }

    private static void InitEyes(CharacterData characterData, Camera camera)
    {
        var eyes = characterData.eyes;
        // Missing or invalid eyes leave gaze unset, and CreateBlendShapesJobs then disables the
        // gaze job as well.
        if (eyes == null || !eyes.IsValid) return;

        var leftEye = eyes.leftEye;
        leftEye.Init();

        var rightEye = eyes.rightEye;
        rightEye.Init();

        GazeData gazeData = characterData.gazeData;
        // Gaze defaults to the camera only when no target was assigned.
        if (gazeData.gazeTarget == null)
        {
            gazeData.gazeTarget = camera.transform;
        }

        // Target and current gaze positions start equal, taken from each eye's current gaze, so
        // the first easing step in UpdateCurrentGazePosesAndRotateEyes does not jump.
        gazeData.blendShapesGazeData.leftTargetGazePos = leftEye.CurrentGazePos;
        gazeData.blendShapesGazeData.leftCurrentGazePos = gazeData.blendShapesGazeData.leftTargetGazePos;
        gazeData.blendShapesGazeData.rightTargetGazePos = rightEye.CurrentGazePos;
        gazeData.blendShapesGazeData.rightCurrentGazePos = gazeData.blendShapesGazeData.rightTargetGazePos;
    }

    private static void StartNewAnimationWithTransition(CharacterAnimationData animationData,
        AIAnimationData newAnimation)
    {
        // Replaces the body buffer with a new animation and raises the interrupt flag with
        // interruptStartFrame -1 for the transition job to read. An empty animation is ignored, so
        // the buffer is never cleared without replacement frames.
        if (newAnimation.framesCount <= 0) return;
        AnimationJobData jobData = animationData.aiJobData;
        jobData.ClearFrames(); 
        jobData.interruptStartFrame.Value = -1;
        jobData.interrupt.Value = true;
        jobData.AddFrames(newAnimation.positions, newAnimation.rotations);
        Debug.Log($"Unity: rewrite animation data {newAnimation.framesCount / (CharacterAnimationData.FPS * 1f)} sec, " +
                  $"frames={newAnimation.framesCount} {BodyBufferTrace(animationData)} time {Time.realtimeSinceStartup}");
    }

    /// <summary>
    /// Re-schedules the idle buffer so the wrap into idle's last→first transition
    /// lands while the Animator is idle. Reads the same two gates as
    /// GenerationSchedulerUtil.TryRequestInertialization, so the wrap transition and
    /// the graph switch are selected by the same bounded wraps.
    /// </summary>
    private static void SyncIdleBufferToAnimator(CharacterAnimationData animationData)
    {
        // Runs only in the graph built with an animator controller. The synced flag is cleared
        // whenever the Animator leaves idle or the blend weight drops below 1. The restart
        // therefore happens once per entry into full-weight idle, and only while the body buffer
        // is in IDLE.
        if (!animationData.hasAnimatorControllerNode) return;

        bool stateIsIdle = AnimatorStatesController.IsCurrentStateIdle(animationData.animatorStatesData);
        bool blendWeightAtMax = animationData.currentAnimatorNodeWeight >= 1f;
        if (!stateIsIdle || !blendWeightAtMax)
        {
            animationData.idleBufferSyncedToAnimator = false;
            return;
        }
        if (animationData.idleBufferSyncedToAnimator) return;
        if (animationData.bodyBufferState != CharacterAnimationData.CharacterAnimationBufferState.IDLE) return;

        int length = GenerationSchedulerUtil.IdleFrameCount(animationData);
        // An idle clip with no frames leaves the flag unset, so the sync is tried again on the
        // next update.
        if (length <= 0) return;
        // CurrentIdleFrame picks the idle frame to resume from. Restarting there and setting the
        // flag keeps the restart from repeating on every update.
        int startFrame = GenerationSchedulerUtil.CurrentIdleFrame(animationData, length);
        RestartIdleFromFrame(animationData, startFrame);
        animationData.idleBufferSyncedToAnimator = true;
    }

    /// <summary>
    /// Rebuilds the buffer as exactly one idle cycle rotated to begin at startFrame, behind an
    /// immediate interrupt. Example: a 120-frame idle with startFrame 30 gives frames 30..119 then
    /// 0..29, 120 in all. startFrame must lie in [0, framesCount).
    /// </summary>
    private static void RestartIdleFromFrame(CharacterAnimationData animationData, int startFrame)
    {
        AIAnimationData idle = animationData.idleAnimationData;
        AnimationJobData jobData = animationData.aiJobData;
        jobData.ClearFrames();
        jobData.interruptStartFrame.Value = -1;
        jobData.interrupt.Value = true;

        // Offsets are counted in floats: the frame index times the per-frame length of each array.
        int posOffset = startFrame * animationData.PositionsFrameLength;
        int rotOffset = startFrame * animationData.RotationsFrameLength;
        jobData.AddFrames(
            idle.positions.GetSubArray(posOffset, idle.positions.Length - posOffset),
            idle.rotations.GetSubArray(rotOffset, idle.rotations.Length - rotOffset));
        // At startFrame 0 the first part already covers the whole clip, so the wrapped part is
        // skipped.
        if (startFrame > 0)
        {
            jobData.AddFrames(
                idle.positions.GetSubArray(0, posOffset),
                idle.rotations.GetSubArray(0, rotOffset));
        }

        Debug.Log($"Unity: restart idle buffer from frame {startFrame}/{idle.framesCount} " +
                  $"{BodyBufferTrace(animationData)} time {Time.realtimeSinceStartup}");
    }

    private static void ForceStopAudio(CharacterData characterData)
    {
        UnityInferenceLogger.Log("ForceStopAudio interrupt_player");
        // The null-conditional call makes this a no-op before InitAudio has set a player.
        characterData.characterAudioPlayer?.Interrupt();
    }

    private static void UpdateEyes(CharacterData characterData)
    {
        var eyes = characterData.eyes;
        if (eyes == null || !eyes.IsValid) return;
    }

    /// <summary>
    /// Drives eye contact as a two-state timer on the blend-shape gaze data, with times read from
    /// PlaybackClock.Time. While looking, the targets are re-aimed at the camera until the look
    /// time ends or the camera leaves the visible cone, which starts a random break. While not
    /// looking, a visible camera after the break starts a new look of random length.
    /// </summary>
    public static void TryLookAtCamera(CharacterData characterData, Transform camera)
    {
        GazeData gazeData = characterData.gazeData;
        GazeData.BlendShapesGazeData blendShapesGazeData = gazeData.blendShapesGazeData;
        CharacterEyes characterEyes = characterData.eyes;
        Eye leftEye = characterEyes.leftEye;
        Eye rightEye = characterEyes.rightEye;
        BlendShapesGazeConfig blendShapesGazeConfig = gazeData.blendShapesGazeConfig;

        // Camera direction from middle of two eyes
        Vector3 cameraPosition = camera.position;
        Vector3 middleOfEyes = (leftEye.GazePivot.position + rightEye.GazePivot.position) * 0.5f;
        Vector3 gazeCenter = (blendShapesGazeData.leftTargetGazePos + blendShapesGazeData.rightTargetGazePos) * 0.5f;
        Vector3 toTarget = (gazeCenter - middleOfEyes).normalized;
        Vector3 toCamera = (cameraPosition - middleOfEyes).normalized;
        // Visibility compares the direction to the current gaze target with the direction to the
        // camera, both taken from the midpoint of the eye pivots. Example: a 20° angle with
        // toCameraAngle 30 counts as visible; 40° does not.
        bool cameraIsVisible = Vector3.Angle(toTarget, toCamera) < blendShapesGazeConfig.toCameraAngle;

        if (blendShapesGazeData.lookAtCamera)
        {
            if (cameraIsVisible && PlaybackClock.Time < blendShapesGazeData.endLookAtCameraTime)
            {
                // Each eye aims along the same camera direction, GAZE_DISTANCE from its own pivot,
                // so the two targets stay parallel instead of converging.
                blendShapesGazeData.leftTargetGazePos = leftEye.GazePivot.position + CharacterData.GAZE_DISTANCE * toCamera;
                blendShapesGazeData.rightTargetGazePos =
                    rightEye.GazePivot.position + CharacterData.GAZE_DISTANCE * toCamera;
            }
            else
            {
                // The break length is drawn between the configured minimum and maximum; the float
                // overload of UnityEngine.Random.Range includes both ends.
                blendShapesGazeData.endBreakTime = PlaybackClock.Time + 
                                                   UnityEngine.Random.Range(blendShapesGazeConfig.minBreakDuration, 
                                                   blendShapesGazeConfig.maxBreakDuration);
                blendShapesGazeData.lookAtCamera = false;
            }
        }
        else
        {
            // The comparison is strict, so at exactly the break end a new look does not start yet.
            if (cameraIsVisible && PlaybackClock.Time > blendShapesGazeData.endBreakTime)
            {
                blendShapesGazeData.leftTargetGazePos = leftEye.GazePivot.position + CharacterData.GAZE_DISTANCE * toCamera;
                blendShapesGazeData.rightTargetGazePos =
                    rightEye.GazePivot.position + CharacterData.GAZE_DISTANCE * toCamera;
                blendShapesGazeData.lookAtCamera = true;
                float gazeDuration =
                    UnityEngine.Random.Range(blendShapesGazeConfig.minGazeToCameraDuration,
                        blendShapesGazeConfig.maxGazeToCameraDuration);
                blendShapesGazeData.endLookAtCameraTime = PlaybackClock.Time + gazeDuration;
            }
        }
    }

    /// <summary>
    /// Only the right eye's current gaze is eased toward its target. The left eye takes the same
    /// offset from its own pivot, so both eyes keep a parallel gaze and the left target position is
    /// not used here.
    /// </summary>
    public static void UpdateCurrentGazePosesAndRotateEyes(CharacterData characterData)
    {
        GazeData gazeData = characterData.gazeData;
        GazeData.BlendShapesGazeData blendShapesGazeData = gazeData.blendShapesGazeData;
        CharacterEyes characterEyes = characterData.eyes;
        Eye leftEye = characterEyes.leftEye;
        Eye rightEye = characterEyes.rightEye;

        // The factor derived from decay sets how much of the remaining distance the Lerp covers in
        // this call.
        float t = AnimationUtil.GetInterpolationFactor(gazeData.blendShapesGazeConfig.decay);
        blendShapesGazeData.rightCurrentGazePos = Vector3.Lerp(blendShapesGazeData.rightCurrentGazePos, 
            blendShapesGazeData.rightTargetGazePos, t);
        Vector3 relativeOffset = blendShapesGazeData.rightCurrentGazePos - rightEye.GazePivot.position;
        blendShapesGazeData.leftCurrentGazePos = leftEye.GazePivot.position + relativeOffset;
        
        leftEye.RotateEye(blendShapesGazeData.leftCurrentGazePos);
        rightEye.RotateEye(blendShapesGazeData.rightCurrentGazePos);
    }
    
    /// <summary>
    /// Works in the opposite direction to UpdateBlendShapesByGazePos: reads the eight eye-look
    /// weights the face currently shows and turns each eye's four weights into a target gaze
    /// position.
    /// </summary>
    public static void UpdateTargetGazePosesByBlendShapes(CharacterData characterData)
    {
        CharacterAnimationData animationData = characterData.animationData;
        SkinnedMeshRenderer face = animationData.face;
        
        float lookDownLeftWeight = face.GetBlendShapeWeight(animationData.EyeLookDownLeftIndex);
        float lookInLeftWeight = face.GetBlendShapeWeight(animationData.EyeLookInLeftIndex);
        float lookOutLeftWeight = face.GetBlendShapeWeight(animationData.EyeLookOutLeftIndex);
        float lookUpLeftWeight = face.GetBlendShapeWeight(animationData.EyeLookUpLeftIndex);
        float lookDownRightWeight = face.GetBlendShapeWeight(animationData.EyeLookDownRightIndex);
        float lookInRightWeight = face.GetBlendShapeWeight(animationData.EyeLookInRightIndex);
        float lookOutRightWeight = face.GetBlendShapeWeight(animationData.EyeLookOutRightIndex);
        float lookUpRightWeight = face.GetBlendShapeWeight(animationData.EyeLookUpRightIndex);

        GazeData gazeData = characterData.gazeData;
        GazeData.BlendShapesGazeData blendShapesGazeData = gazeData.blendShapesGazeData;
        CharacterEyes eyes = characterData.eyes;
        Eye leftEye = eyes.leftEye;
        BlendShapesGaze blendShapesGaze = gazeData.blendShapesGaze;
        blendShapesGazeData.leftTargetGazePos =
            BlendShapesGazeUtil.GetGazePosBlendShapes(leftEye, blendShapesGaze.left, lookInLeftWeight, lookOutLeftWeight,
                lookUpLeftWeight, lookDownLeftWeight);
        
        Eye rightEye = eyes.rightEye;
        blendShapesGazeData.rightTargetGazePos =
            BlendShapesGazeUtil.GetGazePosBlendShapes(rightEye, blendShapesGaze.right, lookInRightWeight, lookOutRightWeight,
                lookUpRightWeight, lookDownRightWeight);
    }

    /// <summary>
    /// Converts the two gaze positions into four look weights per eye. The utility's values are
    /// multiplied by 100 before being written to the face renderer.
    /// </summary>
    public static void UpdateBlendShapesByGazePos(CharacterData characterData, Vector3 gazePosLeft, Vector3 gazePosRight)
    {
        var animationData = characterData.animationData;
        var face = animationData.face;
        GazeData gazeData = characterData.gazeData;
        CharacterEyes eyes = characterData.eyes;
        BlendShapesGaze blendShapesGaze = gazeData.blendShapesGaze;
        
        Eye leftEye = eyes.leftEye;
        BlendShapesGazeUtil.GetBlendShapesByGazePos(leftEye, blendShapesGaze.left, gazePosLeft, out float lookDownLeft, out float lookInLeft, 
            out float lookOutLeft, out float lookUpLeft);
        
        Eye rightEye = eyes.rightEye;
        BlendShapesGazeUtil.GetBlendShapesByGazePos(rightEye, blendShapesGaze.right, gazePosRight, out float lookDownRight, out float lookInRight, 
            out float lookOutRight, out float lookUpRight);
        
        face.SetBlendShapeWeight(animationData.EyeLookDownLeftIndex, lookDownLeft * 100);
        face.SetBlendShapeWeight(animationData.EyeLookInLeftIndex, lookInLeft * 100);
        face.SetBlendShapeWeight(animationData.EyeLookOutLeftIndex, lookOutLeft * 100);
        face.SetBlendShapeWeight(animationData.EyeLookUpLeftIndex, lookUpLeft * 100);
        face.SetBlendShapeWeight(animationData.EyeLookDownRightIndex, lookDownRight * 100);
        face.SetBlendShapeWeight(animationData.EyeLookInRightIndex, lookInRight * 100);
        face.SetBlendShapeWeight(animationData.EyeLookOutRightIndex, lookOutRight * 100);
        face.SetBlendShapeWeight(animationData.EyeLookUpRightIndex, lookUpRight * 100);
    }

    public static void InitPlayableGraph(CharacterData characterData,
        Camera camera, bool updateCharacterBones = true)
    {
        CharacterAnimationData animationData = characterData.animationData;

        Animator animator = animationData.animator;
        // The Animator's controller is taken off the Animator. When present, it is wrapped in an
        // AnimatorControllerPlayable inside this graph, so the graph's output alone drives the
        // Animator.
        RuntimeAnimatorController originalController = animator.runtimeAnimatorController;
        bool hasAnimatorControllerNode = originalController != null;
        
        animator.runtimeAnimatorController = null;

        PlayableGraph graph = PlayableGraph.Create();
        AnimationPlayableOutput output = AnimationPlayableOutput.Create(graph, "output", animator);

        BonesMapping bonesMapping = animationData.bonesMapping;

        AnimationJobData jobData = new AnimationJobData();
        
        // Per-frame float counts of the position and rotation layouts, used to size the buffers
        // and later to step through them.
        int positionsFrameLength = animationData.PositionsFrameLength;
        int rotationsFrameLength = animationData.RotationsFrameLength;
        
        InitJobBuffers(jobData, positionsFrameLength, rotationsFrameLength,
            bonesMapping.targetBones.Count);

        // Uniform scale between the virtual skeleton and the binding pose, passed to every
        // TransformHandleDriver.
        Vector3 positionScale = GetPositionScale(bonesMapping.virtualBones, bonesMapping.bindingPose.bones);
        
        Debug.Log($"Unity: positionScale: {positionScale:f4}");

        InitVirtualBonesDrivers(bonesMapping, animator, jobData, positionScale);

        int bonesCount = bonesMapping.targetBones.Count;
        int notNullBonesCount = bonesMapping.GetNotNullBonesCount();
        // Sized by non-null bones to match the compacted driver array of
        // VirtualBonesToCharacterBonesJob, which writes into it.
        jobData.bonesBeforeRigPositions = new NativeArray<Vector3>(notNullBonesCount, 
            Allocator.Persistent, NativeArrayOptions.ClearMemory);

        // Bone weights keep one slot per target bone, null bones included.
        NativeArray<float> boneWeights = new NativeArray<float>(bonesCount, Allocator.Persistent,
            NativeArrayOptions.ClearMemory);
        jobData.boneWeights = boneWeights;
        jobData.ResetBoneWeights();

        // animateBlendShapes is lowered to false when no face renderer is assigned. Every later
        // reader then sees the adjusted value, including CreateBlendShapesJobs just below and the
        // face Start and Append calls.
        bool shouldAnimateBlendShapes = animationData.animateBlendShapes && animationData.face != null;
        if (!shouldAnimateBlendShapes)
        {
            Debug.Log($"Unity: Skipping blend shapes and gaze nodes: " +
                      $"animateBlendShapes={animationData.animateBlendShapes}, face={animationData.face}");
        }
        else if (characterData.eyes == null || !characterData.eyes.IsValid)
        {
            Debug.Log(
                "Unity: Eyes data is not valid (left/right eye transform is null), gaze will be disabled");
        }

        animationData.animateBlendShapes = shouldAnimateBlendShapes;

        // Creates the blend-shape and gaze jobs and their shared data. The data is stored on
        // jobData before CreateBlendShapesReviewAnimationJob reads it.
        CreateBlendShapesJobs(characterData, animator, camera,
            out BlendShapesJobData blendShapesJobData, out BlendShapesAnimationJob blendShapesJob,
            out GazeBlendShapesAnimationJob gazeJob);
        jobData.blendShapesJobData = blendShapesJobData;

        AnimationScriptPlayable blendShapesPlayable = AnimationScriptPlayable.Create(graph, blendShapesJob);
        AnimationScriptPlayable gazePlayable = AnimationScriptPlayable.Create(graph, gazeJob);

        // The transition job fills jobPositions and jobRotations from the raw buffers and the main
        // job reads them, so both are built on the same jobData containers.
        CalculateTransitionAndRBFJob transitionJob = CreateTransitionJob(jobData, bonesCount);
        CharacterAnimationJob characterAnimationJob = CreateMainJob(jobData, rotationsFrameLength);

        AnimationScriptPlayable blendJobPlayable = AnimationScriptPlayable.Create(graph, transitionJob);
        AnimationScriptPlayable characterJobPlayable = AnimationScriptPlayable.Create(graph, characterAnimationJob);

        // Animator branch. The evaluation chain, from source to output, is: controller,
        // inertialization, hips offset, save of body and face, transition, main job,
        // virtual-to-character bones, optional foot IK, blend shapes, AI/animator blend, rest
        // offset, head aim, gaze and review recorder. That chain is mixed with a review playback
        // branch.
        if (hasAnimatorControllerNode)
        {
            // Handles are bound before the save, blend and offset jobs are built, because all of
            // them address bones through these handles; targets[0] is the hips handle used by the
            // offset job.
            NativeArray<TransformStreamHandle> targets = CreateTargetBonesHandles(bonesMapping, animator);
            jobData.targetBoneHandles = targets;

            // Both weights start at 1. The saved arrays are sized for the mapped blend shapes, the
            // two eyes and the bound bones that SaveCurrentBodyAndFaceJob fills.
            AnimatorBlendJobData animatorBlendJobData = new AnimatorBlendJobData
            {
                animatorNodeWeight = new NativeReference<float>(1f, Allocator.Persistent),
                currentAIBlendShapeWeight = new NativeReference<float>(1f, Allocator.Persistent),
                savedBlendShapeWeights = new NativeArray<float>(blendShapesJobData.blendShapeMapping.Length, Allocator.Persistent),
                savedEyeLocalRotations = new NativeArray<quaternion>(2, Allocator.Persistent),
                savedBoneLocalRotations = new NativeArray<quaternion>(targets.Length, Allocator.Persistent),
                savedBoneLocalPosition = new NativeReference<Vector3>(Vector3.zero, Allocator.Persistent),
                faceOverrideActive = new NativeReference<bool>(false, Allocator.Persistent),
                currentFaceOverrideWeight = new NativeReference<float>(0f, Allocator.Persistent),
                aiFaceLiveliness = new NativeReference<float>(0f, Allocator.Persistent),
                emotionBlendMode = CreateEmotionBlendModes(blendShapesJobData.blendShapeMapping.Length),
            };
            jobData.animatorBlendJobData = animatorBlendJobData;

            AnimatorControllerPlayable animatorControllerPlayable =
                AnimatorControllerPlayable.Create(graph, originalController);
            jobData.animatorControllerPlayable = animatorControllerPlayable;
            jobData.hasAnimatorControllerPlayable = true;

            ApplyOffsetToControllerAnimationsJob applyOffsetJob = default;
            applyOffsetJob.hips = targets[0];
            Vector3 hipsPosition = bonesMapping.targetBones[0].position;
            Vector3 hipsXZPosition = new Vector3(hipsPosition.x, 0f, hipsPosition.z);
            // hipsOffset starts at the hips' world XZ at init. With relative positioning,
            // UpdatePlayableGraph moves it to the current hips XZ when the animator blend begins.
            jobData.hipsOffset = new NativeReference<Vector3>(hipsXZPosition, Allocator.Persistent);
            applyOffsetJob.hipsOffset = jobData.hipsOffset;
            // Props are bound only when the animator's object has an AnimatedPropsRoot.
            var propsRoot = animator.GetComponent<AnimatedPropsRoot>();
            if (propsRoot != null)
            {
                applyOffsetJob.hasPropsRoot = true;
                applyOffsetJob.propsRoot = animator.BindStreamTransform(propsRoot.propsRoot);
            }

            AnimationScriptPlayable inertializePlayable = CreateInertializePlayable(
                characterData, graph, jobData, targets, animatorControllerPlayable);
            AnimationScriptPlayable applyOffsetPlayable = AnimationScriptPlayable.Create(graph, applyOffsetJob);
            // The offset job sits on the inertialized controller output, so the hips offset is
            // added after inertialization.
            applyOffsetPlayable.AddInput(inertializePlayable, 0, 1f);

            SaveCurrentBodyAndFaceJob saveJob;
            BlendAIAndAnimatorJob blendJob;
            // The save and blend jobs share the same saved arrays. The save job records the
            // animator's output upstream of the AI jobs, and the blend job, further downstream,
            // mixes it back in by the animator node weight.
            CreateAIAndAnimatorBlendJobs(blendShapesJobData, animatorBlendJobData, gazeJob, targets,
                out saveJob, out blendJob);

            AnimationScriptPlayable saveJobPlayable = AnimationScriptPlayable.Create(graph, saveJob);
            saveJobPlayable.AddInput(applyOffsetPlayable, 0, 1f);

            blendJobPlayable.AddInput(saveJobPlayable, 0, 1f);
            characterJobPlayable.AddInput(blendJobPlayable, 0, 1f);

            VirtualBonesToCharacterBonesJob virtualBonesToCharacterBonesJob =
                CreateVirtualBonesToCharacterBonesJob(bonesMapping, jobData);
            AnimationScriptPlayable virtualBonesToCharacterBonesJobPlayable =
                AnimationScriptPlayable.Create(graph, virtualBonesToCharacterBonesJob);
            virtualBonesToCharacterBonesJobPlayable.AddInput(characterJobPlayable, 0, 1f);

            AnimationScriptPlayable footIKPlayable = CreateFootIKPlayable(animationData, graph, animator,
                jobData, virtualBonesToCharacterBonesJobPlayable);
            // Blend shapes are applied on top of the body chain, before the AI/animator blend
            // mixes in the saved animator face.
            blendShapesPlayable.AddInput(footIKPlayable, 0, 1f);

            AnimationScriptPlayable aiAndAnimatorBlendPlayable = AnimationScriptPlayable.Create(graph, blendJob);
            aiAndAnimatorBlendPlayable.AddInput(blendShapesPlayable, 0, 1f);

            AnimationScriptPlayable blendAndRestPlayable = RestOffsetFactory.CreatePlayable(
                graph, animator, bonesMapping, jobData, aiAndAnimatorBlendPlayable);
            // Head aim comes after the rest offset and before gaze, so gaze works on the already
            // aimed head.
            HeadAimAnimationJob headAimJob = CreateHeadAimJob(characterData, animator, camera, blendShapesJobData);
            AnimationScriptPlayable headAimPlayable = AnimationScriptPlayable.Create(graph, headAimJob);
            headAimPlayable.AddInput(blendAndRestPlayable, 0, 1f);
            gazePlayable.AddInput(headAimPlayable, 0, 1f);

            // The recorder appends the final pose into characterReviewBuffer.
            // WriteLastCharacterReviewSamples reads it with the layout: time, hips position, then
            // one quaternion per bound bone.
            jobData.characterReviewBuffer = new NativeList<float>(
                CharacterAnimationData.PLAYBACK_BUFFER_FRAME_CAPACITY,
                Allocator.Persistent);
            WriteCharacterStateToReviewBufferJob writeCharacterStateToReviewBufferJob =
                new WriteCharacterStateToReviewBufferJob();
            // Eyes are recorded only when gaze is enabled. The frame length below is computed with
            // the same flag and blend-shape count the recorder uses, so the two agree.
            bool enabled = blendShapesJobData.gazeEnabled.Value;
            jobData.characterReviewTime = new NativeReference<float>(0f, Allocator.Persistent);
            writeCharacterStateToReviewBufferJob.reviewBuffer = jobData.characterReviewBuffer;
            writeCharacterStateToReviewBufferJob.targets = jobData.targetBoneHandles;
            writeCharacterStateToReviewBufferJob.time = jobData.characterReviewTime;
            writeCharacterStateToReviewBufferJob.playbackBufferTimeLengthInSec =
                CharacterAnimationData.PLAYBACK_BUFFER_TIME_LENGTH_IN_SEC;
            writeCharacterStateToReviewBufferJob.blendShapesHandles = blendShapesJobData.handles;
            writeCharacterStateToReviewBufferJob.blendShapeMapping = blendShapesJobData.blendShapeMapping;
            writeCharacterStateToReviewBufferJob.hasBlendShapes = blendShapesJobData.hasBlendShapes;
            writeCharacterStateToReviewBufferJob.leftEye = gazeJob.leftEye.eyeHandle;
            writeCharacterStateToReviewBufferJob.rightEye = gazeJob.rightEye.eyeHandle;
            writeCharacterStateToReviewBufferJob.hasValidEyes = enabled;
            // A blend-shape mapping that was never created counts as zero shapes.
            int reviewBlendShapeCount = blendShapesJobData.blendShapeMapping.IsCreated
                ? blendShapesJobData.blendShapeMapping.Length
                : 0;
            jobData.characterReviewFrameLength = WriteCharacterStateToReviewBufferJob.GetFrameLength(
                jobData.targetBoneHandles.Length, reviewBlendShapeCount, enabled);
            AnimationScriptPlayable characterReviewWriterJobPlayable =
                AnimationScriptPlayable.Create(graph, writeCharacterStateToReviewBufferJob);
            characterReviewWriterJobPlayable.AddInput(gazePlayable, 0, 1f);

            // Playback reads the same buffer the recorder writes, positioned by
            // currentPlaybackProgress.
            CharacterPlaybackAnimationJob characterPlaybackJob = new CharacterPlaybackAnimationJob();
            characterPlaybackJob.playbackProgress = jobData.currentPlaybackProgress;
            characterPlaybackJob.targets = jobData.targetBoneHandles;
            characterPlaybackJob.reviewBuffer = jobData.characterReviewBuffer;
            characterPlaybackJob.playbackBufferTimeLengthInSec =
                CharacterAnimationData.PLAYBACK_BUFFER_TIME_LENGTH_IN_SEC;
            characterPlaybackJob.blendShapesHandles = blendShapesJobData.handles;
            characterPlaybackJob.blendShapeMapping = blendShapesJobData.blendShapeMapping;
            characterPlaybackJob.hasBlendShapes = blendShapesJobData.hasBlendShapes;
            characterPlaybackJob.leftEye = gazeJob.leftEye.eyeHandle;
            characterPlaybackJob.rightEye = gazeJob.rightEye.eyeHandle;
            characterPlaybackJob.hasValidEyes = enabled;
            AnimationScriptPlayable characterPlaybackPlayable =
                AnimationScriptPlayable.Create(graph, characterPlaybackJob);
            // The playback branch gets an extra apply step from PropReviewGraphUtil on top of the
            // character playback job.
            Playable characterPlaybackWithApply = PropReviewGraphUtil.CreateApplyPlayable(
                graph, characterPlaybackPlayable, animator, jobData);
            // Input 0 is the live chain and input 1 the review playback. UpdatePlayableGraph swaps
            // their weights between 1 and 0 when review mode toggles.
            AnimationMixerPlayable reviewMixer = AnimationMixerPlayable.Create(graph, 2);
            graph.Connect(characterReviewWriterJobPlayable, 0, reviewMixer, 0);
            graph.Connect(characterPlaybackWithApply, 0, reviewMixer, 1);
            reviewMixer.SetInputWeight(0, 1f);
            reviewMixer.SetInputWeight(1, 0f);
            output.SetSourcePlayable(reviewMixer);
            animationData.mixerWithReview = reviewMixer;
        }
        else
        {
            // Graph without an animator. Input 0 is transition, main job and blend shapes; input 1
            // replays the stored review positions, rotations and weights.
            characterJobPlayable.AddInput(blendJobPlayable, 0, 1f);

            PlaybackAnimationJob playbackAnimationJob;
            Animation.PlaybackAnimationJobData playbackAnimationJobData;
            // Must follow InitVirtualBonesDrivers, since the playback job takes its drivers and
            // frame length from jobData.
            CreateReviewPlaybackJob(jobData, out playbackAnimationJob, out playbackAnimationJobData);
            animationData.playbackAnimationJobData = playbackAnimationJobData;
            AnimationScriptPlayable playbackPlayable = AnimationScriptPlayable.Create(graph, playbackAnimationJob);

            blendShapesPlayable.AddInput(characterJobPlayable, 0, 1f);

            BlendShapesReviewAnimationJob blendShapesReviewAnimationJob;
            CreateBlendShapesReviewAnimationJob(jobData, out blendShapesReviewAnimationJob);
            AnimationScriptPlayable reviewBlendShapesPlayable =
                AnimationScriptPlayable.Create(graph, blendShapesReviewAnimationJob);
            reviewBlendShapesPlayable.AddInput(playbackPlayable, 0, 1f);

            AnimationMixerPlayable mixer = AnimationMixerPlayable.Create(graph, 2);
            graph.Connect(blendShapesPlayable, 0, mixer, 0);
            graph.Connect(reviewBlendShapesPlayable, 0, mixer, 1);
            mixer.SetInputWeight(0, 1f);
            mixer.SetInputWeight(1, 0f);

            // With updateCharacterBones, the mixer's result is carried on to the character bones,
            // foot IK, rest offset and head aim. Without it, the gaze job sits directly on the
            // mixer and the bones are not driven from the virtual skeleton.
            if (updateCharacterBones)
            {
                NativeArray<TransformStreamHandle> targets = CreateTargetBonesHandles(bonesMapping, animator);
                jobData.targetBoneHandles = targets;
                VirtualBonesToCharacterBonesJob virtualBonesToCharacterBonesJob =
                    CreateVirtualBonesToCharacterBonesJob(bonesMapping, jobData);
                AnimationScriptPlayable virtualBonesToCharacterBonesJobPlayable =
                    AnimationScriptPlayable.Create(graph, virtualBonesToCharacterBonesJob);

                virtualBonesToCharacterBonesJobPlayable.AddInput(mixer, 0, 1f);
                
                AnimationScriptPlayable footIKPlayable = CreateFootIKPlayable(animationData, graph, animator,
                    jobData, virtualBonesToCharacterBonesJobPlayable);
                AnimationScriptPlayable blendAndRestPlayable = RestOffsetFactory.CreatePlayable(
                    graph, animator, bonesMapping, jobData, footIKPlayable);
                HeadAimAnimationJob headAimJob = CreateHeadAimJob(characterData, animator, camera, blendShapesJobData);
                AnimationScriptPlayable headAimPlayable = AnimationScriptPlayable.Create(graph, headAimJob);
                headAimPlayable.AddInput(blendAndRestPlayable, 0, 1f);
                gazePlayable.AddInput(headAimPlayable, 0, 1f);
            }
            else
            {
                gazePlayable.AddInput(mixer, 0, 1f);
            }

            output.SetSourcePlayable(gazePlayable);
            animationData.mixerWithReview = mixer;
        }

        // The graph starts playing here; InitAnimation sets inited only after InitRBF and the
        // binding-pose offsets.
        graph.Play();

        animationData.hasAnimatorControllerNode = hasAnimatorControllerNode;
        animationData.graph = graph;
        animationData.needDestroyGraph = true;
        animationData.aiJobData = jobData;
        // A target-weight controller component is optional; without one the animator node weight
        // targets 0. The current weight starts equal to the target, so no blend is needed at
        // start.
        IAnimatorNodeTargetWeightController animatorNodeTargetWeightController =
            characterData.gameObject.GetComponent<IAnimatorNodeTargetWeightController>();
        animationData.animatorNodeTargetWeightController = animatorNodeTargetWeightController;
        if (animatorNodeTargetWeightController != null)
        {
            animationData.targetAnimatorNodeWeight =
                animatorNodeTargetWeightController.GetTargetWeight(characterData);
        }
        else
        {
            animationData.targetAnimatorNodeWeight = 0f;
        }

        animationData.currentAnimatorNodeWeight = animationData.targetAnimatorNodeWeight;
    }

    /// <summary>Optional foot-IK pass on the body clips; returns the input unchanged when
    /// foot IK is disabled. Parameters come from <c>animationData.footIKSettings</c>.</summary>
    private static AnimationScriptPlayable CreateFootIKPlayable(
        CharacterAnimationData animationData, PlayableGraph graph, Animator animator,
        AnimationJobData jobData, AnimationScriptPlayable input)
    {
        // With foot IK off, the input is returned unchanged and footIKJobData stays unset;
        // UpdatePlayableGraph checks for that before updating it.
        if (!animationData.applyFootIK) return input;

        // Uses the main job's frame rotation and position buffers, so CreateMainJob must have run
        // first. The floor reference is the animator's current height.
        FootIKAnimationJob job = FootIKFactory.CreateJob(
            animationData.bonesMapping, animator, animator.transform.position.y,
            jobData.frameRotations, jobData.framePosition, animationData.footIKSettings,
            out FootIKJobData footIKData);
        // Initial weight; UpdatePlayableGraph refreshes it from footIKWeight on every update.
        footIKData.weight.Value = animationData.footIKWeight;
        jobData.footIKJobData = footIKData;
        AnimationScriptPlayable footIKPlayable = AnimationScriptPlayable.Create(graph, job);
        footIKPlayable.AddInput(input, 0, 1f);
        return footIKPlayable;
    }

    public static void CreateBlendShapesJobs(CharacterData characterData, Animator animator,
        Camera camera, out BlendShapesJobData jobData,
        out BlendShapesAnimationJob blendShapesJob, out GazeBlendShapesAnimationJob gazeJob)
    {
        // Allocates all face, audio, review, idle and post-process containers into one
        // BlendShapesJobData and builds both jobs on those same containers. Changes later made
        // through the data object therefore reach the jobs. With blend shapes off, zero-length
        // arrays are still allocated, so every job field holds a created container.
        CharacterAnimationData animationData = characterData.animationData;
        SkinnedMeshRenderer face = animationData.face;
        bool shouldAnimateBlendShapes = animationData.animateBlendShapes;
        
        int blendShapesCount = CharacterAnimationData.BLEND_SHAPES_COUNT;
        int audioFrameLength = CharacterData.EXPECTED_AUDIO_FRAME_LENGTH;
        
        // These are initial capacities only, and the NativeLists grow when more is appended. Face
        // weights hold BLEND_SHAPES_COUNT floats per frame, and audio is sized as seconds times
        // the sample rate.
        int weightsCapacity = CharacterAnimationData.BUFFER_FRAME_CAPACITY * blendShapesCount;
        int audioCapacity = CharacterAnimationData.BUFFER_TIME_LENGTH_IN_SEC *
                            CharacterData.EXPECTED_AUDIO_SAMPLE_RATE;
        int reviewWeightsCapacity =
            CharacterAnimationData.PLAYBACK_BUFFER_TIME_LENGTH_IN_SEC * blendShapesCount;
        int reviewAudioCapacity = CharacterAnimationData.PLAYBACK_BUFFER_TIME_LENGTH_IN_SEC *
                                  CharacterData.EXPECTED_AUDIO_SAMPLE_RATE;
        
        jobData = new BlendShapesJobData();
        jobData.hasBlendShapes = shouldAnimateBlendShapes;

        if (shouldAnimateBlendShapes)
        {
            Mesh sharedMesh = face.sharedMesh;
            int blendShapeCount = sharedMesh.blendShapeCount;
            NativeArray<PropertyStreamHandle> handles =
                new NativeArray<PropertyStreamHandle>(blendShapeCount, Allocator.Persistent);

            // One handle per mesh blend shape, bound through the renderer's animated property name
            // "blendShape.<name>" and indexed by the mesh's own blend-shape index.
            for (int i = 0; i < blendShapeCount; ++i)
            {
                string blendShapeName = sharedMesh.GetBlendShapeName(i);
                handles[i] = animator.BindStreamProperty(face.transform,
                    typeof(SkinnedMeshRenderer), "blendShape." + blendShapeName);
            }

            jobData.handles = handles;

            // The configured mapping is copied into a native array the jobs can read.
            NativeArray<int> blendShapeMapping =
                new NativeArray<int>(animationData.blendShapeMapping.Count, Allocator.Persistent);
            for (int i = 0; i < animationData.blendShapeMapping.Count; i++)
            {
                blendShapeMapping[i] = animationData.blendShapeMapping[i];
            }
            jobData.blendShapeMapping = blendShapeMapping;
        }
        else
        {
            jobData.handles = new NativeArray<PropertyStreamHandle>(
                0,
                Allocator.Persistent);
            jobData.blendShapeMapping = new NativeArray<int>(0, Allocator.Persistent);
        }

        jobData.weights = new NativeList<float>(weightsCapacity, Allocator.Persistent);

        jobData.newWeights = new NativeList<float>(weightsCapacity, Allocator.Persistent);
        
        jobData.audio = new NativeList<float>(audioCapacity, Allocator.Persistent);
        jobData.newAudio = new NativeList<float>(audioCapacity, Allocator.Persistent);

        jobData.reviewWeights = new NativeList<float>(reviewWeightsCapacity, Allocator.Persistent);
        jobData.reviewAudio = new NativeList<float>(reviewAudioCapacity, Allocator.Persistent);

        NativeArray<float> idleBuffer = default(NativeArray<float>);
        NativeArray<float> idleAudioBuffer = default(NativeArray<float>);
        
        // Idle face data is read as raw floats, BLEND_SHAPES_COUNT per frame, and paired with a
        // zero-filled audio array holding one audio frame per idle frame. Example: 10 ×
        // BLEND_SHAPES_COUNT floats give 10 frames and 10 × EXPECTED_AUDIO_FRAME_LENGTH silent
        // samples.
        if (shouldAnimateBlendShapes && animationData.blendShapesIdleAnimation != null)
        {
            idleBuffer = animationData.blendShapesIdleAnimation.GetData<float>();
            int idleFrames = idleBuffer.Length / blendShapesCount;
            idleAudioBuffer = new NativeArray<float>(idleFrames * audioFrameLength, 
                Allocator.Persistent);
        }

        jobData.idleBuffer = idleBuffer;
        jobData.idleAudioBuffer = idleAudioBuffer;

        jobData.interruptFlag = new NativeReference<bool>(false, Allocator.Persistent);
        jobData.isIdleState = new NativeReference<bool>(false, Allocator.Persistent);
        // currentTime starts at -1 and is shared by the blend-shape and gaze jobs.
        jobData.currentTime = new NativeReference<float>(-1, Allocator.Persistent);

        jobData.frame = new NativeArray<float>(blendShapesCount, Allocator.Persistent);
        jobData.nextFrame = new NativeArray<float>(blendShapesCount, Allocator.Persistent);
        jobData.transitionOffsets = new NativeArray<float>(blendShapesCount, Allocator.Persistent);
        jobData.transitionVelocityOffsets = new NativeArray<float>(blendShapesCount, Allocator.Persistent);

        bool postProcessEnabled = shouldAnimateBlendShapes
                                  && animationData.applyPostProcessToBlendShapes
                                  && animationData.postProcessBlendShapes != null;
        jobData.postProcessEnabled = new NativeReference<bool>(postProcessEnabled, Allocator.Persistent);
        jobData.postProcessSettings = new NativeArray<PostProcessBlendShapeJobSettings>(
            blendShapesCount, Allocator.Persistent);
        // Every shape starts disabled; only indices named in post-process items get other
        // settings.
        for (int i = 0; i < blendShapesCount; ++i)
        {
            jobData.postProcessSettings[i] = PostProcessBlendShapeJobSettings.Disabled();
        }

        // Each curve item is sampled at 128 evenly spaced points on [0, 1] (x = s / 127), clamped
        // to [0, 1], and appended to one shared sample list. Its settings keep the start offset
        // and the count. Example: the second curve item starts at offset 128. A missing curve
        // yields the identity y = x.
        const int curveSampleCount = 128;
        List<float> mainCurveSamples = new List<float>();
        if (shouldAnimateBlendShapes && animationData.postProcessBlendShapes != null)
        {
            foreach (PostProcessBlendShapesSettings.Item item in animationData.postProcessBlendShapes.items)
            {
                PostProcessBlendShapeJobSettings settings;
                if (item.mode == PostProcessBlendShapesSettings.Mode.Curve)
                {
                    int samplesStart = mainCurveSamples.Count;
                    AnimationCurve curve = item.curve;
                    for (int s = 0; s < curveSampleCount; ++s)
                    {
                        float x = s / (curveSampleCount - 1f);
                        float y = curve != null ? Mathf.Clamp01(curve.Evaluate(x)) : x;
                        mainCurveSamples.Add(y);
                    }
                    settings = PostProcessBlendShapeJobSettings.Curve(
                        samplesStart, curveSampleCount);
                }
                else
                {
                    settings = PostProcessBlendShapeJobSettings.Steps(item.min, item.max, item.stepCount);
                }

                foreach (int index in item.shapeIndices)
                {
                    // Indices outside the blend-shape range are skipped. If items share an index,
                    // the later item wins.
                    if (index < 0 || index >= blendShapesCount) continue;
                    jobData.postProcessSettings[index] = settings;
                }
            }
        }

        // At least one element is allocated even with no curves, so the array is always created.
        int postProcessCurveSampleCount = Mathf.Max(1, mainCurveSamples.Count);
        jobData.postProcessCurveSamples = new NativeArray<float>(postProcessCurveSampleCount, Allocator.Persistent);
        for (int i = 0; i < mainCurveSamples.Count; ++i)
        {
            jobData.postProcessCurveSamples[i] = mainCurveSamples[i];
        }

        blendShapesJob = new BlendShapesAnimationJob
        {
            hasBlendShapes = shouldAnimateBlendShapes,
            handles = jobData.handles,
            blendShapeMapping = jobData.blendShapeMapping,
            weights = jobData.weights,
            newWeights = jobData.newWeights,
            audio = jobData.audio,
            newAudio = jobData.newAudio,
            reviewWeights = jobData.reviewWeights,
            reviewAudio = jobData.reviewAudio,
            idleBuffer = jobData.idleBuffer,
            idleAudioBuffer = jobData.idleAudioBuffer,
            frameDuration = 1f / CharacterAnimationData.FPS,
            halflife = 0.1f,
            frameLength = blendShapesCount,
            audioFrameLength = audioFrameLength,
            playbackBufferFrameCapacity = CharacterAnimationData.PLAYBACK_BUFFER_FRAME_CAPACITY,
            interruptFlag = jobData.interruptFlag,
            isIdleState = jobData.isIdleState,
            currentTime = jobData.currentTime,
            frame = jobData.frame,
            nextFrame = jobData.nextFrame,
            transitionOffsets = jobData.transitionOffsets,
            transitionVelocityOffsets = jobData.transitionVelocityOffsets,
            postProcessEnabled = jobData.postProcessEnabled,
            postProcessSettings = jobData.postProcessSettings,
            postProcessCurveSamples = jobData.postProcessCurveSamples,
        };

        // Gaze needs both blend shapes and valid eyes. The enabled flag is shared with the gaze
        // job and read again in InitPlayableGraph and CreateAIAndAnimatorBlendJobs.
        bool shouldAnimateGaze = shouldAnimateBlendShapes && characterData.eyes != null && characterData.eyes.IsValid;
        jobData.gazeEnabled = new NativeReference<bool>(shouldAnimateGaze, Allocator.Persistent);
        jobData.gazeState = new NativeReference<BlendShapesGazeJobState>(new BlendShapesGazeJobState(), Allocator.Persistent);
        jobData.canLookAtCamera = new NativeReference<bool>(true, Allocator.Persistent);

        if (shouldAnimateGaze)
        {
            var gazeConfig = characterData.gazeData.blendShapesGazeConfig;
            CharacterEyes eyes = characterData.eyes;
            // The gaze job aims at the assigned gaze target, or at the camera when none is set.
            Transform cameraTransform = characterData.gazeData.gazeTarget != null
                ? characterData.gazeData.gazeTarget
                : camera.transform;

            Mesh mesh = face.sharedMesh;

            BlendShapesGaze eyesBlendShapes = characterData.gazeData.blendShapesGaze;
            var leftEye = GazeBlendShapesJobUtil.CreateGazeEyeJobData(animator, eyes.leftEye, eyesBlendShapes.left);
            var rightEye = GazeBlendShapesJobUtil.CreateGazeEyeJobData(animator, eyes.rightEye, eyesBlendShapes.right);
            
            gazeJob = new GazeBlendShapesAnimationJob
            {
                eyeLookDownLeft = GazeBlendShapesJobUtil.BindEyeBlendShape(animator, face, mesh, animationData.EyeLookDownLeftIndex),
                eyeLookInLeft = GazeBlendShapesJobUtil.BindEyeBlendShape(animator, face, mesh, animationData.EyeLookInLeftIndex),
                eyeLookOutLeft = GazeBlendShapesJobUtil.BindEyeBlendShape(animator, face, mesh, animationData.EyeLookOutLeftIndex),
                eyeLookUpLeft = GazeBlendShapesJobUtil.BindEyeBlendShape(animator, face, mesh, animationData.EyeLookUpLeftIndex),

                eyeLookDownRight = GazeBlendShapesJobUtil.BindEyeBlendShape(animator, face, mesh, animationData.EyeLookDownRightIndex),
                eyeLookInRight = GazeBlendShapesJobUtil.BindEyeBlendShape(animator, face, mesh, animationData.EyeLookInRightIndex),
                eyeLookOutRight = GazeBlendShapesJobUtil.BindEyeBlendShape(animator, face, mesh, animationData.EyeLookOutRightIndex),
                eyeLookUpRight = GazeBlendShapesJobUtil.BindEyeBlendShape(animator, face, mesh, animationData.EyeLookUpRightIndex),
                
                leftEye = leftEye,
                rightEye = rightEye,
                
                cameraHandle = animator.BindSceneTransform(cameraTransform),
                toCameraAngle = gazeConfig.toCameraAngle,
                decay = gazeConfig.decay,
                minGazeToCameraDuration = gazeConfig.minGazeToCameraDuration,
                maxGazeToCameraDuration = gazeConfig.maxGazeToCameraDuration,
                minBreakDuration = gazeConfig.minBreakDuration,
                maxBreakDuration = gazeConfig.maxBreakDuration,
                
                gazeDistance = CharacterData.GAZE_DISTANCE,
                enabled = jobData.gazeEnabled,
                currentTime = jobData.currentTime,
                gazeState = jobData.gazeState,
                canLookAtCamera = jobData.canLookAtCamera,
            };
        }
        else
        {
            Debug.Log("Unity: Gaze disabled in blend shapes job: eye transforms are not assigned");
            // Disabled job: only the shared references are set, and its handles keep default
            // values.
            gazeJob = new GazeBlendShapesAnimationJob
            {
                enabled = jobData.gazeEnabled,
                currentTime = jobData.currentTime,
                gazeState = jobData.gazeState,
            };
        }
    }

    private static HeadAimAnimationJob CreateHeadAimJob(CharacterData characterData, Animator animator, Camera camera,
        BlendShapesJobData jobData)
    {
        // Fills the head-aim fields of the blend-shape job data and builds the job on them.
        // Without a usable config (missing, disabled or with no bones), the arrays are zero-length
        // and the enabled flag is false. The timings then fall back to 2 seconds, so
        // UpdateHeadAimWeight still reads valid values.
        HeadAimConfig headAimConfig = characterData.gazeData != null
            ? characterData.gazeData.headAimConfig
            : null;
        bool hasConfig = headAimConfig != null && headAimConfig.enabled && headAimConfig.bones.Count > 0;
        int boneCount = hasConfig ? headAimConfig.bones.Count : 0;

        jobData.headAimEnabled = new NativeReference<bool>(hasConfig, Allocator.Persistent);
        jobData.headAimGlobalWeight = new NativeReference<float>(0f, Allocator.Persistent);
        jobData.headAimPhase = 0f;
        jobData.headAimRiseSeconds = hasConfig ? headAimConfig.riseToSpeakSeconds : 2f;
        jobData.headAimReleaseSeconds = hasConfig ? headAimConfig.releaseToIdleSeconds : 2f;
        jobData.headAimTargetMoveDistance = hasConfig ? headAimConfig.targetMoveDistance : 0f;
        jobData.headAimTargetMoveHoldSeconds = hasConfig ? headAimConfig.targetMoveHoldSeconds : 0f;

        // Every per-bone array has one slot per configured bone, including null bones, which keep
        // default handles, zero weights and limits.
        jobData.headAimBoneHandles = new NativeArray<TransformStreamHandle>(boneCount, Allocator.Persistent);
        jobData.headAimBoneWeights = new NativeArray<float>(boneCount, Allocator.Persistent);
        jobData.headAimBoneMinLimits = new NativeArray<float>(boneCount, Allocator.Persistent);
        jobData.headAimBoneMaxLimits = new NativeArray<float>(boneCount, Allocator.Persistent);
        jobData.headAimSmoothedDeltaRotations = new NativeArray<quaternion>(boneCount, Allocator.Persistent);

        if (hasConfig)
        {
            Transform gazeTarget = characterData.gazeData.gazeTarget != null
                ? characterData.gazeData.gazeTarget
                : camera.transform;

            // The tracked position starts at the target's current position, so TrackGazeTargetJump
            // sees no jump on its first call.
            jobData.headAimTrackedTargetPos = gazeTarget.position;

            for (int i = 0; i < boneCount; i++)
            {
                HeadAimBoneConfig boneConfig = headAimConfig.bones[i];
                if (boneConfig.bone != null)
                {
                    jobData.headAimBoneHandles[i] = animator.BindStreamTransform(boneConfig.bone);
                    jobData.headAimBoneWeights[i] = boneConfig.weight;
                    jobData.headAimBoneMinLimits[i] = boneConfig.minLimit;
                    jobData.headAimBoneMaxLimits[i] = boneConfig.maxLimit;
                    jobData.headAimSmoothedDeltaRotations[i] = quaternion.identity;
                }
            }

            return new HeadAimAnimationJob
            {
                boneHandles = jobData.headAimBoneHandles,
                boneWeights = jobData.headAimBoneWeights,
                boneMinLimits = jobData.headAimBoneMinLimits,
                boneMaxLimits = jobData.headAimBoneMaxLimits,
                targetHandle = animator.BindSceneTransform(gazeTarget),
                aimAxis = (float3)headAimConfig.aimAxis,
                upAxis = (float3)headAimConfig.upAxis,
                decay = headAimConfig.decay,
                enabled = jobData.headAimEnabled,
                globalWeight = jobData.headAimGlobalWeight,
                smoothedDeltaRotations = jobData.headAimSmoothedDeltaRotations,
            };
        }

        return new HeadAimAnimationJob
        {
            boneHandles = jobData.headAimBoneHandles,
            boneWeights = jobData.headAimBoneWeights,
            boneMinLimits = jobData.headAimBoneMinLimits,
            boneMaxLimits = jobData.headAimBoneMaxLimits,
            enabled = jobData.headAimEnabled,
            globalWeight = jobData.headAimGlobalWeight,
            smoothedDeltaRotations = jobData.headAimSmoothedDeltaRotations,
        };
    }

    private static void UpdateHeadAimWeight(CharacterData characterData)
    {
        // Moves headAimPhase toward 0 or 1 at a constant rate and writes its smoothstep as the
        // job's global weight.
        BlendShapesJobData blendShapesJobData = characterData.animationData?.aiJobData?.blendShapesJobData;
        // Returns when the head-aim reference was never created. That is the case for a graph
        // built without an animator and with updateCharacterBones off, where CreateHeadAimJob is
        // not called.
        if (blendShapesJobData == null || !blendShapesJobData.headAimGlobalWeight.IsCreated)
        {
            return;
        }

        // In review mode the weight jumps straight to 1, without easing.
        if (characterData.reviewModeData.reviewAnimationMode)
        {
            if (blendShapesJobData.headAimPhase != 1f)
            {
                blendShapesJobData.headAimPhase = 1f;
                blendShapesJobData.headAimGlobalWeight.Value = 1f;
            }

            return;
        }

        // Gestures are allowed when the animator node has no weight, or when its current state
        // allows looking at the camera.
        bool gesturePermitted = characterData.animationData.currentAnimatorNodeWeight <= 0f
                                || characterData.animationData.animatorStatesData.canLookAtCamera;
        // Evaluated before the condition, so the tracked target position is refreshed on every
        // update, even while gestures are not allowed.
        bool targetJumped = TrackGazeTargetJump(characterData.gazeData.gazeTarget, blendShapesJobData,
            Time.time);
        float phaseTarget = gesturePermitted && (characterData.isSpeaking || targetJumped) ? 1f : 0f;
        float phase = blendShapesJobData.headAimPhase;
        if (!Mathf.Approximately(phase, phaseTarget))
        {
            // Rising uses riseToSpeakSeconds and falling uses releaseToIdleSeconds; the 0.0001
            // floor keeps a zero duration from dividing by zero.
            float duration = phaseTarget > phase
                ? blendShapesJobData.headAimRiseSeconds
                : blendShapesJobData.headAimReleaseSeconds;
            float step = Time.deltaTime / math.max(0.0001f, duration);
            phase = phaseTarget > phase
                ? math.min(phase + step, 1f)
                : math.max(phase - step, 0f);
            blendShapesJobData.headAimPhase = phase;
            // Smoothstep 3p² − 2p³ eases both ends. Example: a 2 s rise at deltaTime 0.02 adds
            // 0.01 per update. Phase 0.25 gives 0.0625 × 2.5 = 0.15625, and phase 0.5 gives 0.5.
            blendShapesJobData.headAimGlobalWeight.Value = phase * phase * (3f - 2f * phase);
        }
    }

    // Arms the chase phase when the target transform teleports: full rise now, and a hold
    // so the release to idle starts only once the target has settled.
    private static bool TrackGazeTargetJump(Transform gazeTarget, BlendShapesJobData jobData, float now)
    {
        // A missing target or a non-positive move distance turns jump detection off.
        if (gazeTarget == null || jobData.headAimTargetMoveDistance <= 0f)
        {
            return false;
        }

        Vector3 position = gazeTarget.position;
        // Squared lengths avoid a square root. Example: distance 0.5 gives a threshold of 0.25; a
        // move of 0.6 gives 0.36 > 0.25, which re-anchors the tracked position and sets the hold
        // end. The anchor moves only on a jump, so slow drift that adds up past the distance also
        // counts.
        float moved = (position - jobData.headAimTrackedTargetPos).sqrMagnitude;
        float threshold = jobData.headAimTargetMoveDistance;
        if (moved > threshold * threshold)
        {
            jobData.headAimTrackedTargetPos = position;
            jobData.headAimHoldUntilTime = now + jobData.headAimTargetMoveHoldSeconds;
        }

        // Stays true until the hold time since the latest jump has passed.
        return now < jobData.headAimHoldUntilTime;
    }

    private static NativeArray<byte> CreateEmotionBlendModes(int blendShapeCount)
    {
        // One byte per mapped blend shape, taken from BlendAIAndAnimatorJob.GetEmotionBlendMode by
        // mapping index.
        NativeArray<byte> blendModes = new NativeArray<byte>(blendShapeCount, Allocator.Persistent);
        for (int i = 0; i < blendShapeCount; i++)
        {
            blendModes[i] = BlendAIAndAnimatorJob.GetEmotionBlendMode(i);
        }
        return blendModes;
    }

    private static AnimationScriptPlayable CreateInertializePlayable(
        CharacterData characterData,
        PlayableGraph graph,
        AnimationJobData jobData,
        NativeArray<TransformStreamHandle> targets,
        AnimatorControllerPlayable animatorControllerPlayable)
    {
        // Allocates the inertialization state, builds the job on it and feeds the job from the
        // animator controller playable. The same data object is kept on jobData so
        // UpdatePlayableGraph can push new halflives.
        CharacterAnimationData animationData = characterData.animationData;
        InertializationJobData inertializationJobData = new InertializationJobData
        {
            requestInertialization = new NativeReference<bool>(false, Allocator.Persistent),
            pendingVelocityCorrection = new NativeReference<bool>(false, Allocator.Persistent),
            prevRawBoneLocalRotations = new NativeArray<Quaternion>(targets.Length, Allocator.Persistent),
            prevRawHipsLocalPosition = new NativeReference<Vector3>(Vector3.zero, Allocator.Persistent),
            positionHalflife = new NativeReference<float>(
                animationData.inertializationPositionHalflife, Allocator.Persistent),
            rotationHalflife = new NativeReference<float>(
                animationData.inertializationRotationHalflife, Allocator.Persistent),
            prevBoneLocalRotations = new NativeArray<Quaternion>(targets.Length, Allocator.Persistent),
            prevPrevBoneLocalRotations = new NativeArray<Quaternion>(targets.Length, Allocator.Persistent),
            prevHipsLocalPositions = new NativeArray<Vector3>(2, Allocator.Persistent),
            prevDeltaTimes = new NativeArray<float>(2, Allocator.Persistent),
            historyLength = new NativeReference<int>(0, Allocator.Persistent),
            hipsPositionOffset = new NativeReference<Vector3>(Vector3.zero, Allocator.Persistent),
            hipsVelocityOffset = new NativeReference<Vector3>(Vector3.zero, Allocator.Persistent),
            boneRotationOffsets = new NativeArray<Quaternion>(targets.Length, Allocator.Persistent),
            boneRotationVelocityOffsets = new NativeArray<Vector3>(targets.Length, Allocator.Persistent),
        };
        // Rotation arrays start at identity, because a zero-filled NativeArray holds the zero
        // quaternion, which is not a valid rotation.
        for (int i = 0; i < targets.Length; i++)
        {
            inertializationJobData.prevBoneLocalRotations[i] = Quaternion.identity;
            inertializationJobData.prevPrevBoneLocalRotations[i] = Quaternion.identity;
            inertializationJobData.prevRawBoneLocalRotations[i] = Quaternion.identity;
            inertializationJobData.boneRotationOffsets[i] = Quaternion.identity;
        }
        jobData.inertializationJobData = inertializationJobData;

        Animator animator = animationData.animator;
        // Reuses a receiver already on the animator's object, or adds one; either way it is
        // pointed at this character.
        if (!animator.TryGetComponent(out InertializationStateEnterReceiver receiver))
        {
            receiver = animator.gameObject.AddComponent<InertializationStateEnterReceiver>();
        }
        receiver.characterData = characterData;

        InertializeAnimatorJob job = new InertializeAnimatorJob
        {
            targets = targets,
            requestInertialization = inertializationJobData.requestInertialization,
            pendingVelocityCorrection = inertializationJobData.pendingVelocityCorrection,
            prevRawBoneLocalRotations = inertializationJobData.prevRawBoneLocalRotations,
            prevRawHipsLocalPosition = inertializationJobData.prevRawHipsLocalPosition,
            positionHalflife = inertializationJobData.positionHalflife,
            rotationHalflife = inertializationJobData.rotationHalflife,
            prevBoneLocalRotations = inertializationJobData.prevBoneLocalRotations,
            prevPrevBoneLocalRotations = inertializationJobData.prevPrevBoneLocalRotations,
            prevHipsLocalPositions = inertializationJobData.prevHipsLocalPositions,
            prevDeltaTimes = inertializationJobData.prevDeltaTimes,
            historyLength = inertializationJobData.historyLength,
            hipsPositionOffset = inertializationJobData.hipsPositionOffset,
            hipsVelocityOffset = inertializationJobData.hipsVelocityOffset,
            boneRotationOffsets = inertializationJobData.boneRotationOffsets,
            boneRotationVelocityOffsets = inertializationJobData.boneRotationVelocityOffsets,
        };

        AnimationScriptPlayable inertializePlayable = AnimationScriptPlayable.Create(graph, job);
        inertializePlayable.AddInput(animatorControllerPlayable, 0, 1f);
        return inertializePlayable;
    }

    private static void CreateAIAndAnimatorBlendJobs(BlendShapesJobData blendShapesJobData,
        AnimatorBlendJobData blendJobData, GazeBlendShapesAnimationJob gazeJob,
        NativeArray<TransformStreamHandle> targets,
        out SaveCurrentBodyAndFaceJob saveJob, out BlendAIAndAnimatorJob blendJob)
    {
        // The blend job reads the saved arrays that the save job wrote earlier in the same
        // evaluation. It also reads the face-idle flag and the animator weight references, which
        // the face job and UpdatePlayableGraph update.
        bool hasValidEyes = blendShapesJobData.gazeEnabled.Value;
        bool hasBlendShapes = blendShapesJobData.hasBlendShapes;

        saveJob = new SaveCurrentBodyAndFaceJob
        {
            handles = blendShapesJobData.handles,
            blendShapeMapping = blendShapesJobData.blendShapeMapping,
            leftEye = gazeJob.leftEye.eyeHandle,
            rightEye = gazeJob.rightEye.eyeHandle,
            hasValidEyes = hasValidEyes,
            hasBlendShapes = hasBlendShapes,
            savedBlendShapeWeights = blendJobData.savedBlendShapeWeights,
            savedEyeLocalRotations = blendJobData.savedEyeLocalRotations,
            targets = targets,
            savedBoneLocalRotations = blendJobData.savedBoneLocalRotations,
            savedBoneLocalPosition = blendJobData.savedBoneLocalPosition,
        };

        blendJob = new BlendAIAndAnimatorJob
        {
            handles = blendShapesJobData.handles,
            blendShapeMapping = blendShapesJobData.blendShapeMapping,
            leftEye = gazeJob.leftEye.eyeHandle,
            rightEye = gazeJob.rightEye.eyeHandle,
            hasValidEyes = hasValidEyes,
            hasBlendShapes = hasBlendShapes,
            savedBlendShapeWeights = blendJobData.savedBlendShapeWeights,
            savedEyeLocalRotations = blendJobData.savedEyeLocalRotations,
            targets = targets,
            savedBoneLocalRotations = blendJobData.savedBoneLocalRotations,
            savedBoneLocalPosition = blendJobData.savedBoneLocalPosition,
            currentAIBlendShapeWeight = blendJobData.currentAIBlendShapeWeight,
            isAIBlendshapesBufferInIdleState = blendShapesJobData.isIdleState,
            animatorNodeWeight = blendJobData.animatorNodeWeight,
            faceOverrideActive = blendJobData.faceOverrideActive,
            currentFaceOverrideWeight = blendJobData.currentFaceOverrideWeight,
            aiFaceLiveliness = blendJobData.aiFaceLiveliness,
            emotionBlendMode = blendJobData.emotionBlendMode,
        };
    }

    public static NativeArray<TransformStreamHandle> CreateTargetBonesHandles(BonesMapping bonesMapping,
        Animator animator)
    {
        // Returns a compacted array: null target bones are skipped, so handle i belongs to the
        // i-th non-null bone. Example: targets [A, null, C] give [A, C], with C at index 1.
        // CreateVirtualBonesToCharacterBonesJob relies on this order.
        int targetBonesCount = bonesMapping.targetBones.Count;
        int notNullBonesCount = bonesMapping.GetNotNullBonesCount();
        NativeArray<TransformStreamHandle> handles = new NativeArray<TransformStreamHandle>(notNullBonesCount,
            Allocator.Persistent);

        int i = 0;
        for (int j = 0; j < targetBonesCount; j++)
        {
            if (bonesMapping.targetBones[j] == null)
            {
                continue;
            }

            TransformStreamHandle handle =
                animator.BindStreamTransform(bonesMapping.targetBones[j].transform);
            handles[i] = handle;
            i++;
        }

        return handles;
    }

    private static void InitJobBuffers(AnimationJobData jobData, int positionFrameLength, int rotationsFrameLength, int bonesCount)
    {
        // Allocates every body buffer, transition offset and RBF container on jobData. Per-bone
        // offsets start at identity or zero, lastReadFrameNumber at 0, and interruptStartFrame at
        // -1, the value used for an immediate interrupt.
        int capacity = CharacterAnimationData.BUFFER_FRAME_CAPACITY;

        // Capacities are BUFFER_FRAME_CAPACITY frames of each layout, and the lists grow beyond
        // that when more is appended.
        var rawPositions = new NativeList<float>(capacity * positionFrameLength, Allocator.Persistent);
        var rawRotations = new NativeList<float>(capacity * rotationsFrameLength, Allocator.Persistent);
        var jobRotations = new NativeList<float>(capacity * rotationsFrameLength, Allocator.Persistent);
        var jobPositions = new NativeList<float>(capacity * positionFrameLength, Allocator.Persistent);
        var rbfRotations = new NativeList<float>(capacity * rotationsFrameLength, Allocator.Persistent);
        
        int reviewCapacity = CharacterAnimationData.PLAYBACK_BUFFER_FRAME_CAPACITY;

        var reviewPositions = new NativeList<float>(reviewCapacity * positionFrameLength, Allocator.Persistent);
        var reviewRotations = new NativeList<float>(reviewCapacity * rotationsFrameLength, Allocator.Persistent);

        jobData.rawPositions = rawPositions;
        jobData.rawRotations = rawRotations;
        jobData.jobPositions = jobPositions;
        jobData.jobRotations = jobRotations;
        jobData.jobRBFRotations = rbfRotations;
        jobData.interrupt = new NativeReference<bool>(false, Allocator.Persistent);
        jobData.bufferFirstFrameTime = new NativeReference<float>(-1, Allocator.Persistent);
        jobData.currentFrameTime = new NativeReference<float>(-1, Allocator.Persistent);

        jobData.reviewPositions = reviewPositions;
        jobData.reviewRotations = reviewRotations;

        jobData.offsets = new NativeReference<Vector3>(Allocator.Persistent);
        jobData.rotOffsets = new NativeArray<Quaternion>(bonesCount, Allocator.Persistent);
        jobData.velocityOffsets = new NativeReference<Vector3>(Allocator.Persistent);
        jobData.rotVelocityOffsets = new NativeArray<Vector3>(bonesCount, Allocator.Persistent);
        jobData.rbfRotOffsets = new NativeArray<Quaternion>(bonesCount, Allocator.Persistent);
        jobData.rbfRotVelocityOffsets = new NativeArray<Vector3>(bonesCount, Allocator.Persistent);

        // The position offsets are single references and are simply set to zero on each pass. The
        // per-bone arrays get identity rotations and zero velocities.
        for (int i = 0; i < bonesCount; i++)
        {
            jobData.offsets.Value = Vector3.zero;
            jobData.rotOffsets[i] = Quaternion.identity;
            jobData.velocityOffsets.Value = Vector3.zero;
            jobData.rotVelocityOffsets[i] = Vector3.zero;
            jobData.rbfRotOffsets[i] = Quaternion.identity;
            jobData.rbfRotVelocityOffsets[i] = Vector3.zero;
        }
        
        jobData.currentPlaybackProgress = new NativeReference<float>(-1, Allocator.Persistent);
        jobData.isCurrentRBFPresent = new NativeReference<bool>(false, Allocator.Persistent);
        jobData.isPrevRBFPresent = new NativeReference<bool>(false, Allocator.Persistent);
        jobData.isRBFChanged = new NativeReference<bool>(false, Allocator.Persistent);
        jobData.rbfOptions = new NativeReference<RBFOptions>(RBFOptions.DEFAULT, Allocator.Persistent);
        jobData.prevRBFOptions = new NativeReference<RBFOptions>(RBFOptions.DEFAULT, Allocator.Persistent);
        jobData.pointType =
            new NativeReference<CharacterRBFData.CharacterRBFPointType>(
                CharacterRBFData.CharacterRBFPointType.RAW_LOCAL_SPACE, Allocator.Persistent);
        jobData.prevPointType =
            new NativeReference<CharacterRBFData.CharacterRBFPointType>(
                CharacterRBFData.CharacterRBFPointType.RAW_LOCAL_SPACE, Allocator.Persistent);
        jobData.pointDimension = new NativeReference<int>(0, Allocator.Persistent);
        jobData.prevPointDimension = new NativeReference<int>(0, Allocator.Persistent);

        // Initial capacities for the RBF solve data; UpdateRBF clears and refills these lists.
        jobData.weights = new NativeList<float>(50, Allocator.Persistent);
        jobData.prevWeights = new NativeList<float>(50, Allocator.Persistent);
        jobData.controlPoints = new NativeList<float>(600, Allocator.Persistent);
        jobData.prevControlPoints = new NativeList<float>(600, Allocator.Persistent);
        jobData.pointBones = new NativeList<int>(16, Allocator.Persistent);
        jobData.prevPointBones = new NativeList<int>(16, Allocator.Persistent);

        jobData.lastReadFrameNumber = new NativeReference<int>(0, Allocator.Persistent);
        jobData.interruptStartFrame = new NativeReference<int>(-1, Allocator.Persistent);
    }

    public static void CreateReviewPlaybackJob(AnimationJobData animationJobData, out PlaybackAnimationJob playbackAnimationJob,
        out Animation.PlaybackAnimationJobData playbackAnimationJobData)
    {
        // Builds the review playback job over reviewPositions, reviewRotations and
        // currentPlaybackProgress, allocating its scratch frame arrays and exposing them through
        // playbackAnimationJobData. The frame length is derived from the driver count, so
        // InitVirtualBonesDrivers must have run first.
        playbackAnimationJobData = new Animation.PlaybackAnimationJobData();
        playbackAnimationJob = default;
        int rotationsFrameLength =
            AnimationUtil.GetRotationsFrameLength(animationJobData.transformHandleDrivers.Length);
        playbackAnimationJob.positions = animationJobData.reviewPositions;
        playbackAnimationJob.rotations = animationJobData.reviewRotations;
        playbackAnimationJob.currentPlaybackProgress = animationJobData.currentPlaybackProgress;

        playbackAnimationJob.frame1Position = Vector3.zero;
        playbackAnimationJob.frame1Rotations = new NativeArray<float>(rotationsFrameLength, Allocator.Persistent);
        playbackAnimationJob.frame2Position = Vector3.zero;
        playbackAnimationJob.frame2Rotations = new NativeArray<float>(rotationsFrameLength, Allocator.Persistent);
        playbackAnimationJob.frameRotations = new NativeArray<float>(rotationsFrameLength, Allocator.Persistent);
        playbackAnimationJob.framePosition = new NativeReference<Vector3>(Vector3.zero, Allocator.Persistent);

        playbackAnimationJob.drivers = animationJobData.transformHandleDrivers;
        playbackAnimationJob.transformHandles = animationJobData.transformHandles;

        playbackAnimationJobData.frame1Rotations = playbackAnimationJob.frame1Rotations;
        playbackAnimationJobData.frame2Rotations = playbackAnimationJob.frame2Rotations;
        playbackAnimationJobData.frameRotations = playbackAnimationJob.frameRotations;
        playbackAnimationJobData.framePosition = playbackAnimationJob.framePosition;
    }

    private static void CreateBlendShapesReviewAnimationJob(AnimationJobData jobData,
        out BlendShapesReviewAnimationJob job)
    {
        // Replays stored face weights from reviewWeights by the same playback progress as the
        // body.
        BlendShapesJobData blendShapesJobData = jobData.blendShapesJobData;
        job = new BlendShapesReviewAnimationJob
        {
            handles = blendShapesJobData.handles,
            blendShapeMapping = blendShapesJobData.blendShapeMapping,
            reviewWeights = blendShapesJobData.reviewWeights,
            currentPlaybackProgress = jobData.currentPlaybackProgress,
            hasBlendShapes = blendShapesJobData.hasBlendShapes
        };
    }

    private static void InitRBF(CharacterData characterData)
    {
        CharacterAnimationData animationData = characterData.animationData;
        // Only queues the default asset through SetRBFData; UpdateRBF does the loading.
        if (!animationData.applyRBF) return;
            
        
        if (animationData.defaultRBFData is not null)
        {
            SetRBFData(characterData, animationData.defaultRBFData);
        }
        else
        {
            Debug.Log($"Unity: Default RBF data doesn't exist. Skip");
        }
    }

    public static void SetRBFData(CharacterData characterData, CharacterRBFData rbfData)
    {
        // Takes effect on the next UpdateRBF; calling it twice before then keeps only the last
        // asset.
        characterData.animationData.newRBFData = rbfData;
    }

    public static void UpdateRBF(CharacterData characterData)
    {
        CharacterAnimationData animationData = characterData.animationData;
        CharacterRBFData newRBFData = animationData.newRBFData;
        // Swaps in a queued RBF asset when the reference differs from the current one. In play
        // mode, the current asset's data is copied into the prev containers and the new asset's
        // data into the current containers. isRBFChanged is raised so the transition job can move
        // from old to new, and the old asset's native data is then destroyed. Outside play mode
        // only the reference is swapped.
        if (animationData.rbfData == newRBFData) return;
        if (Application.isPlaying)
        {
            bool isCurrentRBFValid = animationData.aiJobData.isCurrentRBFPresent.Value;
            bool isNewRBFValid = animationData.applyRBF && newRBFData != null;
            // Raised when either side has data. Example: no current asset and a valid new one give
            // isRBFChanged true with isPrevRBFPresent false.
            animationData.aiJobData.isRBFChanged.Value = isCurrentRBFValid | isNewRBFValid;
            animationData.aiJobData.isPrevRBFPresent.Value = isCurrentRBFValid;

            // The previous asset is copied into the job's own lists before its data is destroyed
            // further down.
            if (isCurrentRBFValid)
            {
                animationData.aiJobData.prevRBFOptions.Value = animationData.rbfData.options;
                animationData.aiJobData.prevPointDimension.Value = animationData.rbfData.rbfData.pointsDimension;
                animationData.aiJobData.prevPointType.Value = animationData.rbfData.pointType;
                animationData.aiJobData.prevWeights.Clear();
                animationData.aiJobData.prevWeights.AddRange(animationData.rbfData.rbfData.weights);
                animationData.aiJobData.prevControlPoints.Clear();
                animationData.aiJobData.prevControlPoints.AddRange(animationData.rbfData.rbfData.controlPoints);
                animationData.aiJobData.prevPointBones.Clear();
                animationData.aiJobData.prevPointBones.AddRange(animationData.rbfData.rbfData.pointBonesNative);
            }

            animationData.aiJobData.isCurrentRBFPresent.Value = isNewRBFValid;

            if (isNewRBFValid)
            {
                newRBFData.rbfData.LoadData();
                // Invalid data for the point type turns RBF off for this asset and frees what
                // LoadData loaded. The asset still becomes the current reference.
                if (!newRBFData.rbfData.IsValid(newRBFData.pointType))
                {
                    Debug.LogError($"Unity: RBF disabled for {newRBFData.name} — invalid/stale data, re-solve the asset.");
                    animationData.aiJobData.isCurrentRBFPresent.Value = false;
                    newRBFData.rbfData.Destroy();
                }
                else
                {
                    animationData.aiJobData.rbfOptions.Value = newRBFData.options;
                    animationData.aiJobData.pointDimension.Value = newRBFData.rbfData.pointsDimension;
                    animationData.aiJobData.pointType.Value = newRBFData.pointType;
                    animationData.aiJobData.weights.Clear();
                    animationData.aiJobData.weights.AddRange(newRBFData.rbfData.weights);
                    animationData.aiJobData.controlPoints.Clear();
                    animationData.aiJobData.controlPoints.AddRange(newRBFData.rbfData.controlPoints);
                    animationData.aiJobData.pointBones.Clear();
                    animationData.aiJobData.pointBones.AddRange(newRBFData.rbfData.pointBonesNative);
                }
            }

            // Frees the replaced asset's native data once its values are in the prev containers.
            if (animationData.rbfData != null)
            {
                animationData.rbfData.rbfData.Destroy();
            }
        }

        animationData.rbfData = newRBFData;
    }

    private static AIAnimationData TrimIdleAnimation(CharacterData characterData)
    {
        CharacterAnimationData animationData = characterData.animationData;
        if (animationData.bodyBufferState !=
            CharacterAnimationData.CharacterAnimationBufferState.IDLE)
        {
            return animationData.idleAnimationData;
        }

        int speechLength = animationData.aiJobData.jobPositions.Length;
        if (speechLength / animationData.PositionsFrameLength < CharacterAnimationData.FPS)
        {
            return animationData.idleAnimationData;
        }

        int offset = animationData.idleAnimationData.positions.Length - speechLength;

        NativeArray<float> positions = animationData.idleAnimationData.positions.GetSubArray(offset,
            speechLength);

        int rotationsLength = animationData.aiJobData.jobRotations.Length;
        int rotOffset = animationData.idleAnimationData.rotations.Length - rotationsLength;
        NativeArray<float> rotations = animationData.idleAnimationData.rotations.GetSubArray(rotOffset,
            rotationsLength);

        AIAnimationData trimmedIdleAnimation = new AIAnimationData(positions, rotations, positions.Length / animationData.PositionsFrameLength);
        return trimmedIdleAnimation;
    }

    public static void ApplyRBF(CharacterRBFData rbfData, NativeArray<float> rotations,
        int rotationFrameLength)
    {
        // Applies RBF to a rotations array in place with a job run synchronously on the calling
        // thread. rotations holds rotationFrameLength floats per frame, which the log divides by
        // to report the frame count.
        ApplyRBFJob job = new ApplyRBFJob
        {
            rotations = rotations,
            rotationFrameLength = rotationFrameLength,
            weights = rbfData.rbfData.weights,
            controlPoints = rbfData.rbfData.controlPoints,
            pointBones = rbfData.rbfData.pointBonesNative,
            options = rbfData.rbfData.options,
            pointsDimension = rbfData.rbfData.pointsDimension,
            pointType = rbfData.pointType,
        };

        job.Run();
        Debug.Log($"Unity: RBF applied (frameLen={rotationFrameLength}, " +
                  $"frames={rotations.Length / rotationFrameLength})");
    }

    private static void InitIdleAnimation(CharacterAnimationData animationData)
    {
        BakedAnimation idleAnimation = animationData.idleBakedAnimation;
        // With no idle clip, idleAnimationData is left as it is; callers test positions.IsCreated
        // before using it.
        if (idleAnimation == null) return;

        animationData.idleAnimationData = AIAnimationData.Create(idleAnimation);
        // Positions are replaced by a persistent copy, so in-place edits such as
        // AlignAnimationToCurrentXZ write to this copy.
        animationData.idleAnimationData.positions = new NativeArray<float>(
            animationData.idleAnimationData.positions, Allocator.Persistent);
    }

    private static void PopulateCommandAnimationData(CharacterData characterData)
    {
        CommandAnimations commandAnimations = characterData.GetComponent<CommandAnimations>();
        if (commandAnimations == null) return;

        // Adds one entry per animations slot, in order. A null clip is stored as EMPTY, so command
        // ids stay equal to list indices.
        for (int i = 0; i < commandAnimations.animations.Count; i++)
        {
            BakedAnimation ba = commandAnimations.animations[i];
            commandAnimations.commandToAnimation.Add(ba == null ? AIAnimationData.EMPTY : AIAnimationData.Create(ba));
        }
    }

    public static VirtualBonesToCharacterBonesJob CreateVirtualBonesToCharacterBonesJob(
        BonesMapping bonesMapping, AnimationJobData jobData)
    {
        // Builds one driver per non-null target bone. Each driver joins the bind data and
        // virtual-bone handle at the full bone index i with the character-bone handle at the
        // compacted index j, and records i as its bone type. InitVirtualBonesDrivers and
        // CreateTargetBonesHandles must have filled jobData first.
        var targetBonesCount = bonesMapping.targetBones.Count;
        int notNullBonesCount = bonesMapping.GetNotNullBonesCount();
        NativeArray<VirtualBoneToCharacterBoneDriver> virtualBonesToCharacterBonesDrivers =
            new NativeArray<VirtualBoneToCharacterBoneDriver>(notNullBonesCount, Allocator.Persistent);
        VirtualBonesData virtualBonesData = bonesMapping.GetVirtualBonesData();
        int j = 0;
        for (int i = 0; i < targetBonesCount; i++)
        {
            if (bonesMapping.targetBones[i] == null)
            {
                continue;
            }

            virtualBonesToCharacterBonesDrivers[j] =
                new VirtualBoneToCharacterBoneDriver(
                    virtualBonesData.bindDatas[i],
                    jobData.transformHandles[i],
                    jobData.targetBoneHandles[j],
                    (BoneTypeObtebex)i);
            j++;
        }

        // Kept on jobData; UpdateBonesDataBeforeRigging builds its bone-type map from this array.
        jobData.virtualBoneToCharacterBoneDrivers = virtualBonesToCharacterBonesDrivers;
        VirtualBonesToCharacterBonesJob job = new VirtualBonesToCharacterBonesJob
        {
            drivers = virtualBonesToCharacterBonesDrivers,
            resultPositions = jobData.bonesBeforeRigPositions,
            boneWeights = jobData.boneWeights,
        };
        return job;
    }

    private static CalculateTransitionAndRBFJob CreateTransitionJob(AnimationJobData jobData, int bonesCount)
    {
        // Wires the transition and RBF job to jobData. It reads the raw buffers, the interrupt
        // flag and start frame, and the current and previous RBF containers. It writes the
        // transitioned positions and rotations and the RBF rotations that the main job reads.
        var job = new CalculateTransitionAndRBFJob
        {
            frameDuration = 1f / CharacterAnimationData.FPS,
            currentFrameTime = jobData.currentFrameTime,
            rawPositions = jobData.rawPositions,
            rawRotations = jobData.rawRotations,
            interrupt = jobData.interrupt,
            interruptStartFrame = jobData.interruptStartFrame,
            lastReadFrameNumber = jobData.lastReadFrameNumber,
            firstFrameTime = jobData.bufferFirstFrameTime,
            bonesCount = bonesCount,
            positionHalflife = CharacterAnimationData.HALFLIFE_POS_TRANSITION,
            rotationHalflife = CharacterAnimationData.HALFLIFE_ROT_TRANSITION,
            positionOffsetRef = jobData.offsets,
            rotOffsets = jobData.rotOffsets,
            positionVelocityOffsetRef = jobData.velocityOffsets,
            rotVelocityOffsets = jobData.rotVelocityOffsets,
            transitionedPositions = jobData.jobPositions,
            transitionedRotations = jobData.jobRotations,
            rbfRotOffsets = jobData.rbfRotOffsets,
            rbfRotVelocityOffsets = jobData.rbfRotVelocityOffsets,
            isRBFChanged = jobData.isRBFChanged,
            isCurrentRBFPreset = jobData.isCurrentRBFPresent,
            isPrevRBFPreset = jobData.isPrevRBFPresent,
            rbfOptions = jobData.rbfOptions,
            prevRBFOptions = jobData.prevRBFOptions,
            pointType = jobData.pointType,
            prevPointType = jobData.prevPointType,
            pointsDimension = jobData.pointDimension,
            prevPointsDimension = jobData.prevPointDimension,
            weights = jobData.weights,
            prevWeights = jobData.prevWeights,
            controlPoints = jobData.controlPoints,
            prevControlPoints = jobData.prevControlPoints,
            pointBones = jobData.pointBones,
            prevPointBones = jobData.prevPointBones,
            rbfRotations = jobData.jobRBFRotations,
        };
        return job;
    }

    public static void InitVirtualBonesDrivers(BonesMapping bonesMapping, Animator animator, AnimationJobData jobData,
        Vector3 positionScale)
    {
        // Builds one driver and one stream handle per target-bone index from the virtual bone and
        // binding-pose bone at that index. Both lists need at least as many non-null entries as
        // targetBones has slots. Local and world transforms are captured once, at init.
        var targetBonesCount = bonesMapping.targetBones.Count;

        var transformHandleDrivers = new NativeArray<TransformHandleDriver>(targetBonesCount, Allocator.Persistent);
        var transformHandles = new NativeArray<TransformStreamHandle>(targetBonesCount, Allocator.Persistent);
        for (int i = 0; i < targetBonesCount; i++)
        {
            Transform virtualBone = bonesMapping.virtualBones[i];

            TransformStreamHandle sourceTransformStreamHandle =
                animator.BindStreamTransform(virtualBone.transform);

            Transform bindingPoseBone = bonesMapping.bindingPose.bones[i];

            transformHandleDrivers[i] = new TransformHandleDriver(
                virtualBone.localPosition,
                virtualBone.localRotation,
                virtualBone.position,
                virtualBone.rotation,
                bindingPoseBone.localPosition,
                bindingPoseBone.localRotation,
                bindingPoseBone.position,
                bindingPoseBone.rotation,
                positionScale,
                bonesMapping.bonesScaled100
            );

            transformHandles[i] = sourceTransformStreamHandle;
        }

        jobData.transformHandleDrivers = transformHandleDrivers;
        jobData.transformHandles = transformHandles;
    }

    private static CharacterAnimationJob CreateMainJob(AnimationJobData jobData, int rotationsFrameLength)
    {
        // Reads the transitioned and RBF buffers that the transition job fills, and records into
        // the review buffers. Its scratch frame arrays are also put on jobData, where
        // CreateFootIKPlayable picks them up.
        var job = new CharacterAnimationJob
        {
            drivers = jobData.transformHandleDrivers,
            transformHandles = jobData.transformHandles,
            positions = jobData.jobPositions,
            rotations = jobData.jobRotations,
            rbfRotations = jobData.jobRBFRotations,
            
            currentFrameTime = jobData.currentFrameTime,
            bufferFirstFrameTime = jobData.bufferFirstFrameTime,

            frame1Position = Vector3.zero,
            frame1Rotations = new NativeArray<float>(rotationsFrameLength, Allocator.Persistent),
            frame2Position = Vector3.zero,
            frame2Rotations = new NativeArray<float>(rotationsFrameLength, Allocator.Persistent),
            frameRotations = new NativeArray<float>(rotationsFrameLength, Allocator.Persistent),
            framePosition = new NativeReference<Vector3>(Vector3.zero, Allocator.Persistent),
            
            reviewPositions = jobData.reviewPositions,
            reviewRotations = jobData.reviewRotations,

            lastReadFrameNumber = jobData.lastReadFrameNumber,

            frame1Time = -1,
            frame2Time = -1,

            frameDuration = 1f / CharacterAnimationData.FPS,
            playbackBufferFrameCapacity = CharacterAnimationData.PLAYBACK_BUFFER_FRAME_CAPACITY
        };
        jobData.frame1Rotations = job.frame1Rotations;
        jobData.frame2Rotations = job.frame2Rotations;
        jobData.frameRotations = job.frameRotations;
        jobData.framePosition = job.framePosition;
        
        return job;
    }

    public static Vector3 GetPositionScale(List<Transform> virtualBones, List<Transform> bindingPoseBones)
    {
        const int index1 = 54;
        const int index2 = 53;

        // Uniform scale from the ratio of distances between two fixed bone indices in the virtual
        // and binding-pose lists, so both lists need more than 54 entries. Example: 0.18 in the
        // virtual skeleton against 0.12 in the binding pose gives 1.5 on every axis. Coincident
        // binding-pose bones give an infinite or NaN scale.
        float virtualBoneDistance = Vector3.Distance(virtualBones[index1].position, virtualBones[index2].position);
        float bindingPoseDistance = Vector3.Distance(bindingPoseBones[index1].position, bindingPoseBones[index2].position);

        float scaleFactor = virtualBoneDistance / bindingPoseDistance;

        Vector3 positionScale = new Vector3(scaleFactor, scaleFactor, scaleFactor);

        return positionScale;
    }

    public static void UpdateReview(CharacterData characterData, float deltaTime)
    {
        CharacterAnimationData animationData = characterData.animationData;
        // Returns at once until InitAnimation finishes. Once inited, the review indices on
        // ReviewModeData are refreshed on every update, even outside review mode, while playback
        // advances only in review mode.
        if (!animationData.inited) return;

        ReviewModeData reviewModeData = characterData.reviewModeData;
        AnimationJobData jobData = animationData.aiJobData;
        reviewModeData.reviewFramesCount = jobData.reviewPositions.Length / animationData.PositionsFrameLength;
        // The offset into the stored frames comes from progress. Example: 100 frames at progress
        // 0.5 give (int)(99 × 0.5) = 49. With LastReviewFrameNumber 500, the current index is 500
        // − 100 + 49 = 449.
        reviewModeData.currentReviewFrameOffset =
            (int)(math.max(0, reviewModeData.reviewFramesCount - 1) * reviewModeData.reviewPlaybackProgress);
        reviewModeData.currentReviewFrameIndex =
            animationData.LastReviewFrameNumber - reviewModeData.reviewFramesCount +
            reviewModeData.currentReviewFrameOffset;
        reviewModeData.lastReviewFrameNumber = animationData.LastReviewFrameNumber;
        // True only in the first update after reviewAnimationMode changes.
        reviewModeData.reviewAnimationModeJustChanged =
            !(reviewModeData.reviewAnimationMode == reviewModeData.prevReviewAnimationMode);
        reviewModeData.prevReviewAnimationMode = reviewModeData.reviewAnimationMode;

        if (!reviewModeData.reviewAnimationMode) return;

        if (!reviewModeData.reviewPlaybackPaused)
        {
            int reviewFramesCount = reviewModeData.reviewFramesCount;
            if (reviewFramesCount > 0)
            {
                // Progress advances by the elapsed share of the clip's length. Example: 2 s of
                // frames at deltaTime 0.02 add 0.01. Reaching 1 clamps and pauses, so playback
                // stops at the end.
                float length = reviewFramesCount * 1f / CharacterAnimationData.FPS;
                reviewModeData.reviewPlaybackProgress += deltaTime / length;
                if (reviewModeData.reviewPlaybackProgress >= 1)
                {
                    reviewModeData.reviewPlaybackProgress = 1;
                    reviewModeData.reviewPlaybackPaused = true;
                }
            }
        }

        jobData.currentPlaybackProgress.Value = reviewModeData.reviewPlaybackProgress;
        // The native side is told of progress only when it changed, so each new value is sent
        // once.
        if (!Mathf.Approximately(reviewModeData.reviewPlaybackProgress, reviewModeData.sentReviewPlaybackProgress))
        {
            reviewModeData.sentReviewPlaybackProgress = reviewModeData.reviewPlaybackProgress;
            NativeApi.SendReviewProgressUpdated(reviewModeData.reviewPlaybackProgress);
        }
    }

    public static void UpdatePlayableGraph(CharacterData characterData)
    {
        // Review state is refreshed first, before this method's inited check; UpdateReview does
        // its own.
        UpdateReview(characterData, Time.deltaTime);

        CharacterAnimationData animationData = characterData.animationData;
        if (!animationData.inited) return;

        // Halflives are pushed every update, so edits to animationData take effect on the next
        // evaluation. The data is set only by CreateInertializePlayable in the animator branch.
        InertializationJobData inertializationJobData = animationData.aiJobData.inertializationJobData;
        if (inertializationJobData != null)
        {
            inertializationJobData.positionHalflife.Value = animationData.inertializationPositionHalflife;
            inertializationJobData.rotationHalflife.Value = animationData.inertializationRotationHalflife;
        }

        FootIKJobData footIKJobData = animationData.aiJobData.footIKJobData;
        // Foot IK is updated only when it was created, and the floor height is resolved again from
        // the animator's current height.
        if (footIKJobData != null && footIKJobData.weight.IsCreated)
        {
            footIKJobData.weight.Value = animationData.footIKWeight;
            if (footIKJobData.parameters.IsCreated && animationData.footIKSettings != null)
            {
                FootIKParams footIKParams = animationData.footIKSettings.parameters;
                footIKJobData.parameters.Value = footIKParams;
                footIKJobData.floorY.Value = FootIKFactory.ResolveFloorY(
                    in footIKParams, animationData.animator.transform.position.y);
            }
        }

        var reviewModeData = characterData.reviewModeData;

        // Review mode routes the mixer entirely to input 1, the playback branch; otherwise the
        // live chain on input 0 has full weight.
        float reviewNodeWeight = reviewModeData.reviewAnimationMode ? 0f : 1f;

        animationData.mixerWithReview.SetInputWeight(0, reviewNodeWeight);
        animationData.mixerWithReview.SetInputWeight(1, 1f - reviewNodeWeight);

        // The refill point: fewer than 4 frames left in the body buffer, outside review mode, with
        // an idle clip loaded.
        if (animationData.idleAnimationData.positions.IsCreated &&
            !reviewModeData.reviewAnimationMode &&
            animationData.CurrentJobFrameCount < 4)
        {
            // Looping idle is appended without a transition so it runs on directly. Any other case
            // restarts idle with a transition, aligned to the current XZ when positions are
            // relative.
            if (characterData.animationData.bodyBufferState ==
                CharacterAnimationData.CharacterAnimationBufferState.IDLE && animationData.idleLooped)
            {
                animationData.aiJobData.AddFrames(animationData.idleAnimationData.positions,
                    animationData.idleAnimationData.rotations);
                Debug.Log($"Unity: append idle animation data  without transition " +
                          $"{animationData.idleAnimationData.framesCount / (CharacterAnimationData.FPS * 1f)} sec " +
                          BodyBufferTrace(animationData));
            }
            else
            {
                if (animationData.relativeAnimationPosition)
                {
                    AlignAnimationToCurrentXZ(animationData, animationData.idleAnimationData);
                }

                StartNewAnimationWithTransition(animationData, animationData.idleAnimationData);

                // The state before the switch decides whether the native side is told that the AI
                // animation completed; leaving any other state sends nothing.
                CharacterAnimationData.CharacterAnimationBufferState previousState =
                    characterData.animationData.bodyBufferState;

                characterData.animationData.bodyBufferState =
                    CharacterAnimationData.CharacterAnimationBufferState.IDLE;

                if (previousState == CharacterAnimationData.CharacterAnimationBufferState.AI_ANIMATION)
                {
                    Debug.Log($"Unity: SendAnimationIsComplete time {Time.realtimeSinceStartup}");
                    NativeApi.SendAnimationIsComplete();
                }
            }
        }

        animationData.aiJobData.UpdateTime();

        // Keeps faceBufferState current for the face calls made between updates.
        UpdateFaceBufferState(characterData);

        if (animationData.animatorNodeTargetWeightController != null)
        {
            animationData.targetAnimatorNodeWeight =
                animationData.animatorNodeTargetWeightController.GetTargetWeight(characterData);
        }

        if (!Mathf.Approximately(animationData.currentAnimatorNodeWeight, animationData.targetAnimatorNodeWeight))
        {
            // When the animator blend starts from zero with relative positioning, the hips offset
            // XZ is moved to the hips' current world XZ and its height is kept. The animator's
            // clips then start from where the character stands.
            if (animationData.relativeAnimationPosition &&
                animationData.currentAnimatorNodeWeight < Mathf.Epsilon &&
                animationData.targetAnimatorNodeWeight > Mathf.Epsilon)
            {
                Vector3 worldHipsPos = animationData.bonesMapping.targetBones[0].position;
                var aiJobData = animationData.aiJobData;
                if (aiJobData.hipsOffset.IsCreated)
                {
                    Vector3 current = aiJobData.hipsOffset.Value;
                    current.x = worldHipsPos.x;
                    current.z = worldHipsPos.z;
                    aiJobData.hipsOffset.Value = current;
                }
            }

            // Eases the weight toward its target with a factor from AnimationUtil, then snaps once
            // it is within 0.001, so the comparison above stops firing.
            float t = AnimationUtil.GetInterpolationFactor(4f);
            animationData.currentAnimatorNodeWeight =
                Mathf.Lerp(animationData.currentAnimatorNodeWeight, animationData.targetAnimatorNodeWeight, t);
            if (Mathf.Abs(animationData.currentAnimatorNodeWeight - animationData.targetAnimatorNodeWeight) < 0.001f)
            {
                animationData.currentAnimatorNodeWeight = animationData.targetAnimatorNodeWeight;
            }
        }

        // Must follow this frame's blend weight: the sync keys off stateIsIdle &&
        // weight >= 1.
        SyncIdleBufferToAnimator(animationData);

        // Only the animator graph has blend data. The weight, the face-override flag and the face
        // liveliness are pushed to its native references.
        AnimatorBlendJobData animatorBlendJobData = animationData.aiJobData.animatorBlendJobData;
        if (animatorBlendJobData != null)
        {
            animatorBlendJobData.animatorNodeWeight.Value = animationData.currentAnimatorNodeWeight;

            AnimatorStatesData animatorStates = animationData.animatorStatesData;
            animatorBlendJobData.faceOverrideActive.Value =
                AnimatorStatesController.IsCurrentStateOverrideAIFaceAnimation(animatorStates);
            if (animatorStates != null)
            {
                animatorBlendJobData.aiFaceLiveliness.Value =
                    animatorStates.aiFaceLivelinessDuringEmotion;
            }
        }
    }

    /// <summary>
    /// Only ever lowers the face state to IDLE, when the face job reports its idle flag or no face
    /// data exists; a recorded AI state is otherwise kept.
    /// </summary>
    public static void UpdateFaceBufferState(CharacterData characterData)
    {
        CharacterAnimationData animationData = characterData.animationData;
        var blendShapesJobData = animationData.aiJobData.blendShapesJobData;

        animationData.faceBufferState = blendShapesJobData == null || blendShapesJobData.isIdleState.Value
            ? CharacterAnimationData.CharacterAnimationBufferState.IDLE
            : animationData.faceBufferState;
    }

    /// <summary>
    /// Shifts every root position of aiAnimationData in place by the XZ difference between its
    /// first frame and the first frame now in the transitioned buffer; height is untouched.
    /// Example: a buffer starting at (2, 1, 3) and a clip at (0, 1, 0) give delta (2, 0, 3), added
    /// to every frame. With fewer than 3 floats buffered, nothing changes.
    /// </summary>
    public static void AlignAnimationToCurrentXZ(CharacterAnimationData animationData,
        AIAnimationData aiAnimationData)
    {
        AnimationJobData jobData = animationData.aiJobData;

        if (jobData.jobPositions.Length >= 3)
        {
            NativeArray<float> positions = aiAnimationData.positions;
            Vector3 aiFirstPos = AnimationUtil.ReadVector3(positions, 0);
            Vector3 firstPos = AnimationUtil.ReadVector3(jobData.jobPositions.AsArray(), 0);
            Vector3 deltaPos = new Vector3(firstPos.x - aiFirstPos.x, 0, firstPos.z - aiFirstPos.z);

            // Positions are read as consecutive 3-float vectors across the whole array.
            for (int i = 0; i < positions.Length; i += 3)
            {
                Vector3 pos = AnimationUtil.ReadVector3(positions, i);
                pos += deltaPos;
                AnimationUtil.WriteVector3(positions, i, pos);
            }
        }
    }

    public static void CalculateAnchorPoint(SkeletonDef skeletonDef, Vector3 hipsPosition,
        NativeArray<float> rotationsFrame,
        float[] boneOffsets, out Vector3 anchorPoint, out BoneTypeObtebex boneType)
    {
        // Picks as the anchor the ball bone further along z in hips-parent space; on a tie the
        // right ball is chosen.
        Vector3 leftBallPosition =
            CalculateBonePositionInHipsParentSpace(skeletonDef, BoneTypeObtebex.BALL_L, hipsPosition,
                rotationsFrame, boneOffsets);
        Vector3 rightBallPosition =
            CalculateBonePositionInHipsParentSpace(skeletonDef, BoneTypeObtebex.BALL_R, hipsPosition,
                rotationsFrame, boneOffsets);

        if (leftBallPosition.z > rightBallPosition.z)
        {
            anchorPoint = leftBallPosition;
            boneType = BoneTypeObtebex.BALL_L;
            return;
        }

        anchorPoint = rightBallPosition;
        boneType = BoneTypeObtebex.BALL_R;
    }

    public static Vector3 CalculateBonePositionInHipsParentSpace(SkeletonDef skeletonDef,
        BoneTypeObtebex boneType, Vector3 hipsPosition, NativeArray<float> rotationsFrame,
        float[] boneOffsets)
    {
        // Composes local transforms from the bone up to the root. Each step maps the point from a
        // bone's space into its parent's, starting at the origin, so the result is the bone's
        // position in the space of the root's parent. The root uses hipsPosition and other bones
        // use 3 floats each from boneOffsets. Rotations are read as 4 floats per bone from the
        // frame, and the loop ends once GetParentIndex returns a negative index.
        int currentBone = (int)boneType;
        Vector3 initialPosition = Vector3.zero;

        while (currentBone >= 0)
        {
            Vector3 localPosition = hipsPosition;
            if (currentBone > 0)
            {
                float x = boneOffsets[currentBone * 3];
                float y = boneOffsets[currentBone * 3 + 1];
                float z = boneOffsets[currentBone * 3 + 2];
                localPosition = new Vector3(x, y, z);
            }

            Quaternion localRotation = AnimationUtil.ReadQuaternion(rotationsFrame, currentBone * 4);
            Matrix4x4 localTransform = Matrix4x4.TRS(localPosition, localRotation, Vector3.one);

            initialPosition = localTransform.MultiplyPoint(initialPosition);

            currentBone = skeletonDef.GetParentIndex(currentBone);
        }

        return initialPosition;
    }

    private static void ApplyEndPositionOffset(NativeArray<float> positionsToOffset, NativeArray<float> referencePositions)
    {
        Vector3 startPositionToOffset = AnimationUtil.ReadVector3(positionsToOffset, 0);
        Vector3 referenceEndPosition =
            AnimationUtil.ReadVector3(referencePositions, referencePositions.Length - 3);

        Vector3 delta = referenceEndPosition - startPositionToOffset;

        for (int i = 0; i < positionsToOffset.Length; i += 3)
        {
            Vector3 pos = AnimationUtil.ReadVector3(positionsToOffset, i);
            pos += delta;
            AnimationUtil.WriteVector3(positionsToOffset, i, pos);
        }
    }

    private static void UpdateAudio(CharacterData characterData)
    {
        // Clears the speaking state once the player reports it has finished and tells the native
        // side, once per speech, since isSpeaking is cleared. In review mode the audio source
        // follows the pause state: it is stopped while paused, and on resume it is started and
        // moved to the playback progress.
        if (!characterData.needPlayAudio) return;

        if (characterData.isSpeaking && characterData.characterAudioPlayer.IsFinished())
        {
            characterData.isSpeaking = false;
            Debug.Log("Unity: SendAudioIsComplete");
            UnityInferenceLogger.Log("UpdateAudio send_audio_is_complete");
            NativeApi.SendAudioIsComplete();
        }

        var reviewModeData = characterData.reviewModeData;

        if (reviewModeData.reviewAnimationMode)
        {
            if (reviewModeData.reviewPlaybackPaused)
            {
                if (characterData.aiAudioSource.isPlaying)
                {
                    characterData.aiAudioSource.Stop();
                }
            }
            else if (!characterData.aiAudioSource.isPlaying)
            {
                characterData.aiAudioSource.Play();

                BlendShapesJobData blendShapesJobData = characterData.animationData.aiJobData.blendShapesJobData;
                if (blendShapesJobData != null)
                {
                    var reviewAudio = blendShapesJobData.reviewAudio;
                    int samplesCount = reviewAudio.Length;
                    // Seeks by progress over the review audio length. Example: progress 0.25 with
                    // 48000 samples gives timeSamples 12000.
                    characterData.aiAudioSource.timeSamples =
                        (int)(reviewModeData.reviewPlaybackProgress * samplesCount);
                }
            }
        }
    }

    private static void FillBindingPoseOffsets(CharacterAnimationData animationData)
    {
        // Stores three floats per binding-pose bone: its local position after the X basis change.
        // Every WriteUnityFrameToAIKeyframeBuffer call here uses these values.
        List<Transform> boneTransforms = animationData.bonesMapping.bindingPose.bones;

        animationData.bindingPoseOffsets = new float[boneTransforms.Count * 3];
        for (int i = 0; i < boneTransforms.Count; i++)
        {
            Vector3 localPosition = boneTransforms[i].transform.localPosition;
            AnimationUtil.ChangeBasisX(localPosition, out localPosition);
            animationData.bindingPoseOffsets[i * 3] = localPosition.x;
            animationData.bindingPoseOffsets[i * 3 + 1] = localPosition.y;
            animationData.bindingPoseOffsets[i * 3 + 2] = localPosition.z;
        }
    }

    public static void StartReviewPlayback(CharacterData characterData)
    {
        // Enters review at progress 0 and paused, so nothing moves until the pause flag is
        // cleared. The audio clip is built from the review audio only when audio is played.
        ReviewModeData reviewModeData = characterData.reviewModeData;
        reviewModeData.reviewAnimationMode = true;
        reviewModeData.reviewPlaybackProgress = 0;
        reviewModeData.reviewPlaybackPaused = true;

        if (characterData.needPlayAudio)
        {
            CreateReviewAudioClip(characterData);
        }
    }

    public static void CreateReviewAudioClip(CharacterData characterData)
    {
        // Builds a mono clip of the recorded review audio at the expected sample rate and assigns
        // it to aiAudioSource without playing it; UpdateAudio starts it when playback is unpaused.
        CharacterAnimationData animationData = characterData.animationData;
        if (animationData.aiJobData.blendShapesJobData == null)
        {
            Debug.Log($"Unity: Skipping review audio clip creation: blendShapesJobData is null");
            return;
        }

        NativeList<float> audio = animationData.aiJobData.blendShapesJobData.reviewAudio;
        AudioClip audioClip = AudioClip.Create("ReviewSpeech", audio.Length, 1,
            CharacterData.EXPECTED_AUDIO_SAMPLE_RATE, false);
        // The native list is copied into a managed array because AudioClip.SetData takes a float
        // array.
        float[] samples = new float[audio.Length];
        NativeArray<float> temp = audio.AsArray();
        temp.CopyTo(samples);
        audioClip.SetData(samples, 0);

        if (characterData.aiAudioSource.isPlaying)
        {
            characterData.aiAudioSource.Stop();
        }

        characterData.aiAudioSource.clip = audioClip;
    }

    public static void StopReviewPlayback(CharacterData characterData)
    {
        // Leaves review mode and resets the body time, and the face time when face animation runs,
        // then stops and clears the review clip.
        characterData.reviewModeData.reviewAnimationMode = false;
        characterData.animationData.aiJobData.ResetTime();
        if (characterData.animationData.animateBlendShapes &&
            characterData.animationData.aiJobData.blendShapesJobData != null)
        {
            characterData.animationData.aiJobData.blendShapesJobData.ResetTime();
        }

        if (characterData.aiAudioSource.isPlaying)
        {
            characterData.aiAudioSource.Stop();
        }

        characterData.aiAudioSource.clip = null;
    }

    public static Vector3 WorldPosToAISpacePos(Vector3 position, CharacterAnimationData animationData)
    {
        // World to AI space: takes the offset from characterOriginXZ, divides it by the position
        // scale, places it at aiOrigin, moves it into the local space of the binding pose's root
        // parent, then changes the X basis.
        Vector3 delta = position - animationData.characterOriginXZ;

        var relativeScale = animationData.positionScale;
        Vector3 invScale = new Vector3(
            1f / relativeScale.x,
            1f / relativeScale.y,
            1f / relativeScale.z
        );
        delta.Scale(invScale);

        delta = animationData.aiOrigin + delta;

        delta = animationData.bonesMapping.bindingPose.bones[0].parent.InverseTransformPoint(delta);

        AnimationUtil.ChangeBasisX(delta, out delta);

        return delta;
    }

    public static Vector3 AISpacePosToWorldPos(Vector3 position, CharacterAnimationData animationData)
    {
        // Applies the steps of WorldPosToAISpacePos in reverse order: basis change, to world
        // through the same parent, offset from aiOrigin, multiplication by the scale, and addition
        // to characterOriginXZ.
        Vector3 pointInUnityLocal = position;
        AnimationUtil.ChangeBasisX(pointInUnityLocal, out pointInUnityLocal);

        Vector3 pointInWorld =
            animationData.bonesMapping.bindingPose.bones[0].parent.TransformPoint(pointInUnityLocal);

        Vector3 delta = pointInWorld - animationData.aiOrigin;

        Vector3 invScale = animationData.positionScale;
        delta.Scale(invScale);

        Vector3 worldPosition = animationData.characterOriginXZ + delta;

        return worldPosition;
    }

    public static void HandleAnimationEventFromTimeline(CharacterData characterData,
        string eventName, string strData)
    {
        // The timeline event changeCloth puts on the cloth id carried by the event, falling back
        // to the outfit data's preset id; no id means no change. Any other event name is forwarded
        // to the native side.
        if (eventName.Equals("changeCloth"))
        {
            string clothIdToSet =
                !string.IsNullOrEmpty(strData) ? strData : characterData.characterOutfitData.clothIdToSetFromTimeline;
            if (string.IsNullOrEmpty(clothIdToSet)) return;

            CharacterOutfitsController.LoadAndPutOn(clothIdToSet, characterData, OutfitType.CLOTH, new Color());
        }
        else
        {
            NativeApi.SendAnimationEvent(eventName);
        }
    }

    public static unsafe void FillReviewBuffer(float[] positions, float[] rotations, CharacterAnimationData animationData)
    {
        // Replaces the review buffers with the managed arrays' contents. The arrays are pinned
        // with fixed so their memory can be copied into the native lists directly.
        fixed (float* h = positions)
        {
            animationData.aiJobData.reviewPositions.Clear();
            animationData.aiJobData.reviewPositions.AddRange(h, positions.Length);
        }
        fixed (float* h = rotations)
        {
            animationData.aiJobData.reviewRotations.Clear();
            animationData.aiJobData.reviewRotations.AddRange(h, rotations.Length);
        }
    }

    public static void FillReviewBuffer(NativeArray<float> positions, NativeArray<float> rotations,
        CharacterAnimationData animationData)
    {
        // Same replacement, taken from native arrays.
        animationData.aiJobData.reviewPositions.Clear();
        animationData.aiJobData.reviewPositions.AddRange(positions);
        animationData.aiJobData.reviewRotations.Clear();
        animationData.aiJobData.reviewRotations.AddRange(rotations);
    }

    /// <summary>
    /// Resamples the character's already-evaluated playback history at sample times
    /// spaced one frame apart, ending at the latest recorded time. Each output frame
    /// interpolates the adjacent history entries around its requested time.
    /// </summary>
    public static bool WriteLastCharacterReviewSamples(CharacterAnimationData animationData,
        int sampleCount, NativeArray<float> positions, NativeArray<float> rotations)
    {
        // Returns false, writing nothing, when the buffer is missing or empty, its frame length is
        // unset, or the outputs are too small for sampleCount frames.
        AnimationJobData jobData = animationData.aiJobData;
        NativeList<float> characterReviewBuffer = jobData.characterReviewBuffer;
        if (!characterReviewBuffer.IsCreated || characterReviewBuffer.Length <= 0) return false;

        int frameLength = jobData.characterReviewFrameLength;
        if (frameLength <= 0) return false;

        // bufferLength counts whole recorded frames.
        int bufferLength = characterReviewBuffer.Length / frameLength;
        if (bufferLength < 1) return false;

        List<Transform> targetBones = animationData.bonesMapping.targetBones;
        int targetBonesCount = targetBones.Count;
        int positionsFrameLength = animationData.PositionsFrameLength;
        int rotationsFrameLength = animationData.RotationsFrameLength;
        if (positions.Length < sampleCount * positionsFrameLength ||
            rotations.Length < sampleCount * rotationsFrameLength)
        {
            return false;
        }

        float lastTime = ReadReviewTime(characterReviewBuffer, bufferLength - 1, frameLength);
        float firstTime = ReadReviewTime(characterReviewBuffer, 0, frameLength);
        // Output is filled newest first; sample i is taken (sampleCount − 1 − i) frames before
        // lastTime. Example: 3 samples give lastTime − 2/FPS, lastTime − 1/FPS and lastTime.
        for (int sampleIndex = sampleCount - 1; sampleIndex >= 0; sampleIndex--)
        {
            float requestedTime = lastTime - (sampleCount - 1 - sampleIndex) / (float)CharacterAnimationData.FPS;

            int beforeIndex;
            int afterIndex;
            // Times at or before the oldest entry clamp to entry 0.
            if (requestedTime <= firstTime)
            {
                beforeIndex = 0;
                afterIndex = 0;
            }
            else
            {
                beforeIndex = 0;
                afterIndex = bufferLength - 1;
                // Searches from the newest entry backward for the first one not later than the
                // requested time. The following entry, capped at the last, is the other end of the
                // interval.
                for (int bufferIndex = bufferLength - 1; bufferIndex >= 0; bufferIndex--)
                {
                    if (ReadReviewTime(characterReviewBuffer, bufferIndex,
                            frameLength) <= requestedTime)
                    {
                        beforeIndex = bufferIndex;
                        afterIndex = math.min(bufferIndex + 1, bufferLength - 1);
                        break;
                    }
                }
            }

            float beforeTime = ReadReviewTime(characterReviewBuffer, beforeIndex, frameLength);
            float afterTime = ReadReviewTime(characterReviewBuffer, afterIndex, frameLength);
            // Example: entries at 1.00 and 1.05 with a request at 1.02 give 0.02 / 0.05 = 0.4.
            // Equal times give 0, and the clamp holds requests beyond the newest entry at its
            // pose.
            float blendFactor = afterTime > beforeTime
                ? (requestedTime - beforeTime) / (afterTime - beforeTime)
                : 0f;
            blendFactor = math.clamp(blendFactor, 0f, 1f);

            int positionOffset = sampleIndex * positionsFrameLength;
            Vector3 outputPosition = Vector3.Lerp(
                ReadReviewPosition(characterReviewBuffer, beforeIndex, frameLength),
                ReadReviewPosition(characterReviewBuffer, afterIndex, frameLength),
                blendFactor);
            positions[positionOffset] = outputPosition.x;
            positions[positionOffset + 1] = outputPosition.y;
            positions[positionOffset + 2] = outputPosition.z;

            int rotationOffset = sampleIndex * rotationsFrameLength;
            // The recorded buffer holds rotations only for non-null bones, in order, while the
            // output keeps a slot for every target bone; targetRotationIndex therefore advances
            // only on non-null bones.
            int targetRotationIndex = 0;
            for (int boneIndex = 0; boneIndex < targetBonesCount; boneIndex++)
            {
                int rotationValueOffset = rotationOffset + boneIndex * 4;
                if (targetBones[boneIndex] != null)
                {
                    Quaternion outputRotation = Quaternion.Slerp(
                        ReadReviewRotation(characterReviewBuffer, beforeIndex, frameLength,
                            targetRotationIndex),
                        ReadReviewRotation(characterReviewBuffer, afterIndex, frameLength,
                            targetRotationIndex),
                        blendFactor);
                    rotations[rotationValueOffset] = outputRotation.x;
                    rotations[rotationValueOffset + 1] = outputRotation.y;
                    rotations[rotationValueOffset + 2] = outputRotation.z;
                    rotations[rotationValueOffset + 3] = outputRotation.w;
                    targetRotationIndex++;
                }
                else
                {
                    // Null bones get the identity quaternion (0, 0, 0, 1).
                    rotations[rotationValueOffset] = 0f;
                    rotations[rotationValueOffset + 1] = 0f;
                    rotations[rotationValueOffset + 2] = 0f;
                    rotations[rotationValueOffset + 3] = 1f;
                }
            }
        }

        return true;
    }

    private static float ReadReviewTime(NativeList<float> reviewBuffer, int frameIndex, int frameLength)
    {
        // Each recorded frame starts with its time.
        return reviewBuffer[frameIndex * frameLength];
    }

    private static Vector3 ReadReviewPosition(NativeList<float> reviewBuffer, int frameIndex,
        int frameLength)
    {
        // The hips position follows the time, at offsets 1 to 3.
        int valueOffset = frameIndex * frameLength + 1;
        return new Vector3(
            reviewBuffer[valueOffset],
            reviewBuffer[valueOffset + 1],
            reviewBuffer[valueOffset + 2]);
    }

    private static Quaternion ReadReviewRotation(NativeList<float> reviewBuffer, int frameIndex,
        int frameLength, int boneIndex)
    {
        // Rotations begin after the time and position, at offset 4, with four floats per recorded
        // bone.
        int valueOffset = frameIndex * frameLength + 4 + boneIndex * 4;
        return new Quaternion(
            reviewBuffer[valueOffset],
            reviewBuffer[valueOffset + 1],
            reviewBuffer[valueOffset + 2],
            reviewBuffer[valueOffset + 3]);
    }

    public static void WriteFramesToStartGenerationFromCharacter(CharacterAnimationData animationData,
        float[] targetBuffer, int targetFrameCount)
    {
        // Produces generator keyframes from what the character actually showed. The recorded pose
        // history is resampled, the rest offset undone and the frames mapped back through
        // back-retargeting, then each frame is converted into targetBuffer. The temporary arrays
        // are freed in finally, also when sampling fails and the exception is thrown.
        int positionsFrameLength = animationData.PositionsFrameLength;
        int rotationsFrameLength = animationData.RotationsFrameLength;

        NativeArray<float> sampledPositions = new NativeArray<float>(
            targetFrameCount * positionsFrameLength, Allocator.TempJob);
        NativeArray<float> sampledRotations = new NativeArray<float>(
            targetFrameCount * rotationsFrameLength, Allocator.TempJob);

        try
        {
            if (!WriteLastCharacterReviewSamples(animationData, targetFrameCount,
                    sampledPositions, sampledRotations))
            {
                throw new Exception("WriteLastCharacterReviewSamples failed");
            }

            RestOffsetController.UndoOnFrames(
                animationData.aiJobData.restOffsetJobData, sampledPositions, sampledRotations,
                targetFrameCount, positionsFrameLength, rotationsFrameLength);
            BackRetargetingTool.Write(animationData.backRetargetingData,
                sampledPositions, sampledRotations, targetFrameCount);

            for (int frame = 0; frame < targetFrameCount; frame++)
            {
                AnimationGeneratorDataConverter.WriteUnityFrameToAIKeyframeBuffer(
                    sampledPositions, sampledRotations, animationData.bindingPoseOffsets,
                    frame, positionsFrameLength, rotationsFrameLength,
                    targetBuffer, frame);
            }
        }
        finally
        {
            sampledPositions.Dispose();
            sampledRotations.Dispose();
        }
    }

    public static void WriteFramesToStartGenerationFromAIBuffer(CharacterAnimationData animationData,
        float delayInSec, float[] targetBuffer, int targetFrameCount)
    {
        // Looks for targetFrameCount consecutive frames starting delayInSec ahead: first in the
        // transitioned buffer, then in the raw buffer, then in the idle clip. Each later search
        // takes the time already covered by the earlier buffers off the delay. Throws when none of
        // them holds the full range.
        int startFrame = (int)(delayInSec * CharacterAnimationData.FPS);

        int positionsFrameLength = animationData.PositionsFrameLength;
        int rotationsFrameLength = animationData.RotationsFrameLength;

        // 1 - Transitioned animation
        NativeArray<float> jobPositions = animationData.aiJobData.jobPositions.AsArray();
        int jobFramesCount = jobPositions.Length / positionsFrameLength;
        // The last frame needed is startFrame + count − 1, which must lie inside the buffer.
        if (startFrame + targetFrameCount - 1 < jobFramesCount)
        {
            NativeArray<float> jobRotations = animationData.aiJobData.jobRotations.AsArray();
            for (int i = 0; i < targetFrameCount; i++)
            {
                AnimationGeneratorDataConverter.WriteUnityFrameToAIKeyframeBuffer(
                    jobPositions, jobRotations,
                    animationData.bindingPoseOffsets,
                    startFrame + i, positionsFrameLength, rotationsFrameLength,
                    targetBuffer, i);
            }

            return;
        }

        // Example: a delay that maps to frame 40 with 30 transitioned frames leaves a delay worth
        // 10 frames, so the raw search starts at frame 10. A negative result clamps to 0.
        delayInSec -= jobFramesCount / (float)CharacterAnimationData.FPS;
        delayInSec = math.max(0, delayInSec);
        startFrame = (int)(delayInSec * CharacterAnimationData.FPS);

        // 2 - Raw animation
        NativeArray<float> rawPositions = animationData.aiJobData.rawPositions.AsArray();
        int rawFramesCount = rawPositions.Length / positionsFrameLength;
        if (startFrame + targetFrameCount - 1 < rawFramesCount)
        {
            NativeArray<float> rawRotations = animationData.aiJobData.rawRotations.AsArray();
            for (int i = 0; i < targetFrameCount; i++)
            {
                AnimationGeneratorDataConverter.WriteUnityFrameToAIKeyframeBuffer(
                    rawPositions, rawRotations,
                    animationData.bindingPoseOffsets,
                    startFrame + i, positionsFrameLength, rotationsFrameLength,
                    targetBuffer, i);
            }

            return;
        }

        delayInSec -= rawFramesCount / (float)CharacterAnimationData.FPS;
        delayInSec = math.max(0, delayInSec);
        startFrame = (int)(delayInSec * CharacterAnimationData.FPS);

        // 3 - Idle animation
        AIAnimationData idleAnimation = animationData.idleAnimationData;
        int idleFramesCount = idleAnimation.positions.Length / positionsFrameLength;
        if (startFrame + targetFrameCount - 1 < idleFramesCount)
        {
            for (int i = 0; i < targetFrameCount; i++)
            {
                AnimationGeneratorDataConverter.WriteUnityFrameToAIKeyframeBuffer(
                    idleAnimation.positions, idleAnimation.rotations,
                    animationData.bindingPoseOffsets,
                    startFrame + i, positionsFrameLength, rotationsFrameLength,
                    targetBuffer, i);
            }

            return;
        }

        throw new Exception($"Unable to retrieve {targetFrameCount} frames for delay {delayInSec}. All buffers have insufficient length");
    }

    public static void WriteTargetFramesFromIdle(CharacterAnimationData animationData,
        float[] targetBuffer, int targetFrameCount, int startFrame = 0)
    {
        // Writes idle frames from startFrame, wrapping around the clip.
        WriteTargetFrames(animationData, animationData.idleAnimationData, targetBuffer, targetFrameCount, startFrame);
    }

    public static void WriteTargetFrames(CharacterAnimationData animationData, AIAnimationData targetAnimation,
        float[] targetBuffer, int targetFrameCount, int startFrame = 0)
    {
        int positionsFrameLength = animationData.PositionsFrameLength;
        int rotationsFrameLength = animationData.RotationsFrameLength;
        NativeArray<float> positions = targetAnimation.positions;
        NativeArray<float> rotations = targetAnimation.rotations;
        int frames = positions.Length / positionsFrameLength;
        
        for (int i = 0; i < targetFrameCount; i++)
        {
            // Frame indices wrap modulo the clip length. Example: 100 frames, start 90 and 20
            // targets give frames 90..99 then 0..9. An empty clip uses i directly.
            int frame = frames > 0 ? (startFrame + i) % frames : i;
            AnimationGeneratorDataConverter.WriteUnityFrameToAIKeyframeBuffer(positions, rotations,
                animationData.bindingPoseOffsets, frame, positionsFrameLength, rotationsFrameLength, targetBuffer, i);
        }
    }

    public static void WriteLastFrames(CharacterAnimationData animationData, NativeArray<float> sourcePositions,
        NativeArray<float> sourceRotations, float[] targetBuffer, int targetFrameCount)
    {
        int positionsFrameLength = animationData.PositionsFrameLength;
        int rotationsFrameLength = animationData.RotationsFrameLength;
        // Copies the last targetFrameCount source frames; a shorter source repeats frame 0 at the
        // front. Example: 5 source frames and 8 targets give 0, 0, 0, 0, 1, 2, 3, 4.
        int sourceFrameCount = sourcePositions.Length / positionsFrameLength;
        for (int i = 0; i < targetFrameCount; i++)
        {
            int sourceFrame = math.max(0, sourceFrameCount - targetFrameCount + i);
            AnimationGeneratorDataConverter.WriteUnityFrameToAIKeyframeBuffer(
                sourcePositions, sourceRotations, animationData.bindingPoseOffsets,
                sourceFrame, positionsFrameLength, rotationsFrameLength,
                targetBuffer, i);
        }
    }

    /// <summary>
    /// Writes the last <paramref name="targetFrameCount"/> face frames in the blendshape
    /// pose space — <see cref="CharacterAnimationData.BLEND_SHAPES_COUNT"/>
    /// weights per frame, not the generator's bone frame layout.
    /// </summary>
    public static void WriteLastFaceFrames(NativeArray<float> weights, float[] targetBuffer, int targetFrameCount)
    {
        // Same frame selection as WriteLastFrames, so a shorter source repeats its first frame at
        // the front. targetBuffer must hold targetFrameCount × BLEND_SHAPES_COUNT floats.
        int blendShapesCount = CharacterAnimationData.BLEND_SHAPES_COUNT;
        int samplesCount = weights.Length / blendShapesCount;
        for (int i = 0; i < targetFrameCount; i++)
        {
            int targetOffset = i * blendShapesCount;
            int sampleIndex = math.max(0, samplesCount - targetFrameCount + i);
            int sourceOffset = sampleIndex * blendShapesCount;
            for (int j = 0; j < blendShapesCount; j++)
            {
                targetBuffer[targetOffset + j] = weights[sourceOffset + j];
            }
        }
    }

    public static void WriteTwoBlendshapesFrameToStartGeneration(CharacterAnimationData animationData, float delayInSec,
        float[] targetBlendShapesBuffer)
    {
        // Zeroes the whole target, then copies 4 frames of current face weights starting at the
        // frame the delay maps to, only if all 4 are buffered; otherwise the zeros stay. Copying
        // needs at least 4 × BLEND_SHAPES_COUNT floats in targetBuffer.
        for (int i = 0; i < targetBlendShapesBuffer.Length; i++)
        {
            targetBlendShapesBuffer[i] = 0;
        }

        if (animationData.animateBlendShapes && animationData.aiJobData.blendShapesJobData != null)
        {
            int blendShapesCount = CharacterAnimationData.BLEND_SHAPES_COUNT;
            NativeList<float> weights = animationData.aiJobData.blendShapesJobData.weights;
            int offset = (int)(delayInSec * CharacterAnimationData.FPS);
            int samplesCount = weights.Length / blendShapesCount;
            // Example: offset 10 needs frames 10 to 13, so at least 14 buffered frames.
            if (offset + 4 - 1 < samplesCount)
            {
                int pos = offset * blendShapesCount;
                for (int i = 0; i < 4 * blendShapesCount; ++i)
                {
                    targetBlendShapesBuffer[i] = weights[pos + i];
                }
            }
        }
    }


    /// <summary>
    /// Creates a copy of the character's bone hierarchy and applies the first
    /// animation frame to it.
    /// </summary>
    public static GameObject CreateCharacterHierarchyCopyWithFirstFrame(CharacterAnimationData animationData,
        NativeArray<float> positions, NativeArray<float> rotations)
    {
        // Builds the hierarchy from skeletonDef's parent indices, so each bone's parent must have
        // a smaller index to exist in copies already. Local position and scale come from the
        // target bone, or zero and one when it is null. The root position and all rotations then
        // come from the first frame.
        BonesMapping bonesMapping = animationData.bonesMapping;
        SkeletonDef skeletonDef = bonesMapping.bindingPose.skeletonDef;
        List<Transform> boneTransforms = bonesMapping.targetBones;
        int boneCount = boneTransforms.Count;

        GameObject hierarchyRoot = new GameObject("CharacterHierarchyCopy");
        List<Transform> copies = new List<Transform>(boneCount);

        for (int i = 0; i < boneCount; i++)
        {
            GameObject boneObj = new GameObject(skeletonDef.bones[i].name);
            Transform boneCopy = boneObj.transform;

            if (i == 0)
            {
                boneCopy.SetParent(hierarchyRoot.transform);
            }
            else
            {
                int parentIndex = skeletonDef.GetParentIndex(i);
                boneCopy.SetParent(copies[parentIndex]);
            }

            Transform original = boneTransforms[i];
            if (original != null)
            {
                boneCopy.localPosition = original.localPosition;
                boneCopy.localScale = original.localScale;
            }
            else
            {
                boneCopy.localPosition = Vector3.zero;
                boneCopy.localScale = Vector3.one;
            }

            copies.Add(boneCopy);
        }

        ApplyFirstFrame(copies, positions, rotations);
        return hierarchyRoot;
    }

    /// <summary>
    /// Creates a copy of the binding pose hierarchy and applies the first animation
    /// frame to it with the X basis change.
    /// </summary>
    public static GameObject CreateBindingPoseHierarchyCopyWithFirstFrame(CharacterAnimationData animationData,
        NativeArray<float> positions, NativeArray<float> rotations)
    {
        // Same construction over the binding-pose bones, with the first frame applied through the
        // X basis change.
        BonesMapping bonesMapping = animationData.bonesMapping;
        SkeletonDef skeletonDef = bonesMapping.bindingPose.skeletonDef;
        List<Transform> boneTransforms = bonesMapping.bindingPose.bones;
        int boneCount = boneTransforms.Count;

        GameObject hierarchyRoot = new GameObject("BindingPoseHierarchyCopy");
        List<Transform> copies = new List<Transform>(boneCount);

        for (int i = 0; i < boneCount; i++)
        {
            GameObject boneObj = new GameObject(skeletonDef.bones[i].name);
            Transform boneCopy = boneObj.transform;

            if (i == 0)
            {
                boneCopy.SetParent(hierarchyRoot.transform);
            }
            else
            {
                int parentIndex = skeletonDef.GetParentIndex(i);
                boneCopy.SetParent(copies[parentIndex]);
            }

            Transform original = boneTransforms[i];
            if (original != null)
            {
                boneCopy.localPosition = original.localPosition;
                boneCopy.localScale = original.localScale;
            }
            else
            {
                boneCopy.localPosition = Vector3.zero;
                boneCopy.localScale = Vector3.one;
            }

            copies.Add(boneCopy);
        }

        ApplyFirstFrameChangeBasisX(copies, positions, rotations);
        return hierarchyRoot;
    }

    private static void ApplyFirstFrame(List<Transform> boneTransforms, NativeArray<float> positions,
        NativeArray<float> rotations)
    {
        // Reads only frame 0: the root position from the first 3 floats, then 4 rotation floats
        // per bone in list order.
        Vector3 position = new Vector3(positions[0], positions[1], positions[2]);

        boneTransforms[0].localPosition = position;

        for (int i = 0; i < boneTransforms.Count; i++)
        {
            int rotationOffset = i * 4;
            Quaternion localRotation = new Quaternion(
                rotations[rotationOffset], rotations[rotationOffset + 1],
                rotations[rotationOffset + 2], rotations[rotationOffset + 3]);

            boneTransforms[i].localRotation = localRotation;
        }
    }

    private static void ApplyFirstFrameChangeBasisX(List<Transform> boneTransforms,
        NativeArray<float> positions, NativeArray<float> rotations)
    {
        Vector3 position = new Vector3(positions[0], positions[1], positions[2]);
        // The position is converted with an identity rotation and each rotation with a zero
        // position, so each conversion uses only the part it needs.
        AnimationUtil.ChangeBasisX(position, Quaternion.identity, out Vector3 newPosition, out Quaternion _);

        boneTransforms[0].localPosition = newPosition;

        for (int i = 0; i < boneTransforms.Count; i++)
        {
            int rotationOffset = i * 4;
            Quaternion localRotation = new Quaternion(
                rotations[rotationOffset], rotations[rotationOffset + 1],
                rotations[rotationOffset + 2], rotations[rotationOffset + 3]);

            AnimationUtil.ChangeBasisX(Vector3.zero, localRotation,
                out _, out Quaternion newRotation);

            boneTransforms[i].localRotation = newRotation;
        }
    }
}
