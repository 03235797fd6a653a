using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

// Scene configuration from the host: a launch-config JSON (J34), background switches and timing modes (J46),
// hair change and hair colour through the outfit controller (J45).
public class SceneConfigurationTests
{
    [Fact]
    public void ALaunchConfigJsonConfiguresCameraClothHairAndBackground()
    {
        LaunchConfiguration.Parse(
            "{\"animationConfig\":null,\"characterSceneConfig\":{\"cameraIndex\":2,\"backgroundAlpha\":0.5," +
            "\"clothId\":\"c-1\",\"hairId\":\"h-1\",\"backgroundsConfig\":{\"backgroundType\":2," +
            "\"albedoURL\":\"http://127.0.0.1/a.png\",\"depthURL\":\"http://127.0.0.1/d.png\",\"brightness\":0.8,\"extrusionPower\":1.5}}}");

        Assert.True(LaunchConfiguration.TryGetCharacterSceneConfig(out BaseLaunchConfig config));
        Assert.Equal(2, config.cameraIndex);
        Assert.Equal(0.5f, config.backgroundAlpha);
        Assert.Equal("c-1", config.clothId);
        Assert.Equal("h-1", config.hairId);
        var backgrounds = Assert.IsType<BackgroundsConfig>(config.backgroundsConfig);
        Assert.Equal(2, backgrounds.backgroundType);
        Assert.Equal("http://127.0.0.1/d.png", backgrounds.depthURL);
        Assert.Equal(1.5f, backgrounds.extrusionPower);
    }

    [Theory]
    [InlineData("{\"clothId\":\"c-1\"}", true, false)]                                           // no background asked
    [InlineData("{\"clothId\":\"c-1\",\"backgroundsConfig\":{\"backgroundIndex\":3}}", true, true)]
    [InlineData("{\"clothId\":\"c-1\",\"glasses\":true}", false, false)]                          // unknown field: rejected
    public void TheCharacterSceneConfigIsStrict(string sceneConfig, bool parsed, bool hasBackground)
    {
        LaunchConfiguration.Parse("{\"characterSceneConfig\":" + sceneConfig + "}");

        Assert.Equal(parsed, LaunchConfiguration.TryGetCharacterSceneConfig(out BaseLaunchConfig config));
        Assert.Equal(hasBackground, config?.backgroundsConfig.HasValue ?? false);
    }

    [Fact]
    public void AFoxLaunchConfigReadsItsOutfitAndBackground()
    {
        LaunchConfiguration.Parse("{\"characterSceneConfig\":{\"outfitConfig\":{\"clothId\":\"c-2\",\"hairId\":\"h-2\"}," +
            "\"backgroundsConfig\":{\"backgroundType\":1,\"backgroundId\":\"bg-7\"}}}");

        Assert.True(LaunchConfiguration.TryGetCharacterSceneConfig(out FoxLaunchConfigurator.FoxLaunchConfig config));
        Assert.Equal("c-2", config.outfitConfig.clothId);
        Assert.Equal("h-2", config.outfitConfig.hairId);
        Assert.Equal(1, config.backgroundsConfig.backgroundType);
        Assert.Equal("bg-7", config.backgroundsConfig.backgroundId);
    }

