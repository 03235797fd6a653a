/*
 * An editable asset holding the ordered list of quality presets that GraphicsQualityController
 * indexes into. Each preset bundles upscaler, anti-aliasing and character self-shadow settings. A
 * new asset starts with one default preset, so index 0 is valid until the list is edited.
 */
using System;
using Plugins.AnimeShader.Runtime;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Plugins.Graphics.Controllers
{
    [CreateAssetMenu(fileName = "GraphicsQualityPresetCollection",
        menuName = "Configs/GraphicsQuality/PresetCollection")]
    public class GraphicsQualityPresetCollection : ScriptableObject
    {
        /// <summary>
        /// Array position is the preset index used by selection rules, the debug ID field and the
        /// dropdown. Reordering the array changes which preset each rule selects.
        /// </summary>
        public Preset[] presets = { new Preset() };

        [Serializable]
        public class Preset
        {
            public string name = "Medium";
            public UpscalerSettings upscaler = new UpscalerSettings();
            public AntiAliasingSettings antiAliasing = new AntiAliasingSettings();
            public CharacterSelfShadowShadowSettings characterSelfShadow = new CharacterSelfShadowShadowSettings();
        }

        [Serializable]
        public class UpscalerSettings
        {
            // Upscaler type should usually be set depends on the RenderPipelineAsset the user uses.
            public UpscalerType upscaler;

            /// <summary>
            /// Only affects render scale when the upscaler is Fsr1. Other upscaler types keep
            /// native scale.
            /// </summary>
            public UpscalerQuality quality = UpscalerQuality.Balanced;

            // For some upscalers that are sharpening protective, sharpen the image must be disabled.
            public bool sharpen = true;

            public bool sgsr1EdgeDirection = true;
        }

        [Serializable]
        public class AntiAliasingSettings
        {
            public AntialiasingMode mode;

            public AntialiasingQuality quality = AntialiasingQuality.High;
        }

        [Serializable]
        public class CharacterSelfShadowShadowSettings
        {
            /// <summary>
            /// Disabled switches the character self-shadow off. Any other value's underlying number
            /// becomes the shadow map size.
            /// </summary>
            public CharacterSelfShadowResolution resolution = CharacterSelfShadowResolution._2048;
            public bool softShadows = true;
        }
    }
}
