using System;
using Plugins.AnimeShader.Runtime;
using Plugins.Graphics.Controllers;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

// The graphics both apps start with (JOBS.md J65, J66, J71): the project's URP asset, whose renderer holds the
// AnimeRendererFeature, the pipeline's anime shaders and debug-menu resources, and the character scenes' GraphicsQualityController with
// its rule set and presets.
public static class ProjectGraphics
{
    // Project settings: the URP asset and its renderer with the anime feature; the pipeline's settings.
    public static void UsePipeline()
    {
        var rendererData = ScriptableObject.CreateInstance<UniversalRendererData>();
        rendererData.rendererFeatures.Add(ScriptableObject.CreateInstance<AnimeRendererFeature>());
        GraphicsSettings.defaultRenderPipeline = UniversalRenderPipelineAsset.Create(rendererData);

        // The anime feature's post-processing shaders (J66), by the names their ResourcePath attributes give.
        UnityEngine.StandIn.Assets.Register("AnimeRuntimeShaders", new AnimeRuntimeShaders
        {
            UberPostPS = Shader.Find("Plugins/AnimeShader/Shaders/PostProcessing/AnimeUberPost.shader"),
            CoreBlitPS = Shader.Find("Hidden/Universal/CoreBlit"),
            BloomPS = Shader.Find("Plugins/AnimeShader/Shaders/PostProcessing/AnimeBloom.shader"),
            PostProcessLightPS = Shader.Find("Plugins/AnimeShader/Shaders/PostProcessing/AnimePostProcessLight.shader"),
        });

        // The Rendering Debugger's quality menu (J71): its resources with the plainest menu prefab, one canvas (the
        // project's types are internal: found by name).
        GameObject prefab = UnityEngine.StandIn.Player.NewAsset("[QualitySettingsDebugMenu]");
        Type menuType = typeof(GraphicsQualityController).Assembly.GetType("Plugins.DebugUtils.Graphics.QualitySettingsDebugMenu");
        Component menu = prefab.AddComponent(menuType);
        Desktop.Set(menu, "canvas", prefab.AddComponent<Canvas>());
        Desktop.Set(menu, "subCanvasPrefabs", new Canvas[0]);
        object resources = Activator.CreateInstance(menuType.Assembly.GetType("Plugins.DebugUtils.Graphics.QualitySettingsDebugResources"), true);
        Desktop.Set(resources, "debugMenuPrefab", menu);
        UnityEngine.StandIn.Assets.Register("QualitySettingsDebugResources", resources);
    }

    // The controller on each app root of a character scene, beside the cameras it configures: woken when the app
    // configurator picks the root, it takes the scene's main camera. Three presets; desktops get High, handhelds Low,
    // else Medium.
    public static void AddQualityControllers(params GameObject[] appRoots)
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
        foreach (GameObject root in appRoots)
        {
            Desktop.Set(root.AddComponent<GraphicsQualityController>(), "selectionRuleSet", rules);
        }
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