    static StaticCharacterBackground NewBackground(string name, float lightIntensity)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        var background = go.AddComponent<StaticCharacterBackground>();
        background.volumetrics = new VLB.VolumetricLightBeamSD[0];
        background.particles = new ParticleSystemRenderer[0];
        background.volumes = new Volume[0];
        var light = new GameObject(name + "Sun").AddComponent<Light>();
        light.transform.SetParent(go.transform, false);
        light.type = LightType.Directional;
        light.intensity = lightIntensity;
        go.SetActive(true);
        return background;
    }

    static SceneBackgroundsData NewBackgrounds(CharacterBackgroundTimingMode timingMode)
    {
        var data = new GameObject("Backgrounds").AddComponent<SceneBackgroundsData>();
        data.reviewModeData = new ReviewModeData();
        data.backgroundContainer = new GameObject("Container").transform;
        data.reviewBackgroundContainer = new GameObject("ReviewContainer").transform;
        data.backgrounds = new System.Collections.Generic.List<CharacterBackgroundBase> { NewBackground("Room", 1f), NewBackground("Beach", 3f) };
        foreach (var background in data.backgrounds)
        {
            background.transform.SetParent(data.backgroundContainer, false);
        }
        var sharedLight = new GameObject("SharedSun").AddComponent<Light>();
        sharedLight.type = LightType.Directional;
        data.sharedLight = sharedLight;
        SceneBackgroundsController.Init(data);
        SceneBackgroundsController.SetTimingMode(data, timingMode);
        return data;
    }

    static void Run(SceneBackgroundsData data, float seconds)
    {
        for (float t = 0; t < seconds - 1e-4f; t += 0.1f)
        {
            UnityEngine.StandIn.Player.Frame(0.1f);
            SceneBackgroundsController.UpdateBackgrounds(data);
        }
    }

    [Fact]
    public void ABackgroundSwitchCrossFadesAndMovesTheSharedLight()
    {
        UnityEngine.StandIn.Player.Reset();
        var data = NewBackgrounds(CharacterBackgroundTimingMode.NORMAL);
        Run(data, 0.1f);
        Assert.Equal(1f, data.sharedLight.intensity, 3);

        SceneBackgroundsController.ChangeActiveBackground(data, 1);
        Run(data, 1.0f);

        Assert.Same(data.backgrounds[1], data.activeBackground.component);
        Assert.Equal(1f, data.activeBackground.fadeValue, 3);
        Assert.True(data.backgrounds[0].gameObject.activeSelf); // still fading out (3 s)

        Run(data, 3.0f);

        Assert.False(data.backgrounds[0].gameObject.activeSelf);
        Assert.Empty(data.unloadingBackgrounds);
        Assert.Equal(3f, data.sharedLight.intensity, 3);
        Assert.Equal(new[] { "Room", "Beach" }, data.GetNames());

        // Back to a background still fading out, at once: it is reused and shown.
        SceneBackgroundsController.ChangeActiveBackground(data, 0);
        Run(data, 1.0f);
        SceneBackgroundsController.ChangeActiveBackground(data, 1, immediate: true);
        Assert.Same(data.backgrounds[1], data.activeBackground.component);
        Assert.True(data.backgrounds[1].gameObject.activeSelf);
    }

    [Theory]
    [InlineData(CharacterBackgroundTimingMode.NORMAL, 0.6f, true)]
    [InlineData(CharacterBackgroundTimingMode.QUICK, 1.0f, false)]
    public void TheTimingModeSetsHowFastBackgroundsFade(CharacterBackgroundTimingMode mode, float fadeInAfterHalfSecond, bool oldStillVisible)
    {
        UnityEngine.StandIn.Player.Reset();
        var data = NewBackgrounds(mode);

        SceneBackgroundsController.ChangeActiveBackground(data, 1);
        Run(data, 0.6f);

        Assert.Equal(fadeInAfterHalfSecond, data.activeBackground.fadeValue, 3);
        Assert.Equal(oldStillVisible, data.backgrounds[0].gameObject.activeSelf);
    }

    static CharacterData NewCharacter()
    {
        var go = new GameObject("Character");
        go.SetActive(false);
        var characterData = go.AddComponent<CharacterData>();
        characterData.animationData = new CharacterAnimationData();
        characterData.characterOutfitData = go.AddComponent<CharacterOutfitData>();
        var root = new GameObject("Root").transform;
        root.SetParent(go.transform, false);
        new GameObject("Head").transform.SetParent(root, false);
        characterData.characterOutfitData.rootBone = root;
        go.SetActive(true);
        return characterData;
    }

    static Outfit NewHair(string name, out Renderer hairSource)
    {
        var go = new GameObject(name);
        var outfit = go.AddComponent<Outfit>();
        var root = new GameObject("Root").transform;
        root.SetParent(go.transform, false);
        var head = new GameObject("Head").transform;
        head.SetParent(root, false);
        var mesh = new GameObject(name + "Mesh").AddComponent<SkinnedMeshRenderer>();
        mesh.transform.SetParent(go.transform, false);
        mesh.rootBone = root;
        mesh.bones = new[] { head };
        outfit.renderDatas.Add(new OutfitRenderData { rootBone = root, skinnedMeshRenderers = { mesh } });
        var color = go.AddComponent<OutfitColorController>();
        color.renderers.Add(mesh);
        hairSource = mesh;
        return outfit;
    }

    static Color Tint(Renderer renderer)
    {
        var block = new MaterialPropertyBlock();
        renderer.GetPropertyBlock(block);
        return block.GetColor(Shader.PropertyToID("_BaseColor"));
    }

    [Fact]
    public void AHairChangeReskinsTheHairAndTheHairColourFadesToTheNewColour()
    {
        UnityEngine.StandIn.Player.Reset();
        var characterData = NewCharacter();
        var hair = NewHair("LongHair", out _);
        var red = new Color(1f, 0f, 0f, 1f);
        var blue = new Color(0f, 0f, 1f, 1f);
        // the outfit overrides the first of the body's two materials
        var body = new GameObject("Body").AddComponent<SkinnedMeshRenderer>();
        Material skin = new Material((Shader)null), lips = new Material((Shader)null), tights = new Material((Shader)null);
        body.sharedMaterials = new[] { skin, lips };
        characterData.gameObject.AddComponent<CharacterBodyData>().bodyParts.Add(new BodyPart { mesh = body, materials = { skin, lips } });
        hair.overrideBodyMaterials.Add(new OverrideBodyPart { materials = { tights } });

        CharacterOutfitsController.PutOn(characterData, hair, OutfitType.HAIR, red);

        var dressed = characterData.characterOutfitData.dressedHair;
        Assert.Same(hair, dressed.outfit);
        var worn = dressed.meshRenderers[0];
        Assert.Equal("Head", worn.bones[0].name);
        Assert.Same(characterData.characterOutfitData.rootBone, worn.bones[0].parent);
        Assert.Equal(red, Tint(worn));
        Assert.Single(characterData.characterOutfitData.hairReviewTimestamps);
        Assert.Equal(new[] { tights, lips }, body.sharedMaterials);

        CharacterOutfitsController.ChangeHairColor(characterData, blue);
        UnityEngine.StandIn.Player.Frame(1f / 30f);
        var between = Tint(worn);
        Assert.True(between.b > 0f && between.b < 1f, between.ToString());
        for (int i = 0; i < 60; i++) UnityEngine.StandIn.Player.Frame(1f / 30f);

        Assert.Equal(blue, Tint(worn));
        Assert.Equal(blue, characterData.characterOutfitData.hairColor);
        Assert.Equal(2, characterData.characterOutfitData.hairReviewTimestamps.Count);

        CharacterOutfitsController.TakeOff(characterData, OutfitType.HAIR);

        Assert.Null(characterData.characterOutfitData.dressedHair);
        Assert.True(worn == null);
        Assert.Equal(new[] { skin, lips }, body.sharedMaterials);
    }
}
