/*
 * Chooses a graphics quality preset for the current device and applies it to the Universal Render
 * Pipeline and the main camera. Start caches the main camera and asks the rule set for an index,
 * checking device model, then device type, then graphics device name, then a fallback. A negative
 * index counts from the end, and the result is clamped into range. ApplyPreset writes upscaling to
 * the active pipeline asset, anti-aliasing to the camera's additional data, and self-shadow
 * settings to the anime renderer feature on that camera's renderer. The controller publishes
 * itself for TryGetInstance only after its first preset is applied, so callers always see a valid
 * current preset.
 */
using System;
using JetBrains.Annotations;
using Plugins.AnimeShader.Runtime;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UpscalingFilterSelection = UnityEngine.Rendering.Universal.UpscalingFilterSelection;

namespace Plugins.Graphics.Controllers
{
    // GraphicsSelectionRuleSet is used to select the initial graphics quality preset for the device.
    // You must select a preset;
    // otherwise, no configuration will be applied, and the project will rely on runtime builder settings in Unity Editor.
    public sealed class GraphicsQualityController : MonoBehaviour
    {
        /// <summary>
        /// Set at the end of Start and cleared only by that same object's OnDestroy. If several
        /// controllers start, the last one to run Start is the registered one.
        /// </summary>
        [CanBeNull] private static GraphicsQualityController instance;
        [SerializeField] private GraphicsQualitySelectionRuleSet selectionRuleSet;
        /// <summary>
        /// Cached in Start before the first preset is applied. The anti-aliasing and self-shadow
        /// steps read their camera data from this camera.
        /// </summary>
        private Camera mainCamera;

        /// <summary>
        /// -1 means no preset has been applied yet. Because it differs from every valid index, the
        /// first ApplyPreset call always gets past the unchanged-index check.
        /// </summary>
        public int CurrentPresetIndex { get; private set; } = -1;
        private GraphicsQualityPresetCollection PresetCollection => selectionRuleSet.presets;
        public int PresetCount => PresetCollection.presets.Length;
        public ReadOnlySpan<GraphicsQualityPresetCollection.Preset> Presets => PresetCollection.presets;

        private void Start()
        {
            mainCamera = Camera.main;
            // With no main camera the controller never registers. TryGetInstance keeps failing, so
            // the debug panel and the dropdown stay in their no-controller state.
            if (mainCamera == null)
            {
                Debug.LogWarning("GraphicsQualityController could not get initialized: main camera not found.");
                return;
            }

            var presetIndex = SelectQualityPreset(selectionRuleSet);
            // Negative indices count from the end: with 4 presets, -1 becomes 3 and -2 becomes 2.
            // Values still out of range are clamped by the next line, so -6 (→ -2) becomes 0 and 7
            // becomes 3.
            if (presetIndex < 0)
            {
                presetIndex = PresetCollection.presets.Length + presetIndex;
            }

            presetIndex = math.clamp(presetIndex, 0, PresetCollection.presets.Length - 1);
            ApplyPreset(presetIndex);
            // Registration happens after ApplyPreset, so CurrentPresetIndex is valid for every
            // caller that gets the instance.
            instance = this;
        }

        private void OnDestroy()
        {
            // Only the registered object clears the slot. Destroying a second, unregistered
            // controller leaves the live one registered.
            if (ReferenceEquals(instance, this))
            {
                instance = null;
            }
        }

