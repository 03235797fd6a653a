using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Animation;
using Plugins.AnimeShader.Runtime;
using Unity.Cinemachine;
using UnityEditor.Animations;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Playables;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

// The character scenes both apps load, and the blank placeholder character they hold. Missing art is blank: the
// Obtebex bone hierarchy, one skinned mesh with the 52 blend shapes the code maps, a neutral idle, default data.
public static class Character
{
    // The address of the CharactersBuildConfig asset (the GUID SceneLoader.characterBuildConfigRef names).
    public static readonly string BuildConfigGuid = GuidOf("CharactersBuildConfig");

    public static AssetReference BuildConfigRef => new AssetReference(BuildConfigGuid);

    // The effect each character scene holds, and the outfits its collection names (the catalog's theme outfits).
    public const string EffectId = "sparkles";
    public static readonly string[] Cloths = { "witch", "casual" };
    public static readonly string[] Hairs = { "witch_hat", "ponytail" };


    // Registers the CharactersBuildConfig asset, the outfit prefabs and, for each scene id, the character scene it names.
    public static CharactersBuildConfig Register(params string[] sceneIds)
    {
        foreach (string id in Cloths) RegisterOutfit(id, false);
        foreach (string id in Hairs) RegisterOutfit(id, true);
        var config = ScriptableObject.CreateInstance<CharactersBuildConfig>();
        config.name = "CharactersBuildConfig";
        foreach (string id in sceneIds)
        {
            string guid = GuidOf("scene:" + id);
            config.scenes.Add(new CharactersBuildConfig.SceneBuildData { id = id, sceneRef = new AssetReference(guid) });
            UnityEngine.StandIn.Assets.RegisterScene(guid, _ => BuildScene(id));
        }
        UnityEngine.StandIn.Assets.Register(BuildConfigGuid, config);
        return config;
    }

    // What a character scene holds: SceneData + SceneLoop at the root, its camera, app configurator (desktop and
    // mobile roots), backgrounds, effects and the character. Built inactive and woken at once, like a loaded scene.
    public static SceneData BuildScene(string id)
    {
        var root = new GameObject(id);
        root.SetActive(false);

        Camera camera = Child<Camera>(root.transform, "Main Camera", new Vector3(0f, 1.45f, 1.6f));
        camera.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        camera.gameObject.tag = "MainCamera";
        camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        CinemachineBrain brain = camera.gameObject.AddComponent<CinemachineBrain>();

        AnimateAppConfigurator configurator = Child<AnimateAppConfigurator>(root.transform, "AnimateAppConfigurator", Vector3.zero);
        configurator.mainCamera = camera;
        configurator.desktopRoot = new GameObject("Desktop");
        configurator.desktopRoot.transform.SetParent(configurator.transform, false);
        configurator.mobileRoot = new GameObject("Mobile");
        configurator.mobileRoot.transform.SetParent(configurator.transform, false);
        var framings = new CinemachineVirtualCameraBase[7]; // PiPController's framings: follow (where the main camera stands) … screensaver (0-6)
        for (int i = 0; i < framings.Length; i++)
        {
            framings[i] = Vcam<CinemachineCamera>(configurator.desktopRoot.transform, "Camera" + i, new Vector3(0.25f * i, 1.45f - 0.1f * i, 1.6f + 0.5f * i));
        }
        NewCameras(configurator.desktopRoot, brain, framings);
        // The mobile cameras: the first mixes a near and a far framing by the camera distance the host sets; the second is wide.
        CinemachineMixingCamera close = Vcam<CinemachineMixingCamera>(configurator.mobileRoot.transform, "Close", new Vector3(0f, 1.45f, 1.6f));
        Vcam<CinemachineCamera>(close.transform, "Near", new Vector3(0f, 0.05f, 0.6f));
        Vcam<CinemachineCamera>(close.transform, "Far", new Vector3(0f, -0.05f, -0.6f));
        NewCameras(configurator.mobileRoot, brain, close, Vcam<CinemachineCamera>(configurator.mobileRoot.transform, "Wide", new Vector3(0f, 1.2f, 3f)));
        ProjectGraphics.AddQualityControllers(configurator.desktopRoot, configurator.mobileRoot);
        CameraDistanceController distance = root.AddComponent<CameraDistanceController>();
        distance.mixingCamera = close;
        distance.decay = 10;

        SceneData sceneData = root.AddComponent<SceneData>();
        sceneData.mainCamera = camera;
        sceneData.animateAppConfigurator = configurator;
        sceneData.sceneBackgroundsData = NewBackgrounds(root.transform);
        sceneData.effectsData = Child<EffectsData>(root.transform, "Effects", Vector3.zero);
        NewEffect(sceneData, EffectId, ScriptableObject.CreateInstance<UnityEngine.Timeline.TimelineAsset>());
        sceneData.volume = Child<Volume>(root.transform, "Volume", Vector3.zero);
        sceneData.volume.sharedProfile = ScriptableObject.CreateInstance<VolumeProfile>();
        sceneData.characterData = NewCharacter(root.transform);
        // The animator-switched effects (the activity reactions play them): each turns its Animator state on, its stop_ off.
        AnimatorStateSwitcher switcher = Child<AnimatorStateSwitcher>(sceneData.effectsData.transform, "AnimatorStates", Vector3.zero);
        switcher.animatorStatesData = sceneData.characterData.animationData.animatorStatesData;
        foreach (string effect in new[] { "popcorn", "stop_popcorn", "newspaper", "stop_newspaper" })
        {
            sceneData.effectsData.effectsEntries.Add(new EffectsData.EffectEntry { id = effect, effect = switcher.gameObject });
        }

        root.SetActive(true);
        root.AddComponent<SceneLoop>().sceneData = sceneData; // woken last: the app configurator picks its root first
        return sceneData;
    }

