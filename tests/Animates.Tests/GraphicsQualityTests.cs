using System;
using System.Reflection;
using Plugins.AnimeShader.Runtime;
using Plugins.Graphics.Controllers;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.StandIn;
using Xunit;
using Rules = Plugins.Graphics.Controllers.GraphicsQualitySelectionRuleSet;

// Graphics quality preset chosen from the device and applied to URP and the anime feature (J65; from the start: StartSceneTests).
public class GraphicsQualityTests
{
    sealed class Scene
    {
        public UniversalRenderPipelineAsset asset;
        public AnimeRendererFeature feature;
        public GraphicsQualityController controller;
    }

    static GraphicsQualityPresetCollection.Preset Preset(string name, UpscalerType upscaler, UpscalerQuality quality, CharacterSelfShadowResolution shadow, bool soft = true)
    {
        var preset = new GraphicsQualityPresetCollection.Preset { name = name };
        preset.upscaler.upscaler = upscaler;
        preset.upscaler.quality = quality;
        preset.antiAliasing.mode = AntialiasingMode.SubpixelMorphologicalAntiAliasing;
        preset.characterSelfShadow.resolution = shadow;
        preset.characterSelfShadow.softShadows = soft;
        return preset;
    }

    static readonly GraphicsQualityPresetCollection.Preset[] ThreePresets =
    {
        Preset("Low", UpscalerType.Fsr1, UpscalerQuality.Performance, CharacterSelfShadowResolution.Disabled),
        Preset("Medium", UpscalerType.Fsr1, UpscalerQuality.Quality, CharacterSelfShadowResolution._1024, soft: false),
        Preset("High", UpscalerType.None, UpscalerQuality.Quality, CharacterSelfShadowResolution._4096),
    };

    // what a scene holds: the URP asset with the anime feature, the main camera, and the controller with its rule set
    static Scene Build(Rules rules)
    {
        Player.Reset();
        var scene = new Scene { feature = ScriptableObject.CreateInstance<AnimeRendererFeature>() };
        var rendererData = ScriptableObject.CreateInstance<UniversalRendererData>();
        rendererData.rendererFeatures.Add(scene.feature);
        scene.asset = UniversalRenderPipelineAsset.Create(rendererData);
        GraphicsSettings.defaultRenderPipeline = scene.asset;

        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        camera.AddComponent<UniversalAdditionalCameraData>();

        var collection = ScriptableObject.CreateInstance<GraphicsQualityPresetCollection>();
        collection.presets = ThreePresets;
        rules.presets = collection;
        scene.controller = new GameObject("Graphics Quality").AddComponent<GraphicsQualityController>();
        typeof(GraphicsQualityController).GetField("selectionRuleSet", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(scene.controller, rules);
        Player.Frame(1f / 30f);
        return scene;
    }

    static Rules RuleSet(int fallback = 0)
    {
        var rules = ScriptableObject.CreateInstance<Rules>();
        rules.fallbackPreset = fallback;
        return rules;
    }

    // rule order: device model, then device type, then graphics device name, then the fallback (negative counts from the end, clamped)
    [Theory]
    [InlineData(true, true, true, 0, 2)]
    [InlineData(false, true, true, 0, 1)]
    [InlineData(false, false, true, 0, 0)]
    [InlineData(false, false, false, 1, 1)]
    [InlineData(false, false, false, -1, 2)]
    [InlineData(false, false, false, 7, 2)]
    public void SelectionRulesAreTriedInOrder(bool modelMatches, bool typeMatches, bool gpuMatches, int fallback, int expected)
    {
        var rules = RuleSet(fallback);
        rules.deviceModels = new[] { new Rules.QualityPair { ruleType = Rules.RuleType.Equals, name = modelMatches ? SystemInfo.deviceModel : "No Such Model", preset = 2 } };
        rules.deviceTypes = new[] { new Rules.DeviceTypeQualityPair { deviceType = typeMatches ? SystemInfo.deviceType : DeviceType.Console, preset = 1 } };
        var gpu = SystemInfo.graphicsDeviceName;
        rules.graphicsDevices = new[] { new Rules.QualityPair { ruleType = Rules.RuleType.Contains, name = gpuMatches ? gpu.Substring(1).ToLowerInvariant() : "No Such GPU", preset = 0 } };

        var scene = Build(rules);

        Assert.Equal(expected, scene.controller.CurrentPresetIndex);
    }

    [Theory]
    [InlineData(0, UpscalingFilterSelection.FSR, 0.5f, false, 1024)] // self shadow disabled: the map size of the started preset stays
    [InlineData(2, UpscalingFilterSelection.Auto, 1f, true, 4096)] // no FSR: native render scale
    public void PresetBranchesForUpscalerAndSelfShadow(int index, UpscalingFilterSelection filter, float renderScale, bool shadowEnabled, int shadowSize)
    {
        var scene = Build(RuleSet(1));

        scene.controller.ApplyPreset(index);

        Assert.Equal(filter, scene.asset.upscalingFilter);
        Assert.Equal(renderScale, scene.asset.renderScale, 4);
        Assert.Equal(shadowEnabled, scene.feature.settings.charSelfShadow.enable);
        Assert.Equal(shadowSize, scene.feature.settings.charSelfShadow.shadowMapSize);
        Assert.Throws<ArgumentOutOfRangeException>(() => scene.controller.ApplyPreset(3));
    }
}