        /// <summary>
        /// Rule lists are checked in a fixed priority, and within each list the first matching
        /// entry wins. The returned index is not range-checked here; Start wraps negative values
        /// and clamps the result.
        /// </summary>
        private static int SelectQualityPreset(GraphicsQualitySelectionRuleSet ruleSet)
        {
            // raw system info
            var deviceModel = SystemInfo.deviceModel;
            var deviceType = SystemInfo.deviceType;
            var graphicsDeviceName = SystemInfo.graphicsDeviceName;
            
            Debug.Log($"GraphicsQualitySelectionRuleSet: selecting a quality preset for {deviceType} device '{deviceModel}' with graphics device name '{graphicsDeviceName}'.");

            // check model string
            if (TryGetQualityFromQualityPair(ruleSet.deviceModels, deviceModel, out var preset))
            {
                return preset;
            }
            
            // check device type
            foreach (var v in ruleSet.deviceTypes)
            {
                if (!v.Matches(deviceType))
                {
                    continue;
                }

                Debug.Log($"GraphicsQualitySelectionRuleSet: matched device type {deviceType}.");
                return v.preset;
            }

            // check graphics device name string
            if (TryGetQualityFromQualityPair(ruleSet.graphicsDevices, graphicsDeviceName, out preset))
            {
                return preset;
            }
            
            // if nothing matched
            Debug.Log($"GraphicsQualitySelectionRuleSet: device hasn't matched with anything. Selecting the fallback preset.");
            return ruleSet.fallbackPreset;
        }

        public GraphicsQualityPresetCollection.Preset GetCurrentPreset()
        {
            // Valid only after a preset has been applied. While CurrentPresetIndex is still -1,
            // the array access throws.
            return GetPreset(CurrentPresetIndex);
        }

        public GraphicsQualityPresetCollection.Preset GetPreset(int presetIndex)
        {
            return PresetCollection.presets[presetIndex];
        }

        public static bool TryGetInstance(out GraphicsQualityController controller)
        {
            controller = instance;
            return controller != null;
        }

        public void ApplyPreset(int presetIndex)
        {
            // Reapplying the current index is a no-op, so repeated writes from the UI neither
            // rewrite settings nor log.
            if (CurrentPresetIndex == presetIndex)
            {
                return;
            }

            // Indices are not wrapped here the way they are in Start. The index must already lie
            // in 0..PresetCount-1.
            if (presetIndex < 0 || presetIndex >= PresetCollection.presets.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(presetIndex), "Preset index is out of range.");
            }

            CurrentPresetIndex = presetIndex;
            var preset = PresetCollection.presets[presetIndex];

            // Each step returns silently when its target is missing: no URP asset, no camera data,
            // no matching renderer data, or no anime feature.
            ApplyUpscalerSettings(preset.upscaler);
            ApplyAntiAliasingSettings(preset.antiAliasing);
            ApplyAnimeRenderingSettings(preset.characterSelfShadow);

            Debug.Log($"GraphicsQualityController: selected preset {preset.name}.");
        }

        private void ApplyUpscalerSettings(GraphicsQualityPresetCollection.UpscalerSettings upscalerSettings)
        {
            var upscalerType = upscalerSettings.upscaler;
            ApplyUpscalerSettings_BuiltIn(upscalerSettings, ref upscalerType);
        }

        private static void ApplyUpscalerSettings_BuiltIn(
            GraphicsQualityPresetCollection.UpscalerSettings upscalerSettings, ref UpscalerType upscalerType)
        {
            // The values are written to the active URP asset itself, so they affect everything
            // that renders with that asset.
            var scriptableRenderPipelineAsset = UniversalRenderPipeline.asset;
            if (scriptableRenderPipelineAsset == null)
            {
                return;
            }

            // Only Fsr1 selects FSR. Every other upscaler type uses Auto at native scale, and then
            // the quality setting is ignored.
            var selectedFilter = upscalerType == UpscalerType.Fsr1
                ? UpscalingFilterSelection.FSR
                : UpscalingFilterSelection.Auto;
            scriptableRenderPipelineAsset.upscalingFilter = selectedFilter;
            var scaleFactor = selectedFilter == UpscalingFilterSelection.Auto
                ? 1.0f
                : GetScaleFactor(upscalerSettings.quality);
            // Render scale is the reciprocal of the factor. Balanced (1.7) gives about 0.588 and
            // Performance (2.0) gives 0.5, while Auto stays at 1.0.
            scriptableRenderPipelineAsset.renderScale = 1.0f / scaleFactor;
            scriptableRenderPipelineAsset.fsrOverrideSharpness = true;
            // The FSR sharpness override is turned on for every preset: 0.92 when sharpening is
            // on, 0 when it is off.
            scriptableRenderPipelineAsset.fsrSharpness = upscalerSettings.sharpen ? 0.92f : 0.0f;
        }