    // A virtual camera facing the character.
    static T Vcam<T>(Transform parent, string name, Vector3 localPosition) where T : CinemachineVirtualCameraBase
    {
        T camera = Child<T>(parent, name, localPosition);
        camera.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        return camera;
    }

    // The app root's virtual cameras, each at its own framing, and the controller that switches them.
    static void NewCameras(GameObject appRoot, CinemachineBrain brain, params CinemachineVirtualCameraBase[] cameras)
    {
        ActiveCameraController controller = appRoot.AddComponent<ActiveCameraController>();
        Desktop.Set(controller, "cameras", cameras);
        Desktop.Set(controller, "brain", brain);
    }

    // An effect: its timeline with the receiver its markers notify.
    public static void NewEffect(SceneData sceneData, string id, UnityEngine.Timeline.TimelineAsset timeline)
    {
        var effect = new GameObject(id);
        effect.SetActive(false);
        effect.transform.SetParent(sceneData.effectsData.transform, false);
        effect.AddComponent<PlayableDirector>().playableAsset = timeline;
        effect.AddComponent<TimelineNotificationsReceiver>().sceneData = sceneData;
        sceneData.effectsData.effectsEntries.Add(new EffectsData.EffectEntry { id = id, effect = effect });
    }

    // An outfit prefab the wardrobe loads by address: one skinned mesh on the character's root bone; a hair's colour
    // controller tints that mesh.
    static void RegisterOutfit(string id, bool hair)
    {
        GameObject prefab = UnityEngine.StandIn.Player.NewAsset(id);
        Outfit outfit = prefab.AddComponent<Outfit>();
        outfit.id = id;
        Transform rootBone = NewBone(BoneName(0), prefab.transform, Vector3.zero);
        SkinnedMeshRenderer mesh = Child<SkinnedMeshRenderer>(prefab.transform, id + "Mesh", Vector3.zero);
        mesh.sharedMesh = new Mesh { name = id };
        mesh.bones = new[] { rootBone };
        mesh.rootBone = rootBone;
        outfit.renderDatas.Add(new OutfitRenderData { rootBone = rootBone, skinnedMeshRenderers = { mesh } });
        if (hair) prefab.AddComponent<OutfitColorController>().renderers.Add(mesh);
        UnityEngine.StandIn.Assets.Register(id, prefab);
    }

    static OutfitCollection NewOutfits()
    {
        var collection = ScriptableObject.CreateInstance<OutfitCollection>();
        foreach (string id in Cloths)
        {
            collection.outfits.Add(new AssetReferenceGameObject(id));
            collection.outfitsIds.Add(id);
        }
        foreach (string id in Hairs)
        {
            collection.hairs.Add(new AssetReferenceGameObject(id));
            collection.hairsIds.Add(id);
        }
        return collection;
    }

