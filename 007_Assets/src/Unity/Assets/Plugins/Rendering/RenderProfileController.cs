/*
 * A static switch between normal and reduced rendering. The first call records the current target
 * frame rate and the URP render scale as a baseline. SetReduced then either applies the given
 * frame rate and a scaled-down render scale, or restores the recorded baseline.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Plugins.Rendering
{
    // Not thread-safe. Use in main thread only.
    public static class RenderProfileController
    {
        private const float MinRenderScale = 0.05f;
        /// <summary>
        /// The baseline is captured only once. Render scale changes made after that first call are
        /// overwritten when reduced mode is turned off.
        /// </summary>
        private static bool initialized;
        private static bool reduced;
        private static float baseRenderScale = 1f;
        private static int baseFrameRate;

        public static void Initialize()
        {
            if (initialized)
            {
                return;
            }

            initialized = true;
            baseFrameRate = Application.targetFrameRate;

            var pipelineAsset = UniversalRenderPipeline.asset;
            if (pipelineAsset != null)
            {
                baseRenderScale = pipelineAsset.renderScale;
            }
        }

        public static void SetReduced(bool enabled, float renderScale, int frameRate)
        {
            Initialize();
            // Repeating the current mode is ignored, including new scale or frame-rate values
            // passed while already reduced.
            if (enabled == reduced)
            {
                return;
            }

            reduced = enabled;
            var targetFrameRate = enabled ? frameRate : baseFrameRate;
            // The scale is relative to the baseline and clamped to 0.05..1. With a baseline of
            // 0.8, passing 0.5 gives 0.4, passing 0.01 gives 0.04, and passing 2 gives 0.8.
            var targetRenderScale = enabled
                ? baseRenderScale * Mathf.Clamp(renderScale, MinRenderScale, 1f)
                : baseRenderScale;

            Application.targetFrameRate = targetFrameRate;
            var pipelineAsset = UniversalRenderPipeline.asset;
            if (pipelineAsset != null)
            {
                pipelineAsset.renderScale = targetRenderScale;
            }

            Debug.Log($"Unity: RenderProfileController reduced={enabled} renderScale={targetRenderScale} fps={targetFrameRate}");
        }
    }
}
