// Stand-in for UnityEngine.Rendering.Universal: the URP asset keeps its settings and renderer list; it renders nothing.
using System;

namespace UnityEngine.Rendering.Universal
{
    public enum UpscalingFilterSelection { Auto = 0, Linear = 1, Point = 2, FSR = 3, STP = 4 }
    public enum AntialiasingMode { None = 0, FastApproximateAntialiasing = 1, SubpixelMorphologicalAntiAliasing = 2, TemporalAntiAliasing = 3 }
    public enum AntialiasingQuality { Low = 0, Medium = 1, High = 2 }

    public sealed class UniversalRenderPipeline
    {
        public static UniversalRenderPipelineAsset asset => GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
    }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        [SerializeField] private ScriptableRendererData[] m_RendererDataList = new ScriptableRendererData[1];
        [SerializeField] private int m_DefaultRendererIndex;
        private ScriptableRenderer[] m_Renderers = new ScriptableRenderer[0];
        private float m_RenderScale = 1f;

        public float renderScale { get => m_RenderScale; set => m_RenderScale = Mathf.Clamp(value, 0.1f, 2f); }
        public UpscalingFilterSelection upscalingFilter { get; set; }
        public bool fsrOverrideSharpness { get; set; }
        public float fsrSharpness { get; set; } = 0.92f;
        public int msaaSampleCount { get; set; } = 1;
        public ReadOnlySpan<ScriptableRendererData> rendererDataList => m_RendererDataList;

        public ReadOnlySpan<ScriptableRenderer> renderers
        {
            get
            {
                if (m_Renderers.Length != m_RendererDataList.Length)
                {
                    m_Renderers = new ScriptableRenderer[m_RendererDataList.Length];
                    for (int i = 0; i < m_RendererDataList.Length; i++)
                    {
                        m_Renderers[i] = m_RendererDataList[i] == null ? null : m_RendererDataList[i].InternalCreateRenderer();
                    }
                }
                return m_Renderers;
            }
        }

        public ScriptableRenderer scriptableRenderer => GetRenderer(m_DefaultRendererIndex);

        public static UniversalRenderPipelineAsset Create(ScriptableRendererData rendererData = null)
        {
            var asset = CreateInstance<UniversalRenderPipelineAsset>();
            asset.m_RendererDataList[0] = rendererData != null ? rendererData : CreateInstance<UniversalRendererData>();
            return asset;
        }

        public ScriptableRenderer GetRenderer(int index)
        {
            if (index == -1)
            {
                index = m_DefaultRendererIndex;
            }
            ReadOnlySpan<ScriptableRenderer> list = renderers;
            return index >= 0 && index < list.Length ? list[index] : null;
        }
    }
}