    static SceneBackgroundsData NewBackgrounds(Transform parent)
    {
        SceneBackgroundsData data = Child<SceneBackgroundsData>(parent, "Backgrounds", Vector3.zero);
        data.backgroundContainer = new GameObject("Container").transform;
        data.backgroundContainer.SetParent(data.transform, false);
        data.reviewBackgroundContainer = new GameObject("ReviewContainer").transform;
        data.reviewBackgroundContainer.SetParent(data.transform, false);
        StaticCharacterBackground room = Child<StaticCharacterBackground>(data.backgroundContainer, "Room", Vector3.zero);
        room.volumetrics = new VLB.VolumetricLightBeamSD[0];
        room.particles = new ParticleSystemRenderer[0];
        room.volumes = new Volume[0];
        Child<Light>(room.transform, "Sun", Vector3.zero).type = LightType.Directional;
        data.backgrounds = new List<CharacterBackgroundBase> { room };
        return data;
    }

    // The blank placeholder character: CharacterData with its animation data, bones, eyes, gaze, audio source.
    public static CharacterData NewCharacter(Transform parent)
    {
        var go = new GameObject("Character");
        go.transform.SetParent(parent, false);

        // Skeleton definition and the two skeletons: the character's bones and the binding pose (Obtebex order).
        var skeletonDef = ScriptableObject.CreateInstance<SkeletonDef>();
        skeletonDef.bones = new List<SkeletonDef.BoneDef>();
        for (int i = 0; i < BoneCount; i++)
        {
            int level = 0;
            for (int p = Parent(i); p >= 0; p = Parent(p)) level++;
            skeletonDef.bones.Add(new SkeletonDef.BoneDef(BoneName(i), level, 0));
        }
        List<Transform> targetBones = NewSkeleton(go.transform, "");
        BindingPose bindingPose = Child<BindingPose>(go.transform, "BindingPose", Vector3.zero);
        bindingPose.skeletonDef = skeletonDef;
        bindingPose.bones = NewSkeleton(bindingPose.transform, "bp_");

        BonesMapping bonesMapping = go.AddComponent<BonesMapping>();
        bonesMapping.bindingPose = bindingPose;
        bonesMapping.targetBones = targetBones;
        BonesMapping.CreateVirtualBonesAndInit(bonesMapping, ScriptableObject.CreateInstance<VirtualBonesData>());

        Transform head = targetBones[(int)BoneTypeObtebex.HEAD];
        CharacterEyes eyes = go.AddComponent<CharacterEyes>();
        eyes.leftEye = new Eye { eye = NewBone("eye_l", head, new Vector3(0.032f, 0.06f, 0.08f)) };
        eyes.rightEye = new Eye { eye = NewBone("eye_r", head, new Vector3(-0.032f, 0.06f, 0.08f)) };

        SkinnedMeshRenderer body = Child<SkinnedMeshRenderer>(go.transform, "Body", Vector3.zero);
        var mesh = new Mesh { name = "Body", bounds = new Bounds(new Vector3(0f, 0.85f, 0f), new Vector3(0.5f, 1.7f, 0.3f)) };
        foreach (string shape in Enum.GetNames(typeof(BlendShapeType)))
        {
            mesh.AddBlendShapeFrame(char.ToLowerInvariant(shape[0]) + shape.Substring(1), 100f, new Vector3[0], null, null);
        }
        body.sharedMesh = mesh;
        body.sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));

        AnimatorStatesData states = NewAnimator(go, NewIdle(skeletonDef, bindingPose));
        Animator animator = states.animator;

        BlendShapesGaze blendShapesGaze = go.AddComponent<BlendShapesGaze>();
        blendShapesGaze.eyes = eyes;
        blendShapesGaze.face = body;
        blendShapesGaze.left = new BlendShapesGazeOffsets();
        blendShapesGaze.right = new BlendShapesGazeOffsets();
        GazeData gazeData = go.AddComponent<GazeData>();
        gazeData.blendShapesGazeConfig = new BlendShapesGazeConfig();
        gazeData.blendShapesGaze = blendShapesGaze;
        gazeData.blendShapesGazeData = new GazeData.BlendShapesGazeData(Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero);
        gazeData.headAimConfig = new HeadAimConfig();
        gazeData.headAimConfig.bones.Add(new HeadAimBoneConfig { bone = targetBones[(int)BoneTypeObtebex.NECK_01], weight = 0.3f });
        gazeData.headAimConfig.bones.Add(new HeadAimBoneConfig { bone = head, weight = 0.5f });

        CharacterData characterData = go.AddComponent<CharacterData>();
        go.GetComponent<AnimatedPropsRoot>().characterData = characterData;
        characterData.eyes = eyes;
        characterData.gazeData = gazeData;
        characterData.aiAudioSource = Child<AudioSource>(go.transform, "AI Audio", Vector3.zero);
        characterData.animationData = new CharacterAnimationData
        {
            animator = animator,
            animateBlendShapes = true,
            face = body,
            blendShapeMapping = new List<int>(),
            blendShapesIdleAnimation = FloatAsset(new float[IdleFrames * CharacterAnimationData.BLEND_SHAPES_COUNT]),
            bonesMapping = bonesMapping,
            idleBakedAnimation = NewIdle(skeletonDef, bindingPose),
            idleLooped = true,
            applyFootIK = true,
            footIKSettings = ScriptableObject.CreateInstance<FootIKSettings>(),
            animatorStatesData = states,
        };
        for (int i = 0; i < CharacterAnimationData.BLEND_SHAPES_COUNT; i++)
        {
            characterData.animationData.blendShapeMapping.Add(i);
        }

        // The per-character render controller and the outfits.
        characterData.characterOutfitData = Child<CharacterOutfitData>(go.transform, "Outfits", Vector3.zero);
        characterData.characterOutfitData.rootBone = targetBones[0];
        characterData.characterOutfitData.animeRenderController = go.AddComponent<AnimePerCharacterRenderController>();
        characterData.outfitsCollectionData = go.AddComponent<OutfitsCollectionData>();
        characterData.outfitsCollectionData.outfitCollection = NewOutfits();
        return characterData;
    }

    // The Animator and what sits on it. Its controller idles and, while a bool parameter the code sets is on, plays that
    // parameter's state: the listening pose and speaking (variants of idle: their notifier names "idle"), the dance
    // (timed by DanceSpeed) and the effects AnimatorStateSwitcher turns on; blank clips. The tracker, the node-weight
    // controller, the dance, one command clip, and a prop shown with the popcorn state (its hide clip deactivates it).
    static AnimatorStatesData NewAnimator(GameObject go, BakedAnimation commandClip)
    {
        var controller = new AnimatorController { name = "Character" };
        controller.AddParameter(AnimatorStatesData.NEAR_CENTER_PARAM_NAME, AnimatorControllerParameterType.Bool);
        controller.AddParameter(new AnimatorControllerParameter
        {
            name = AnimatorStatesData.DANCE_SPEED_PARAM_NAME, type = AnimatorControllerParameterType.Float, defaultFloat = 1f,
        });
        controller.AddLayer("Base Layer");
        AnimatorState idle = NewState(controller, "Idle", AnimatorStatesData.IDLE_ID);
        AnimatorStatesData states = go.AddComponent<AnimatorStatesData>();
        states.animatorStateEntries.Add(new AnimatorStatesData.AnimatorStateEntry { id = AnimatorStatesData.IDLE_ID });
        foreach ((string id, string stateId, bool overrideAI) in new[]
        {
            (AnimatorStatesData.LISTENING_ID, AnimatorStatesData.IDLE_ID, false),
            (AnimatorStatesData.SPEAKING_ID, AnimatorStatesData.IDLE_ID, false),
            ("dance", "dance", true),
            ("popcorn", "popcorn", true),
            ("newspaper", "newspaper", true),
        })
        {
            string name = char.ToUpperInvariant(id[0]) + id.Substring(1);
            controller.AddParameter(name, AnimatorControllerParameterType.Bool);
            AnimatorState state = NewState(controller, name, stateId);
            state.speedParameter = AnimatorStatesData.DANCE_SPEED_PARAM_NAME;
            state.speedParameterActive = id == "dance";
            idle.AddTransition(state).AddCondition(AnimatorConditionMode.If, 0f, name);
            state.AddTransition(idle).AddCondition(AnimatorConditionMode.IfNot, 0f, name);
            states.animatorBoolParams.Add(new AnimatorStatesData.AnimatorBoolParam { id = id, boolParamName = name, stateId = stateId });
            if (stateId == id)
            {
                states.animatorStateEntries.Add(new AnimatorStatesData.AnimatorStateEntry { id = id, overrideAIAnimation = overrideAI });
            }
        }
        states.animator = go.AddComponent<Animator>();
        states.animator.runtimeAnimatorController = controller;
        go.AddComponent<AnimatorStateTracker>().animatorStatesData = states;
        go.AddComponent<AnimatorNodeTargetWeightController>();
        go.AddComponent<DanceAnimations>().dances.Add(new DanceEntry { boolParamId = "dance", stateId = "dance", nativeBpm = 120f });
        go.AddComponent<CommandAnimations>().animations.Add(commandClip);

        Transform props = NewBone("Props", go.transform, Vector3.zero);
        GameObject popcorn = NewBone("Popcorn", props, Vector3.zero).gameObject;
        popcorn.SetActive(false);
        var propController = new AnimatorController { name = "Popcorn" };
        propController.AddParameter("IsVisible", AnimatorControllerParameterType.Bool);
        // Shown until IsVisible goes off; then the hide clip (the prop fading) ends with the event that deactivates it.
        propController.AddLayer("Base Layer");
        AnimatorState shown = propController.layers[0].stateMachine.AddState("Shown");
        AnimatorState hiding = propController.layers[0].stateMachine.AddState("Hiding");
        var hide = new AnimationClip { name = "Hide" };
        hide.SetCurve("", typeof(AnimatedProp), "alpha", AnimationCurve.Linear(0f, 1f, 0.5f, 0f));
        hide.AddEvent(new AnimationEvent { time = 0.5f, functionName = nameof(AnimatedProp.OnHideAnimationFinished) });
        hiding.motion = hide;
        shown.AddTransition(hiding).AddCondition(AnimatorConditionMode.IfNot, 0f, "IsVisible");
        hiding.AddTransition(shown).AddCondition(AnimatorConditionMode.If, 0f, "IsVisible");
        AnimatedProp prop = popcorn.AddComponent<AnimatedProp>();
        prop.stateIds = new List<string> { "popcorn" };
        prop.animator = popcorn.AddComponent<Animator>();
        prop.animator.runtimeAnimatorController = propController;
        go.AddComponent<AnimatedPropsRoot>().propsRoot = props;
        return states;
    }

    // A base-layer state with a blank clip (one second) and the AnimatorStateNotifier that names it as `stateId`.
    static AnimatorState NewState(AnimatorController controller, string name, string stateId)
    {
        AnimatorState state = controller.layers[0].stateMachine.AddState(name);
        var clip = new AnimationClip { name = name };
        clip.SetCurve("", typeof(Animator), "Blank", AnimationCurve.Linear(0f, 0f, 1f, 0f));
        state.motion = clip;
        var notifier = state.AddStateMachineBehaviour<AnimatorStateNotifier>();
        typeof(AnimatorStateNotifier).GetField("stateId", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(notifier, stateId);
        return state;
    }

    const int BoneCount = 61;
    const int IdleFrames = 30;

    // The idle clip: the binding pose held (hips where the binding pose has them, every rotation identity).
    static BakedAnimation NewIdle(SkeletonDef skeletonDef, BindingPose bindingPose)
    {
        var positions = new float[IdleFrames * CharacterAnimationData.POSITIONS_FRAME_LENGTH];
        var rotations = new float[IdleFrames * BoneCount * 4];
        AnimationUtil.ChangeBasisX(bindingPose.bones[0].localPosition, out Vector3 hips);
        for (int f = 0; f < IdleFrames; f++)
        {
            positions[f * 3] = hips.x;
            positions[f * 3 + 1] = hips.y;
            positions[f * 3 + 2] = hips.z;
            for (int b = 0; b < BoneCount; b++)
            {
                rotations[(f * BoneCount + b) * 4 + 3] = 1f;
            }
        }
        var idle = ScriptableObject.CreateInstance<BakedAnimation>();
        idle.name = "Idle";
        idle.skeletonDef = skeletonDef;
        idle.bakedPositions = FloatAsset(positions);
        idle.bakedRotations = FloatAsset(rotations);
        return idle;
    }

    static TextAsset FloatAsset(float[] values) => new TextAsset(MemoryMarshal.AsBytes(values.AsSpan()));

    // A standing skeleton in Obtebex order under `parent`, bone names prefixed (the binding pose's differ).
    static List<Transform> NewSkeleton(Transform parent, string prefix)
    {
        var bones = new List<Transform>();
        for (int i = 0; i < BoneCount; i++)
        {
            int p = Parent(i);
            bones.Add(NewBone(prefix + BoneName(i), p < 0 ? parent : bones[p], Offset(i)));
        }
        return bones;
    }

    static string BoneName(int i) => ((BoneTypeObtebex)i).ToString().ToLowerInvariant();

    // Parent bone of each Obtebex bone (-1: the pelvis): chains, with clavicles on the last spine bone, thighs on the
    // pelvis, and thumb, index and metacarpals on the hand.
    static int Parent(int i)
    {
        var b = (BoneTypeObtebex)i;
        string name = b.ToString();
        if (b == BoneTypeObtebex.PELVIS_TRANSLATION) return -1;
        if (name.StartsWith("CLAVICLE")) return (int)BoneTypeObtebex.SPINE_05;
        if (name.StartsWith("THIGH")) return (int)BoneTypeObtebex.PELVIS_TRANSLATION;
        if (name.Contains("METACARPAL") || name.StartsWith("THUMB_01") || name.StartsWith("INDEX_01"))
        {
            return (int)(name.EndsWith("_L") ? BoneTypeObtebex.HAND_L : BoneTypeObtebex.HAND_R);
        }
        return i - 1;
    }

    // Local offset of each bone from its parent: a 1.7 m figure facing +z, left side at +x.
    static Vector3 Offset(int i)
    {
        var b = (BoneTypeObtebex)i;
        string name = b.ToString();
        float s = name.EndsWith("_R") ? -1f : 1f;
        if (b == BoneTypeObtebex.PELVIS_TRANSLATION) return new Vector3(0f, 0.95f, 0f);
        if (b <= BoneTypeObtebex.SPINE_05) return new Vector3(0f, 0.09f, 0f);
        if (b <= BoneTypeObtebex.HEAD) return new Vector3(0f, 0.07f, 0f);
        if (name.StartsWith("CLAVICLE")) return new Vector3(s * 0.04f, 0.02f, 0f);
        if (name.StartsWith("UPPERARM")) return new Vector3(s * 0.14f, 0f, 0f);
        if (name.StartsWith("LOWERARM")) return new Vector3(s * 0.28f, 0f, 0f);
        if (name.StartsWith("HAND")) return new Vector3(s * 0.25f, 0f, 0f);
        if (name.StartsWith("THIGH")) return new Vector3(s * 0.09f, -0.05f, 0f);
        if (name.StartsWith("CALF")) return new Vector3(0f, -0.42f, 0f);
        if (name.StartsWith("FOOT")) return new Vector3(0f, -0.42f, 0f);
        if (name.StartsWith("BALL")) return new Vector3(0f, -0.06f, 0.12f);
        float z = name.StartsWith("THUMB") ? 0.03f : name.StartsWith("INDEX") ? 0.02f : name.StartsWith("MIDDLE") ? 0f :
            name.StartsWith("RING") ? -0.015f : -0.03f;
        if (name.Contains("_01_") && (name.StartsWith("THUMB") || name.StartsWith("INDEX"))) return new Vector3(s * 0.03f, 0f, z);
        if (name.Contains("_01_")) return new Vector3(s * 0.05f, 0f, 0f);
        if (name.Contains("METACARPAL")) return new Vector3(s * 0.04f, 0f, z);
        return new Vector3(s * 0.025f, 0f, 0f);
    }

    static Transform NewBone(string name, Transform parent, Vector3 localPosition)
    {
        Transform t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = localPosition;
        return t;
    }

    static T Child<T>(Transform parent, string name, Vector3 localPosition) where T : Component
    {
        return NewBone(name, parent, localPosition).gameObject.AddComponent<T>();
    }

    static string GuidOf(string name) => new Guid(MD5.HashData(Encoding.UTF8.GetBytes(name))).ToString("N");
}
