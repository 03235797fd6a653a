using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace Plugins.AnimeShader.Runtime
{
    // Owns the anime passes and the registry of characters they render
    public class AnimeRendererFeature : ScriptableRendererFeature
    {
        [Serializable]
        public class CharSelfShadowSettings
        {
            public bool enable = true;
            public int shadowMapSize = 2048;
            public bool useSoftShadow = true;
        }

        [Serializable]
        public class Settings
        {
            public CharSelfShadowSettings charSelfShadow = new();
            public AnimeUberPostProcessingPass.Settings uberPostProcessing = new();
        }

        // renders the character-area mask the uber post pass reads as _AnimePrepassRT
        private class AnimePrepass : ScriptableRenderPass
        {
            private const string MaskPassName = "AnimePrepass";

            private class PassData
            {
                public readonly List<Renderer> renderers = new();
                public TextureHandle colorRT;
            }

            public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
            {
                var resourceData = frameData.Get<UniversalResourceData>();
                var prepassData = frameData.Create<AnimePrepassData>();

                var desc = resourceData.activeColorTexture.GetDescriptor(renderGraph);
                desc.name = "_AnimePrepassRT";
                desc.colorFormat = GraphicsFormat.R8_UNorm;
                desc.msaaSamples = MSAASamples.None;
                prepassData.colorRT = renderGraph.CreateTexture(in desc);

                using var builder = renderGraph.AddUnsafePass<PassData>(nameof(AnimePrepass), out var passData);
                passData.colorRT = prepassData.colorRT;
                builder.UseTexture(ref passData.colorRT, AccessFlags.Write);
                CollectRenderers(passData.renderers);

                builder.AllowPassCulling(false);
                builder.SetRenderFunc<PassData>((data, context) =>
                {
                    context.cmd.SetRenderTarget(data.colorRT);
                    context.cmd.ClearRenderTarget(false, true, Color.clear);
                    DrawRenderers(context.cmd, data.renderers, MaskPassName);
                });
            }
        }

        private static readonly AnimeCharacterContainer characters = new();

        public Settings settings = new();

        private AnimeCharSelfShadowPass charSelfShadowPass;
        private AnimePrepass prepass;
        private AnimeUberPostProcessingPass uberPostProcessingPass;
        private AnimeTearDownPass tearDownPass;

        internal static List<AnimePerCharacterRenderController> Characters => characters.characterList;

        // called every frame by each character, so adding is idempotent
        public static void AddCharIfNotExist(AnimePerCharacterRenderController controller)
        {
            characters.Add(controller);
        }

        public static void Remove(AnimePerCharacterRenderController controller)
        {
            characters.Remove(controller);
        }

        public override void Create()
        {
            charSelfShadowPass = new AnimeCharSelfShadowPass(settings.charSelfShadow) { renderPassEvent = RenderPassEvent.BeforeRenderingOpaques };
            prepass = new AnimePrepass { renderPassEvent = RenderPassEvent.BeforeRenderingPostProcessing };
            tearDownPass = new AnimeTearDownPass { renderPassEvent = RenderPassEvent.AfterRendering };

            uberPostProcessingPass?.Dispose();
            uberPostProcessingPass = null;
            if (GraphicsSettings.TryGetRenderPipelineSettings<AnimeRuntimeShaders>(out var runtimeShaders))
            {
                uberPostProcessingPass = new AnimeUberPostProcessingPass(settings.uberPostProcessing, runtimeShaders)
                {
                    renderPassEvent = RenderPassEvent.BeforeRenderingPostProcessing
                };
            }
        }

        public override void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData)
        {
            if (settings.charSelfShadow.enable)
            {
                renderer.EnqueuePass(charSelfShadowPass);
            }

            if (uberPostProcessingPass != null && settings.uberPostProcessing.enable)
            {
                renderer.EnqueuePass(prepass);
                renderer.EnqueuePass(uberPostProcessingPass);
            }

            renderer.EnqueuePass(tearDownPass);
        }

        public override void SetupRenderPasses(ScriptableRenderer renderer, in RenderingData renderingData)
        {
            uberPostProcessingPass?.Setup(in renderingData);
        }

        protected override void Dispose(bool disposing)
        {
            uberPostProcessingPass?.Dispose();
            uberPostProcessingPass = null;
        }

        internal static void CollectRenderers(List<Renderer> renderers)
        {
            renderers.Clear();
            foreach (var character in characters.characterList)
            {
                if (!character)
                {
                    continue;
                }

                foreach (var r in character.allRenderers)
                {
                    if (r && r.enabled)
                    {
                        renderers.Add(r);
                    }
                }
            }
        }

        // draws each material's shader pass of that name; materials without it are skipped
        internal static void DrawRenderers(UnsafeCommandBuffer cmd, List<Renderer> renderers, string shaderPassName)
        {
            foreach (var r in renderers)
            {
                var materials = r.sharedMaterials;
                for (var i = 0; i < materials.Length; i++)
                {
                    var pass = materials[i] ? materials[i].FindPass(shaderPassName) : -1;
                    if (pass >= 0)
                    {
                        cmd.DrawRenderer(r, materials[i], i, pass);
                    }
                }
            }
        }
    }
}
