using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Plugins.AnimeShader.Runtime;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;
using UnityEngine.StandIn;
using Xunit;

// Anime per-character rendering: characters registered with AnimeRendererFeature, bone auto-fill, smoothed normals,
// and the feature's passes as URP enqueues and records them (J66).
public class AnimeRenderingTests : IDisposable
{
    readonly List<GameObject> roots = new();

    sealed class RecordingRenderer : ScriptableRenderer
    {
        public RecordingRenderer(ScriptableRendererData data) : base(data) { }
        public List<ScriptableRenderPass> Queue => activeRenderPassQueue;
    }

    public AnimeRenderingTests() => Player.Reset();

    // characters stay registered with the static feature registry until disabled, as when a scene unloads
    public void Dispose()
    {
        foreach (var root in roots)
        {
            UnityEngine.Object.DestroyImmediate(root);
        }
    }

    // an inactive character root with the given bone paths and one mesh renderer; activate it to enable the controller
    AnimePerCharacterRenderController Character(string name, params string[] bonePaths)
    {
        var root = new GameObject(name);
        roots.Add(root);
        root.SetActive(false);
        var index = 0;
        foreach (var path in bonePaths)
        {
            var parent = root.transform;
            foreach (var bone in path.Split('/'))
            {
                var child = parent.Cast<Transform>().FirstOrDefault(t => t.name == bone);
                if (child == null)
                {
                    child = new GameObject(bone).transform;
                    child.SetParent(parent, false);
                    child.localPosition = new Vector3(0.01f * index++, 0.25f, 0f);
                }
                parent = child;
            }
        }
        var mesh = new GameObject("Mesh");
        mesh.transform.SetParent(root.transform, false);
        mesh.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("AnimeShader/Toon"));
        return root.AddComponent<AnimePerCharacterRenderController>();
    }

    static readonly int CharacterIdProperty = Shader.PropertyToID("_CharacterID");

    static int MaterialCharacterId(AnimePerCharacterRenderController c) => c.GetComponentInChildren<MeshRenderer>().sharedMaterial.GetInteger(CharacterIdProperty);

    [Fact]
    public void CharactersRegisterWithTheFeatureAndTheirMaterialsCarryTheirId()
    {
        var a = Character("A");
        var b = Character("B");
        a.gameObject.SetActive(true);
        b.gameObject.SetActive(true);
        Player.Frame(1f / 30f);
        Player.Frame(1f / 30f);

        int first = a.CharacterID; // after characters already registered (a start scene's, left by a player before)
        Assert.True(first >= 0);
        Assert.Equal(first + 1, b.CharacterID);
        Assert.Equal(first + 1, MaterialCharacterId(b));

        a.enabled = false;
        Player.Frame(1f / 30f);

        Assert.Equal(first, b.CharacterID);
        Assert.Equal(first, MaterialCharacterId(b));
    }

    // the hip search picks the bound center, the head search then runs from its parent, skipping accessories
    [Theory]
    [InlineData(new[] { "Armature/Hips/Spine/Chest/Neck/Headband", "Armature/Hips/Spine/Chest/Neck/Head" }, "Head", "Spine")]
    [InlineData(new[] { "Root/Pelvis/LeftHeadLamp", "Root/Pelvis/Neck" }, "Neck", "Pelvis")]
    [InlineData(new[] { "mixamorig:Hips/mixamorig:HEAD_Phone", "mixamorig:Hips/mixamorig:Spine/mixamorig:HEAD" }, "mixamorig:HEAD", "mixamorig:Spine")]
    [InlineData(new[] { "Body/HeadScarf" }, "HeadScarf", null)]
    public void HeadAndCenterBonesAreFoundByName(string[] bones, string expectedHead, string expectedCenter)
    {
        var c = Character("Char", bones);
        c.gameObject.SetActive(true);

        Assert.Equal(expectedHead, c.headBoneTransform?.name);
        if (expectedCenter != null)
        {
            var center = c.GetComponentsInChildren<Transform>().Single(t => t.name == expectedCenter);
            Assert.Equal(center.position, c.GetCharacterBoundCenter());
        }
    }

    [Fact]
    public void SmoothedNormalsAreBakedIntoTheSharedMeshOnEnable()
    {
        var c = Character("Char");
        typeof(AnimePerCharacterRenderController).GetField("generateSmoothedNormals", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(c, true);
        var mesh = new Mesh
        {
            vertices = new[] { Vector3.zero, Vector3.zero, Vector3.right },
            normals = new[] { Vector3.right, Vector3.up, Vector3.forward },
        };
        c.GetComponentInChildren<MeshRenderer>(true).gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;

        c.gameObject.SetActive(true);

        var s = Mathf.Sqrt(0.5f);
        Assert.Equal(new[] { new Vector4(s, s, 0f, 0f), new Vector4(s, s, 0f, 0f), new Vector4(0f, 0f, 1f, 0f) }, mesh.tangents);
    }

    [Theory]
    [InlineData(true, true, true, new[] { "AnimeCharSelfShadowPass", "AnimePrepass", "AnimeUberPostProcessingPass", "AnimeTearDownPass" })]
    [InlineData(false, true, true, new[] { "AnimePrepass", "AnimeUberPostProcessingPass", "AnimeTearDownPass" })]
    [InlineData(true, false, true, new[] { "AnimeCharSelfShadowPass", "AnimeTearDownPass" })]
    [InlineData(true, true, false, new[] { "AnimeCharSelfShadowPass", "AnimeTearDownPass" })] // no runtime shaders: no uber post
    public void FeatureEnqueuesItsPassesAndTheyRecordInEventOrder(bool selfShadow, bool uberPost, bool shadersRegistered, string[] expected)
    {
        if (shadersRegistered)
        {
            ProjectGraphics.UsePipeline(); // the pipeline's settings, as the starts give them
        }
        Character("Char", "Hips/Spine/Neck/Head").gameObject.SetActive(true);
        var profile = ScriptableObject.CreateInstance<VolumeProfile>();
        var bloom = profile.Add<AnimeBloomVolume>();
        bloom.intensity.value = 1f;
        bloom.intensity.overrideState = true;
        var volumeObject = new GameObject("Volume");
        roots.Add(volumeObject);
        volumeObject.AddComponent<Volume>().sharedProfile = profile;
        var cameraObject = new GameObject("Camera");
        roots.Add(cameraObject);
        var camera = cameraObject.AddComponent<Camera>();

        var feature = ScriptableObject.CreateInstance<AnimeRendererFeature>();
        feature.settings.charSelfShadow.enable = selfShadow;
        feature.settings.uberPostProcessing.enable = uberPost;
        var rendererData = ScriptableObject.CreateInstance<UniversalRendererData>();
        rendererData.rendererFeatures.Add(feature);
        var renderer = new RecordingRenderer(rendererData);
        var renderingData = new RenderingData { cameraData = new CameraData { camera = camera, cameraTargetDescriptor = new RenderTextureDescriptor(1280, 720), postProcessEnabled = true } };

        feature.AddRenderPasses(renderer, ref renderingData);
        feature.SetupRenderPasses(renderer, in renderingData);
        var passes = renderer.Queue.OrderBy(p => p.renderPassEvent).ToList();
        Assert.Equal(expected, passes.Select(p => p.GetType().Name));

        var graph = new RenderGraph();
        using var frame = new ContextContainer();
        frame.Create<UniversalResourceData>().activeColorTexture = graph.CreateTexture(new TextureDesc(1280, 720));
        var cameraData = frame.Create<UniversalCameraData>();
        cameraData.camera = camera;
        cameraData.postProcessEnabled = true;
        foreach (var pass in passes)
        {
            pass.RecordRenderGraph(graph, frame);
        }
        Assert.Equal(uberPost && shadersRegistered, frame.Contains<AnimePrepassData>() && frame.Get<AnimePrepassData>().colorRT.IsValid());
        feature.Dispose();
    }
}
