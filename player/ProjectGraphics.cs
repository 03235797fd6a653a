using Plugins.AnimeShader.Runtime;
using Plugins.Graphics.Controllers;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

// The graphics both apps start with (JOBS.md J65, J66, J71): the project's URP asset, whose renderer holds the
// AnimeRendererFeature, and the start scene's GraphicsQualityController with its rule set and presets.
public static class ProjectGraphics
{
    // Project settings: the URP asset and its renderer with the anime feature.
    public static void UsePipeline()
    {
        var rendererData = ScriptableObject.CreateInstance<UniversalRendererData>();
        rendererData.rendererFeatures.Add(ScriptableObject.CreateInstance<AnimeRendererFeature>());
        GraphicsSettings.defaultRenderPipeline = UniversalRenderPipelineAsset.Create(rendererData);
    }

    // The controller (inactive, to be woken with its scene): three presets; desktops get High, handhelds Low, else Medium.
    public static GraphicsQualityController NewQualityController()
    {
        var presets = ScriptableObject.CreateInstance<GraphicsQualityPresetCollection>();
        presets.presets = new[]
        {
            Preset("Low", UpscalerType.Fsr1, UpscalerQuality.Performance, CharacterSelfShadowResolution.Disabled),
            Preset("Medium", UpscalerType.Fsr1, UpscalerQuality.Quality, CharacterSelfShadowResolution._1024),
            Preset("High", UpscalerType.None, UpscalerQuality.NativeAA, CharacterSelfShadowResolution._4096),
        };
        var rules = ScriptableObject.CreateInstance<GraphicsQualitySelectionRuleSet>();
        rules.presets = presets;
        rules.fallbackPreset = 1;
        rules.deviceTypes = new[]
        {
            new GraphicsQualitySelectionRuleSet.DeviceTypeQualityPair { deviceType = DeviceType.Desktop, preset = 2 },
            new GraphicsQualitySelectionRuleSet.DeviceTypeQualityPair { deviceType = DeviceType.Handheld, preset = 0 },
        };
        var go = new GameObject("GraphicsQuality");
        go.SetActive(false);
        GraphicsQualityController controller = go.AddComponent<GraphicsQualityController>();
        Desktop.Set(controller, "selectionRuleSet", rules);
        return controller;
    }

    static GraphicsQualityPresetCollection.Preset Preset(string name, UpscalerType upscaler, UpscalerQuality quality, CharacterSelfShadowResolution shadow)
    {
        var preset = new GraphicsQualityPresetCollection.Preset { name = name };
        preset.upscaler.upscaler = upscaler;
        preset.upscaler.quality = quality;
        preset.antiAliasing.mode = AntialiasingMode.SubpixelMorphologicalAntiAliasing;
        preset.characterSelfShadow.resolution = shadow;
        return preset;
    }
}
