using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace Plugins.AnimeShader.Runtime
{
    // Renders the registered characters into one orthographic self-shadow map fitted around their bounds
    public class AnimeCharSelfShadowPass : ScriptableRenderPass
    {
        public static class Keywords
        {
            public const string _ANIME_RECEIVE_SELF_SHADOW = "_ANIME_RECEIVE_SELF_SHADOW";
        }

        private static class ShaderIDs
        {
            public static readonly int _AnimeSelfShadowMap = Shader.PropertyToID("_AnimeSelfShadowMap");
            public static readonly int _AnimeSelfShadowWorldToClip = Shader.PropertyToID("_AnimeSelfShadowWorldToClip");
            public static readonly int _AnimeSelfShadowLightDirection = Shader.PropertyToID("_AnimeSelfShadowLightDirection");
            public static readonly int _AnimeSelfShadowParams = Shader.PropertyToID("_AnimeSelfShadowParams");
        }

        private class PassData
        {
            public readonly List<Renderer> casters = new();
            public TextureHandle shadowMap;
            public Matrix4x4 worldToClip;
            public Vector4 lightDirection;
            public Vector4 shadowParams;
        }

        private const string ShadowCasterPassName = "AnimeCharSelfShadowCaster";

        // camera-attached light pitched down to point along (*,1,-1)
        private const float ShadowAngle = 45f;
        private const float ShadowLRAngle = 0f;

        private readonly AnimeRendererFeature.CharSelfShadowSettings settings;

        public AnimeCharSelfShadowPass(AnimeRendererFeature.CharSelfShadowSettings settings)
        {
            this.settings = settings;
        }

        public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
        {
            if (!settings.enable || settings.shadowMapSize <= 0 || !TryGetCharacterBounds(out var bounds))
                return;

            var cameraData = frameData.Get<UniversalCameraData>();

            using var builder = renderGraph.AddUnsafePass<PassData>(nameof(AnimeCharSelfShadowPass), out var passData);

            var radius = Mathf.Max(0.01f, bounds.extents.magnitude);
            var lightRotation = SelfShadowDirection.CameraAttachedLightRotation(cameraData.camera.transform.rotation, ShadowAngle, ShadowLRAngle);
            var view = SelfShadowDirection.ShadowCameraView(lightRotation) * Matrix4x4.Translate(-bounds.center);
            passData.worldToClip = Matrix4x4.Ortho(-radius, radius, -radius, radius, -radius, radius) * view;
            passData.lightDirection = SelfShadowDirection.LightDirection(view);
            passData.shadowParams = new Vector4(1f / settings.shadowMapSize, settings.useSoftShadow ? 1f : 0f, 0f, 0f);
            AnimeRendererFeature.CollectRenderers(passData.casters);

            passData.shadowMap = renderGraph.CreateTexture(new TextureDesc(settings.shadowMapSize, settings.shadowMapSize)
            {
                colorFormat = GraphicsFormat.D24_UNorm,
                filterMode = settings.useSoftShadow ? FilterMode.Bilinear : FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                name = "_AnimeSelfShadowMap"
            });
            builder.UseTexture(ref passData.shadowMap, AccessFlags.Write);

            builder.AllowPassCulling(false);
            builder.AllowGlobalStateModification(true);
            builder.SetRenderFunc<PassData>((data, context) => ExecutePass(data, context));
        }

        // bounding spheres of all registered characters, enclosed in one box
        private static bool TryGetCharacterBounds(out Bounds bounds)
        {
            bounds = default;
            var found = false;
            foreach (var character in AnimeRendererFeature.Characters)
            {
                if (!character)
                    continue;

                var sphere = new Bounds(character.CharacterBoundCenter, Vector3.one * (2f * character.GetCharacterBoundRadius()));
                if (found)
                    bounds.Encapsulate(sphere);
                else
                    bounds = sphere;
                found = true;
            }

            return found;
        }

        private static void ExecutePass(PassData data, UnsafeGraphContext context)
        {
            var cmd = context.cmd;
            cmd.SetRenderTarget(data.shadowMap);
            cmd.ClearRenderTarget(true, false, Color.clear);
            cmd.SetGlobalMatrix(ShaderIDs._AnimeSelfShadowWorldToClip, data.worldToClip);
            AnimeRendererFeature.DrawRenderers(cmd, data.casters, ShadowCasterPassName);

            cmd.SetGlobalTexture(ShaderIDs._AnimeSelfShadowMap, data.shadowMap);
            cmd.SetGlobalVector(ShaderIDs._AnimeSelfShadowLightDirection, data.lightDirection);
            cmd.SetGlobalVector(ShaderIDs._AnimeSelfShadowParams, data.shadowParams);
            CoreUtils.SetKeyword(cmd, Keywords._ANIME_RECEIVE_SELF_SHADOW, true);
        }
    }
}
