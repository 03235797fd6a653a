/*
 * Records an unsafe render-graph pass that, when run, switches off the self-shadow receive keyword
 * and turns the global anime shader keyword back on.
 */
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace Plugins.AnimeShader.Runtime
{
    public class AnimeTearDownPass : ScriptableRenderPass
    {
        private class PassData
        {
        }

        public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
        {
            using var builder = renderGraph.AddUnsafePass<PassData>("AnimeTearDownPass", out var passData);

            // The pass declares no texture reads or writes, so culling is turned off to keep the
            // render graph from dropping it.
            builder.AllowPassCulling(false);
            builder.SetRenderFunc<PassData>((_, context) => ExecutePass(context));
        }

        private static void ExecutePass(UnsafeGraphContext context)
        {
            var cmd = context.cmd;
            CoreUtils.SetKeyword(cmd, AnimeCharSelfShadowPass.Keywords._ANIME_RECEIVE_SELF_SHADOW, false);
            cmd.EnableKeyword(in AnimeGlobalKeywords._ANIME_SHADER);
        }
    }
}
