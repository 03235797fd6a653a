/*
 * Applies bloom and tonemapping with color grading to the active camera color through one unsafe
 * render-graph pass, and adds no pass when neither effect is active. RecordRenderGraph reads the
 * volume stack, copies materials, volume components and texture handles into PassData, and, when
 * bloom is on, has SetupBloomPassParams allocate a chain of down and up textures. At execution
 * ExecutePass binds the prepass texture globally and runs RenderBloom to fill the bloom chain and
 * the uber material's bloom inputs. It then sets the color-grading inputs and blits camera color
 * through a temporary texture and back with the uber material. The pass owns three engine
 * materials, which Dispose destroys.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;
using GraphicsFormat = UnityEngine.Experimental.Rendering.GraphicsFormat;
using GraphicsFormatUsage = UnityEngine.Experimental.Rendering.GraphicsFormatUsage;

namespace Plugins.AnimeShader.Runtime
{
    public sealed class AnimeUberPostProcessingPass : ScriptableRenderPass, IDisposable
    {
        [Serializable]
        public class Settings
        {
            public bool enable = true;
            /// <summary>
            /// Checked together with the bloom volume and the camera's post-processing flag; false
            /// skips the whole bloom chain while tonemapping can still run.
            /// </summary>
            public bool enableBloom = true;
        }

        private class PassData
        {
            /// <summary>
            /// Per-frame handles, one per bloom level with index 0 the largest;
            /// SetupBloomPassParams clears and refills both lists so each holds bloomMipCount
            /// entries.
            /// </summary>
            public readonly List<TextureHandle> bloomMipDown = new();
            public readonly List<TextureHandle> bloomMipUp = new();
            public AnimeBloomVolume bloom;
            public bool bloomActive;
            public Material bloomMaterial;
            public int bloomMipCount;
            public TextureHandle cameraColorTexture;
            public ColorAdjustments colorAdjustments;
            public ColorLookup colorLookup;
            public Material coreBlitMaterial;
            public bool isAlphaOutputEnabled;

            /// <summary>
            /// Read only, and bound globally as _AnimePrepassRT before any blit.
            /// </summary>
            public TextureHandle prepassColorRT;

            /// <summary>
            /// Same descriptor as the camera color, so the uber material can read a copy while
            /// writing the camera color itself.
            /// </summary>
            public TextureHandle tempColorRT;

            public AnimeTonemappingVolume tonemapping;
            public bool tonemappingActive;

            public Material uberPostMaterial;

            /// <summary>
            /// True when the packed float HDR format can't be rendered to; the uber material gets
            /// it as _Bloom_RGBM to decode the 8-bit bloom texture.
            /// </summary>
            public bool useRGBM;
        }

        private static class Profiling
        {
            public static readonly ProfilingSampler Bloom = new("Bloom");
            public static readonly ProfilingSampler UberPost = new("UberPost");
            public static readonly ProfilingSampler Prefilter = new("Prefilter");
            public static readonly ProfilingSampler Downsample = new("Downsample");
            public static readonly ProfilingSampler Upsample = new("Upsample");
        }

        private static class ShaderIDs
        {
            public static readonly int _AnimePrepassRT = Shader.PropertyToID("_AnimePrepassRT");
            public static readonly int _Params = Shader.PropertyToID("_Params");
            public static readonly int _Bloom_Params = Shader.PropertyToID("_Bloom_Params");
            public static readonly int _Bloom_Texture = Shader.PropertyToID("_Bloom_Texture");
            public static readonly int _Bloom_RGBM = Shader.PropertyToID("_Bloom_RGBM");
            public static readonly int _BloomCharacterAreaIntensity = Shader.PropertyToID("_BloomCharacterAreaIntensity");
            public static readonly int _SourceTexLowMip = Shader.PropertyToID("_SourceTexLowMip");
            public static readonly int _BloomCharacterAreaThreshold = Shader.PropertyToID("_BloomCharacterAreaThreshold");
            public static readonly int _BloomCharacterAreaThresholdKnee = Shader.PropertyToID("_BloomCharacterAreaThresholdKnee");
            public static readonly int _Lut_Params = Shader.PropertyToID("_Lut_Params");
            public static readonly int _UserLut = Shader.PropertyToID("_UserLut");
            public static readonly int _UserLut_Params = Shader.PropertyToID("_UserLut_Params");
            public static readonly int _BloomCharacterAreaBloomEmitMultiplier = Shader.PropertyToID("_BloomCharacterAreaBloomEmitMultiplier");
            public static readonly int _BloomHSVModifier = Shader.PropertyToID("_BloomHSVModifier");

            public static readonly int _AnimeTonemappingNonCharacterAreaPreTonemapBrightnessMul =
                Shader.PropertyToID("_AnimeTonemappingNonCharacterAreaPreTonemapBrightnessMul");

            public static readonly int _AnimeTonemappingNonCharacterAreaRemove = Shader.PropertyToID("_AnimeTonemappingNonCharacterAreaRemove");

            public static readonly int _AnimeTonemappingCharacterAreaPreTonemapBrightnessMul =
                Shader.PropertyToID("_AnimeTonemappingCharacterAreaPreTonemapBrightnessMul");

            public static readonly int _AnimeTonemappingCharacterAreaRemove = Shader.PropertyToID("_AnimeTonemappingCharacterAreaRemove");
        }

        /// <summary>
        /// Texture names for up to this many levels are built once in the constructor, so recording
        /// a frame builds no strings.
        /// </summary>
        private const int MaxBloomMipCount = 16;
        private readonly string[] bloomMipDownNames = new string[MaxBloomMipCount];
        private readonly string[] bloomMipUpNames = new string[MaxBloomMipCount];
        private readonly Material bloomMaterial;
        private readonly Material coreBlitMaterial;

        private readonly GraphicsFormat defaultHDRFormat;
        private readonly Settings settings;
        private readonly Material uberPostMaterial;
        private readonly bool useRGBM;
        /// <summary>
        /// Width and height are overwritten from the active color texture on each record;
        /// SetupBloomPassParams sizes the bloom chain from it.
        /// </summary>
        private RenderTextureDescriptor cameraTargetDescriptor;

        /// <summary>
        /// Creates the three engine materials from the given shaders; this instance owns them until
        /// Dispose.
        /// </summary>
        public AnimeUberPostProcessingPass(Settings settings, AnimeRuntimeShaders runtimeShaders)
        {
            this.settings = settings;
            uberPostMaterial = CoreUtils.CreateEngineMaterial(runtimeShaders.UberPostPS);
            coreBlitMaterial = CoreUtils.CreateEngineMaterial(runtimeShaders.CoreBlitPS);
            bloomMaterial = CoreUtils.CreateEngineMaterial(runtimeShaders.BloomPS);

            // Prefers the packed 32-bit float format for bloom; otherwise falls back to 8-bit RGBA
            // (the sRGB variant in linear color space) and RGBM encoding.
            if (SystemInfo.IsFormatSupported(GraphicsFormat.B10G11R11_UFloatPack32, GraphicsFormatUsage.Render))
            {
                defaultHDRFormat = GraphicsFormat.B10G11R11_UFloatPack32;
                useRGBM = false;
            }
            else
            {
                defaultHDRFormat = QualitySettings.activeColorSpace == ColorSpace.Linear ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm;
                useRGBM = true;
            }

            for (var i = 0; i < MaxBloomMipCount; i++)
            {
                bloomMipDownNames[i] = $"_AnimeBloomMipDown{i}";
                bloomMipUpNames[i] = $"_AnimeBloomMipUp{i}";
            }
        }

        public void Dispose()
        {
            CoreUtils.Destroy(uberPostMaterial);
            CoreUtils.Destroy(coreBlitMaterial);
            CoreUtils.Destroy(bloomMaterial);
        }

        /// <summary>
        /// Stores the camera target descriptor that SetupBloomPassParams later uses as the base for
        /// bloom textures.
        /// </summary>
        public void Setup(in RenderingData renderingData)
        {
            cameraTargetDescriptor = renderingData.cameraData.cameraTargetDescriptor;
        }

        public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
        {
            var resourceData = frameData.Get<UniversalResourceData>();
            var universalCameraData = frameData.Get<UniversalCameraData>();
            var prepassData = frameData.Get<AnimePrepassData>();

            var volumeStack = VolumeManager.instance.stack;
            var bloom = volumeStack.GetComponent<AnimeBloomVolume>();
            var tonemapping = volumeStack.GetComponent<AnimeTonemappingVolume>();
            var colorLookup = volumeStack.GetComponent<ColorLookup>();
            var colorAdjustments = volumeStack.GetComponent<ColorAdjustments>();

            // Bloom needs the volume, the bloom setting and camera post-processing all enabled;
            // tonemapping needs only the volume and camera post-processing.
            var bloomActive = bloom.IsActive() && settings.enableBloom && universalCameraData.postProcessEnabled;
            var tonemappingActive = tonemapping.IsActive() && universalCameraData.postProcessEnabled;
            var effectActive = bloomActive || tonemappingActive;
            // Returning here adds no pass, so the camera color is left untouched this frame.
            if (!effectActive)
                return;

            using var builder = renderGraph.AddUnsafePass<PassData>(nameof(AnimeUberPostProcessingPass), out var passData);

            var source = resourceData.activeColorTexture;
            // Sizing follows the actual active color texture rather than the stored camera
            // descriptor.
            var desc = source.GetDescriptor(renderGraph);
            cameraTargetDescriptor.width = desc.width;
            cameraTargetDescriptor.height = desc.height;

            passData.useRGBM = useRGBM;
            passData.isAlphaOutputEnabled = universalCameraData.isAlphaOutputEnabled;

            passData.cameraColorTexture = resourceData.activeColorTexture;
            // ReadWrite because the final uber blit writes the result back into this texture.
            builder.UseTexture(ref passData.cameraColorTexture, AccessFlags.ReadWrite);

            passData.prepassColorRT = prepassData.colorRT;
            builder.UseTexture(ref passData.prepassColorRT, AccessFlags.Read);

            passData.tempColorRT = renderGraph.CreateTexture(in desc);
            builder.UseTexture(ref passData.tempColorRT, AccessFlags.ReadWrite);

            passData.tonemappingActive = tonemappingActive;
            passData.uberPostMaterial = uberPostMaterial;
            passData.coreBlitMaterial = coreBlitMaterial;
            passData.bloomMaterial = bloomMaterial;
            passData.bloomActive = bloomActive;
            passData.bloom = bloom;
            passData.tonemapping = tonemapping;
            passData.colorLookup = colorLookup;
            passData.colorAdjustments = colorAdjustments;

            if (bloomActive)
                SetupBloomPassParams(bloom, passData, builder, renderGraph);

            // Needed because ExecutePass and RenderBloom set global textures (_AnimePrepassRT,
            // _SourceTexLowMip, _Bloom_Texture).
            builder.AllowGlobalStateModification(true);

            builder.SetRenderFunc<PassData>((data, context) => ExecutePass(data, context));
        }

        private void SetupBloomPassParams(AnimeBloomVolume bloom, PassData passData, IUnsafeRenderGraphBuilder builder, RenderGraph renderGraph)
        {
            // Removes depth and MSAA and applies size and format; baseDesc is a struct passed by
            // value, so cameraTargetDescriptor itself is unchanged.
            RenderTextureDescriptor GetDescriptor(RenderTextureDescriptor baseDesc, int width, int height, GraphicsFormat graphicsFormat)
            {
                baseDesc.depthBufferBits = 0;
                baseDesc.msaaSamples = 1;
                baseDesc.width = width;
                baseDesc.height = height;
                baseDesc.graphicsFormat = graphicsFormat;
                return baseDesc;
            }

            int targetWidth;
            int targetHeight;
            // A fixed height keeps the camera aspect for width, capped at the largest texture
            // size: 1920x1080 with height 540 gives width 960.
            if (bloom.renderTextureOverrideToFixedHeight.overrideState)
            {
                targetHeight = bloom.renderTextureOverrideToFixedHeight.value;
                targetWidth = (int)Mathf.Min(SystemInfo.maxTextureSize, targetHeight * ((float)cameraTargetDescriptor.width / cameraTargetDescriptor.height));
            }
            else
            {
                // Without the override bloom starts at half resolution: 1920x1080 gives 960x540.
                targetWidth = cameraTargetDescriptor.width >> 1;
                targetHeight = cameraTargetDescriptor.height >> 1;
            }

            // Levels are floor(log2(larger side) - 1), clamped to 1..maxIterations: for 960, log2
            // is about 9.91, minus 1 floors to 8, so maxIterations 6 yields 6.
            var maxMipCount = Mathf.Clamp(Mathf.FloorToInt(Mathf.Log(Mathf.Max(targetWidth, targetHeight), 2) - 1), 1, bloom.maxIterations.value);
            passData.bloomMipCount = maxMipCount;
            passData.bloomMipDown.Clear();
            passData.bloomMipUp.Clear();

            var desc = GetDescriptor(cameraTargetDescriptor, targetWidth, targetHeight, defaultHDRFormat);
            // Each level gets a down and an up texture of the same size, then halves with a floor
            // of 1: 960x540, 480x270, 240x135, 120x67.
            for (var i = 0; i < maxMipCount; i++)
            {
                var textureDesc = new TextureDesc(desc.width, desc.height, false, false)
                {
                    colorFormat = desc.graphicsFormat,
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp
                };
                textureDesc.name = bloomMipDownNames[i];
                var mipDown = renderGraph.CreateTexture(textureDesc);
                builder.UseTexture(ref mipDown, AccessFlags.ReadWrite);
                passData.bloomMipDown.Add(mipDown);

                textureDesc.name = bloomMipUpNames[i];
                var mipUp = renderGraph.CreateTexture(textureDesc);
                builder.UseTexture(ref mipUp, AccessFlags.ReadWrite);
                passData.bloomMipUp.Add(mipUp);

                desc.width = Mathf.Max(1, desc.width >> 1);
                desc.height = Mathf.Max(1, desc.height >> 1);
            }
        }

        /// <summary>
        /// Writes LUT, exposure and tonemapping inputs to the uber material; it runs each execution
        /// because tonemapping and grading share that shader.
        /// </summary>
        private static void SetupColorGrading(PassData data)
        {
            var material = data.uberPostMaterial;
            var tonemapping = data.tonemapping;
            var colorAdjustments = data.colorAdjustments;
            var colorLookup = data.colorLookup;
            var bloom = data.bloom;

            // Post exposure is in stops, so a value of 1 becomes a multiplier of 2.
            var postExposure = Mathf.Pow(2f, colorAdjustments.postExposure.value);
            // Describes a 1024x32 lookup strip as reciprocal width, reciprocal height and height
            // minus one, with the exposure multiplier in w.
            material.SetVector(ShaderIDs._Lut_Params, new Vector4(1.0f / 1024, 1.0f / 32, 32 - 1.0f, postExposure));

            material.SetTexture(ShaderIDs._UserLut, colorLookup.texture.value);
            // Zero when the lookup is inactive; otherwise the user texture's reciprocal size,
            // height minus one and contribution, the same layout as _Lut_Params.
            material.SetVector(ShaderIDs._UserLut_Params, !colorLookup.IsActive()
                ? Vector4.zero
                : new Vector4(1.0f / colorLookup.texture.value.width, 1.0f / colorLookup.texture.value.height, colorLookup.texture.value.height - 1.0f,
                    colorLookup.contribution.value)
            );

            // Only enables a keyword; stale ones from earlier frames are cleared by the
            // shaderKeywords reset in ExecutePass, and modes not listed enable none.
            switch (tonemapping.mode.value)
            {
                case TonemappingMode.Neutral:
                    material.EnableKeyword("_TONEMAP_NEUTRAL");
                    break;
                case TonemappingMode.ACES:
                    material.EnableKeyword("_TONEMAP_ACES");
                    break;
                case TonemappingMode.HybridACES:
                    material.EnableKeyword("_TONEMAP_ANIME_HYBRID_ACES");
                    break;
            }

            // Remove is one minus the applied share: applyToCharacter 1 with intensity 0.75 gives
            // 0.25.
            material.SetFloat(ShaderIDs._AnimeTonemappingCharacterAreaRemove, 1f - tonemapping.applyToCharacter.value * tonemapping.intensity.value);
            // Reads the bloom volume's character brightness even when bloom is inactive, since
            // this always runs.
            material.SetFloat(ShaderIDs._AnimeTonemappingCharacterAreaPreTonemapBrightnessMul,
                tonemapping.brightnessMulForCharacter.value * bloom.characterPreTonemapBrightness.value);
            material.SetFloat(ShaderIDs._AnimeTonemappingNonCharacterAreaRemove, 1f - tonemapping.applyToNonCharacter.value * tonemapping.intensity.value);
            material.SetFloat(ShaderIDs._AnimeTonemappingNonCharacterAreaPreTonemapBrightnessMul, tonemapping.brightnessMulForNonCharacter.value);
        }

        private static void ExecutePass(PassData data, UnsafeGraphContext renderGraphContext)
        {
            // Setup global resources
            renderGraphContext.cmd.SetGlobalTexture(ShaderIDs._AnimePrepassRT, data.prepassColorRT);

            // Execute rendering
            var nativeCmd = CommandBufferHelpers.GetNativeCommandBuffer(renderGraphContext.cmd);
            // Clearing all keywords must come before RenderBloom and SetupColorGrading, which
            // enable the bloom and tonemap keywords again for this frame.
            data.uberPostMaterial.shaderKeywords = null;
            CoreUtils.SetKeyword(data.uberPostMaterial, "_ENABLE_ALPHA_OUTPUT", data.isAlphaOutputEnabled);

            // Bloom runs first so the bloom texture and bloom parameters are set before the uber
            // blit samples them.
            if (data.bloomActive)
                RenderBloom(data, nativeCmd);

            SetupColorGrading(data); // color grading and tonemapping are combined into the same shader so always setup
            using (new ProfilingScope(nativeCmd, Profiling.UberPost))
            {
                // Copies camera color into the temporary texture with the core blit material, so
                // the uber pass below reads the copy and writes back into camera color without
                // sampling its own target.
                Blitter.BlitCameraTexture(nativeCmd, data.cameraColorTexture, data.tempColorRT, RenderBufferLoadAction.DontCare,
                    RenderBufferStoreAction.Store,
                    data.coreBlitMaterial,
                    0);
                Blitter.BlitCameraTexture(nativeCmd, data.tempColorRT, data.cameraColorTexture, RenderBufferLoadAction.DontCare,
                    RenderBufferStoreAction.Store,
                    data.uberPostMaterial,
                    0);
            }
        }

        /// <summary>
        /// Builds the bloom pyramid with bloom material passes 0 to 3, then writes the bloom inputs
        /// the uber material reads.
        /// </summary>
        private static void RenderBloom(PassData data, CommandBuffer nativeCmd)
        {
            using var bloomProfiling = new ProfilingScope(nativeCmd, Profiling.Bloom);

            var clamp = data.bloom.clamp.value;
            // Threshold is converted from gamma to linear, and the knee is half of it: a linear
            // threshold of 0.8 gives a knee of 0.4.
            var threshold = Mathf.GammaToLinearSpace(data.bloom.threshold.value);
            var thresholdKnee = threshold * 0.5f;
            // Maps scatter from 0..1 onto 0.05..0.95: 0.7 becomes 0.05 + 0.9 * 0.7 = 0.68.
            var scatter = Mathf.Lerp(0.05f, 0.95f, data.bloom.scatter.value);
            var bloomMaterial = data.bloomMaterial;
            bloomMaterial.SetVector(ShaderIDs._Params, new Vector4(scatter, clamp, threshold, thresholdKnee));

            // The character-area threshold falls back to the global threshold when its override is
            // unset.
            var charAreaThreshold = Mathf.GammaToLinearSpace(data.bloom.characterAreaOverrideThreshold.overrideState
                ? data.bloom.characterAreaOverrideThreshold.value
                : data.bloom.threshold.value);
            var charAreaThresholdKnee = charAreaThreshold * 0.5f;
            bloomMaterial.SetFloat(ShaderIDs._BloomCharacterAreaThreshold, charAreaThreshold);
            bloomMaterial.SetFloat(ShaderIDs._BloomCharacterAreaThresholdKnee, charAreaThresholdKnee);
            bloomMaterial.SetFloat(ShaderIDs._BloomCharacterAreaBloomEmitMultiplier, data.bloom.characterAreaBloomEmitMultiplier.value);
            // Packs hue offset, saturation boost, value multiply and the character-only flag into
            // x, y, z and w.
            var hsvMod = new Vector4(data.bloom.hueOffset.value, data.bloom.saturationBoost.value, data.bloom.valueMultiply.value, data.bloom.applyHSVToCharAreaOnly.value);
            bloomMaterial.SetVector(ShaderIDs._BloomHSVModifier, hsvMod);

            using (new ProfilingScope(nativeCmd, Profiling.Prefilter))
            {
                // Prefilter pass 0 reads full-size camera color into the first and largest down
                // level.
                Blitter.BlitCameraTexture(nativeCmd, data.cameraColorTexture, data.bloomMipDown[0], RenderBufferLoadAction.DontCare,
                    RenderBufferStoreAction.Store,
                    bloomMaterial, 0);
            }

            using (new ProfilingScope(nativeCmd, Profiling.Downsample))
            {
                var lastDown = data.bloomMipDown[0];
                // Each level takes two blits: pass 1 reads the previous down level into up[i] as
                // scratch, then pass 2 writes it into down[i]; with one level the loop is skipped.
                for (var i = 1; i < data.bloomMipCount; i++)
                {
                    Blitter.BlitCameraTexture(nativeCmd, lastDown, data.bloomMipUp[i], RenderBufferLoadAction.DontCare,
                        RenderBufferStoreAction.Store, bloomMaterial, 1);

                    Blitter.BlitCameraTexture(nativeCmd, data.bloomMipUp[i], data.bloomMipDown[i], RenderBufferLoadAction.DontCare,
                        RenderBufferStoreAction.Store,
                        bloomMaterial, 2);

                    lastDown = data.bloomMipDown[i];
                }
            }

            using (new ProfilingScope(nativeCmd, Profiling.Upsample))
            {
                // Walks from the second-smallest level up to 0; the first step takes its low mip
                // from down[count-1] because up[count-1] holds only downsample scratch, so for
                // four levels the low mips are down[3], up[2], up[1].
                for (var i = data.bloomMipCount - 2; i >= 0; i--)
                {
                    var lowMip = i == data.bloomMipCount - 2 ? data.bloomMipDown[i + 1] : data.bloomMipUp[i + 1];
                    var highMip = data.bloomMipDown[i];
                    var dst = data.bloomMipUp[i];

                    // Pass 3 combines the global low mip with highMip and writes the result into
                    // up[i].
                    nativeCmd.SetGlobalTexture(ShaderIDs._SourceTexLowMip, lowMip);
                    Blitter.BlitCameraTexture(nativeCmd, highMip, dst, RenderBufferLoadAction.DontCare, RenderBufferStoreAction.Store, bloomMaterial, 3);
                }
            }

            // Dividing the tint by its luminance keeps only its hue: (2,2,2) has luminance 2 and
            // becomes (1,1,1), while a black tint becomes white.
            var tintColor = data.bloom.tint.value.linear;
            var luma = ColorUtils.Luminance(tintColor);
            tintColor = luma > 0f ? tintColor * (1f / luma) : Color.white;
            var bloomParams = new Vector4(data.bloom.intensity.value, tintColor.r, tintColor.g, tintColor.b);
            data.uberPostMaterial.SetVector(ShaderIDs._Bloom_Params, bloomParams);
            data.uberPostMaterial.SetFloat(ShaderIDs._Bloom_RGBM, data.useRGBM ? 1f : 0f);
            // The character-area intensity falls back to the global intensity when its override is
            // unset.
            data.uberPostMaterial.SetFloat(ShaderIDs._BloomCharacterAreaIntensity,
                data.bloom.characterAreaOverrideIntensity.overrideState ? data.bloom.characterAreaOverrideIntensity.value : data.bloom.intensity.value);

            // up[0] holds the fully upsampled result and is bound globally for the uber blit.
            nativeCmd.SetGlobalTexture(ShaderIDs._Bloom_Texture, data.bloomMipUp[0]);
            data.uberPostMaterial.EnableKeyword("_BLOOM_LQ");

            CoreUtils.SetKeyword(data.uberPostMaterial, "_ENABLE_ALPHA_OUTPUT", data.isAlphaOutputEnabled);
        }
    }
}