        private void ApplyAntiAliasingSettings(GraphicsQualityPresetCollection.AntiAliasingSettings antiAliasing)
        {
            if (!mainCamera.TryGetComponent<UniversalAdditionalCameraData>(out var additionalCameraData))
            {
                return;
            }

            additionalCameraData.antialiasing = antiAliasing.mode;
            additionalCameraData.antialiasingQuality = antiAliasing.quality;
        }

        private void ApplyAnimeRenderingSettings(
            GraphicsQualityPresetCollection.CharacterSelfShadowShadowSettings selfShadowSettings
        )
        {
            if (!mainCamera.TryGetComponent<UniversalAdditionalCameraData>(out var additionalCameraData))
            {
                return;
            }

            // Self-shadow settings live on the renderer data, not on the camera, so the camera's
            // live renderer is first mapped back to its data asset.
            if (!TryFindRendererData(additionalCameraData.scriptableRenderer, out var rendererData))
            {
                return;
            }

            if (!rendererData.TryGetRendererFeature<AnimeRendererFeature>(out var animeRenderer))
            {
                return;
            }

            var charSelfShadow = animeRenderer.settings.charSelfShadow;
            // A Disabled resolution only switches the self-shadow off. The map size and softness
            // from the previous preset stay as they were.
            charSelfShadow.enable = selfShadowSettings.resolution != CharacterSelfShadowResolution.Disabled;

            if (selfShadowSettings.resolution == CharacterSelfShadowResolution.Disabled)
            {
                return;
            }

            // The enum's underlying value is written directly as the shadow map size.
            charSelfShadow.shadowMapSize = (int)selfShadowSettings.resolution;
            charSelfShadow.useSoftShadow = selfShadowSettings.softShadows;
        }

        /// <summary>
        /// Treats renderers and rendererDataList as parallel arrays. The position at which the
        /// renderer is found by reference is used to read the data list. Returns false when there
        /// is no URP asset, when the renderer isn't found, or when the data list is shorter than
        /// that position.
        /// </summary>
        private static bool TryFindRendererData(ScriptableRenderer scriptableRenderer,
            out ScriptableRendererData rendererData)
        {
            var pipelineAsset = UniversalRenderPipeline.asset;
            if (pipelineAsset != null)
            {
                for (var i = 0; i < pipelineAsset.renderers.Length; i++)
                {
                    if (!ReferenceEquals(pipelineAsset.renderers[i], scriptableRenderer))
                    {
                        continue;
                    }

                    if (i >= pipelineAsset.rendererDataList.Length)
                    {
                        break;
                    }

                    rendererData = pipelineAsset.rendererDataList[i];
                    return true;
                }
            }

            rendererData = null;
            return false;
        }

        private static float GetScaleFactor(UpscalerQuality qualityMode)
        {
            // Each factor divides the output resolution to give the render scale. Any unlisted
            // quality falls back to 1.0, which is native scale.
            return qualityMode switch
            {
                UpscalerQuality.NativeAA => 1.0f,
                UpscalerQuality.UltraQuality => 1.2f,
                UpscalerQuality.Quality => 1.5f,
                UpscalerQuality.Balanced => 1.7f,
                UpscalerQuality.Performance => 2.0f,
                UpscalerQuality.UltraPerformance => 3.0f,
                _ => 1.0f
            };
        }

        /// <summary>
        /// Linear scan in which the first pair whose Matches succeeds wins. On no match, preset is
        /// set to 0, which is also a valid index, so callers must check the return value.
        /// </summary>
        internal static bool TryGetQualityFromQualityPair(
            ReadOnlySpan<GraphicsQualitySelectionRuleSet.QualityPair> qualityPairs, string nameToCheck,
            out int preset)
        {
            foreach (var pair in qualityPairs)
            {
                if (!pair.Matches(nameToCheck))
                {
                    continue;
                }

                Debug.Log($"GraphicsQualitySelectionRuleSet: name '{nameToCheck}' matched '{pair.name}' ({pair.ruleType}).");
                preset = pair.preset;
                return true;
            }

            preset = 0;
            return false;
        }
    }
}
