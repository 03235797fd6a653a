// Stand-in for UnityEngine.Rendering.Universal: renderers, renderer data, features and passes keep their lists and settings.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering.Universal
{
    public enum RenderPassEvent
    {
        BeforeRendering = 0,
        BeforeRenderingShadows = 50,
        AfterRenderingShadows = 100,
        BeforeRenderingPrePasses = 150,
        AfterRenderingPrePasses = 200,
        BeforeRenderingOpaques = 250,
        AfterRenderingOpaques = 300,
        BeforeRenderingSkybox = 350,
        AfterRenderingSkybox = 400,
        BeforeRenderingTransparents = 450,
        AfterRenderingTransparents = 500,
        BeforeRenderingPostProcessing = 550,
        AfterRenderingPostProcessing = 600,
        AfterRendering = 1000,
    }

    public struct CameraData
    {
        public Camera camera;
        public RenderTextureDescriptor cameraTargetDescriptor;
        public bool postProcessEnabled;
    }

    public struct RenderingData
    {
        public CameraData cameraData;
    }

    public class UniversalResourceData : ContextItem
    {
        public TextureHandle activeColorTexture { get; set; }

        public override void Reset()
        {
            activeColorTexture = default;
        }
    }

    public class UniversalCameraData : ContextItem
    {
        public Camera camera { get; set; }
        public RenderTextureDescriptor cameraTargetDescriptor { get; set; }
        public bool postProcessEnabled { get; set; }
        public bool isAlphaOutputEnabled { get; set; }

        public override void Reset()
        {
            camera = null;
            cameraTargetDescriptor = default;
            postProcessEnabled = false;
            isAlphaOutputEnabled = false;
        }
    }

    public abstract class ScriptableRenderPass
    {
        public RenderPassEvent renderPassEvent { get; set; }

        public virtual void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData) { }
    }

    public abstract class ScriptableRendererFeature : ScriptableObject, IDisposable
    {
        [SerializeField] private bool m_Active = true;

        public bool isActive => m_Active;
        public void SetActive(bool active) => m_Active = active;

        public abstract void Create();
        public virtual void SetupRenderPasses(ScriptableRenderer renderer, in RenderingData renderingData) { }
        public abstract void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) { }
    }

    public abstract class ScriptableRenderer : IDisposable
    {
        protected List<ScriptableRenderPass> activeRenderPassQueue { get; } = new List<ScriptableRenderPass>();

        protected ScriptableRenderer(ScriptableRendererData data)
        {
            foreach (ScriptableRendererFeature feature in data.rendererFeatures)
            {
                feature?.Create();
            }
        }

        public void EnqueuePass(ScriptableRenderPass pass) => activeRenderPassQueue.Add(pass);

        public void Dispose() { }
    }

    public abstract class ScriptableRendererData : ScriptableObject
    {
        [SerializeField] private List<ScriptableRendererFeature> m_RendererFeatures = new List<ScriptableRendererFeature>();

        public List<ScriptableRendererFeature> rendererFeatures => m_RendererFeatures;

        protected abstract ScriptableRenderer Create();

        internal ScriptableRenderer InternalCreateRenderer() => Create();

        public bool TryGetRendererFeature<T>(out T rendererFeature) where T : ScriptableRendererFeature
        {
            foreach (ScriptableRendererFeature feature in m_RendererFeatures)
            {
                if (feature is T t)
                {
                    rendererFeature = t;
                    return true;
                }
            }
            rendererFeature = null;
            return false;
        }
    }

    public sealed class UniversalRenderer : ScriptableRenderer
    {
        public UniversalRenderer(UniversalRendererData data) : base(data) { }
    }

    public class UniversalRendererData : ScriptableRendererData
    {
        protected override ScriptableRenderer Create() => new UniversalRenderer(this);
    }
}
