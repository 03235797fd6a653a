using System;
using System.Linq;
using System.Reflection;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering.Universal;
using UnityEngine.StandIn;

// The render app's start (JOBS.md J51–J53): the render scene (RenderAppLoop, RenderAppData, the conversation
// controller and generators, cameras, the character prefab collection), the command line passed on to
// RenderAppLoop's own parsing, and frames at the recording frame rate until the app quits.
public static class Render
{
    // The placeholder character's id in the prefab collection (RenderAppData's default `--scene`).
    public const string CharacterId = "0";

    // The frame rate RenderAppLoop records at (its EXPECTED_FPS): one frame of the player per video frame.
    public const float FrameTime = 1f / 30f;

    public static int Run(string[] args)
    {
        Boot(args);
        while (!Player.QuitRequested)
        {
            Player.Frame(FrameTime);
        }
        return Player.ExitCode;
    }

    // Passes the options on and plays the render scene; returns its RenderAppLoop.
    public static RenderAppLoop Boot(string[] args)
    {
        PassCommandLine(new[] { Environment.GetCommandLineArgs()[0] }.Concat(args).ToArray());
        RenderAppLoop loop = null;
        Player.Boot(() => loop = BuildScene(), typeof(RenderAppLoop).Assembly);
        return loop;
    }

    // RenderAppLoop reads Environment.GetCommandLineArgs() as the player executable received them (its path, then
    // the options): the host sets what that returns.
    public static void PassCommandLine(string[] args)
    {
        typeof(Environment).GetField("s_commandLineArgs", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, args);
    }

    // The render scene: each root built inactive with its fields set, then woken in scene order.
    public static RenderAppLoop BuildScene()
    {
        Camera camera = Desktop.Root<Camera>("Main Camera");
        camera.gameObject.tag = "MainCamera";
        camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        CinemachineBrain brain = camera.gameObject.AddComponent<CinemachineBrain>();

        // The Follow camera was framed on a reference figure: its binding pose (hips tracked) and a 1.7 m body.
        BindingPose reference = Desktop.Root<BindingPose>("ReferenceBindingPose");
        Transform hips = new GameObject("hips").transform;
        hips.SetParent(reference.transform, false);
        hips.localPosition = new Vector3(0f, 0.95f, 0f);
        reference.bones = new System.Collections.Generic.List<Transform> { hips };
        SkinnedMeshRenderer body = new GameObject("Body").AddComponent<SkinnedMeshRenderer>();
        body.transform.SetParent(reference.transform, false);
        body.sharedMesh = new Mesh { bounds = new Bounds(new Vector3(0f, 0.85f, 0f), new Vector3(0.5f, 1.7f, 0.3f)) };

        CinemachineCamera follow = Desktop.Root<CinemachineCamera>("Follow Camera");
        follow.Target.TrackingTarget = hips;
        follow.gameObject.AddComponent<CinemachinePositionComposer>().CameraDistance = 2.5f;
        CinemachineCamera face = Desktop.Root<CinemachineCamera>("Face Camera");
        face.transform.rotation = Quaternion.Euler(0f, 180f, 0f);

        ActiveCameraController cameras = Desktop.Root<ActiveCameraController>("Cameras");
        Desktop.Set(cameras, "cameras", new CinemachineVirtualCameraBase[] { follow, face });
        Desktop.Set(cameras, "brain", brain);

        // The character prefab collection: the placeholder character as an Addressables prefab.
        CharacterData character = Character.NewCharacter(Player.AssetRoot);
        string prefabKey = "render-character:" + CharacterId;
        Assets.Register(prefabKey, character.gameObject);
        var prefabs = ScriptableObject.CreateInstance<CharacterPrefabsCollection>();
        prefabs.characters.Add(new CharacterPrefabsCollection.CharacterPrefab
        {
            characterId = CharacterId,
            prefab = new AssetReferenceGameObject(prefabKey),
            rendererIndex = 0,
        });

        RenderAppData appData = Desktop.Root<RenderAppData>("RenderAppData");
        appData.characterPrefabsCollection = prefabs;
        appData.camera = camera;
        appData.referenceBindingPose = reference;
        appData.followCamera = follow;
        appData.faceCamera = face;
        appData.activeCameraController = cameras;

        // The generators: local (AnimationCPP) and server; RenderAppLoop fills the server settings from --server-*.
        RenderAppAnimationConversationController conversation = Desktop.Root<RenderAppAnimationConversationController>("AnimationConversation");
        conversation.animationGenerationController = conversation.gameObject.AddComponent<AnimationGenerationController>();
        conversation.serverAnimationGenerationController = conversation.gameObject.AddComponent<ServerAnimationGenerationController>();
        conversation.serverAnimationGenerationController.serverGenerationSettings =
            conversation.gameObject.AddComponent<ServerAnimationGenerationSettings>();

        RenderAppLoop loop = Desktop.Root<RenderAppLoop>("RenderAppLoop");
        loop.appData = appData;
        loop.animationConversationController = conversation;

        foreach (Component c in new Component[] { camera, reference, follow, face, cameras, appData, conversation, loop })
        {
            c.gameObject.SetActive(true);
        }
        return loop;
    }
}
