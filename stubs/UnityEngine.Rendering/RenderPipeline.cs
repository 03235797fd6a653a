// Stand-in for UnityEngine.Rendering: pipeline assets, graphics settings (found among the registered assets) and render events (raised by nothing; nothing renders).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext
    {
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> endContextRendering;
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
    }

    public abstract class RenderPipelineAsset : ScriptableObject
    {
    }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;

        // the pipeline settings and resources the host registered as assets
        public static bool TryGetRenderPipelineSettings<T>(out T result) where T : class, IRenderPipelineGraphicsSettings
        {
            foreach (string key in StandIn.Assets.Keys)
            {
                if (StandIn.Assets.TryGet(key, out object asset) && asset is T settings)
                {
                    result = settings;
                    return true;
                }
            }
            result = null;
            return false;
        }
    }

    public interface IRenderPipelineGraphicsSettings
    {
        int version { get; }
        bool isAvailableInPlayerBuild { get; }
    }

    public interface IRenderPipelineResources : IRenderPipelineGraphicsSettings
    {
    }

    public static class IRenderPipelineGraphicsSettingsExtensions
    {
        public static void SetValueAndNotify<T>(this IRenderPipelineGraphicsSettings settings, ref T currentPropertyValue, T newValue, [CallerMemberName] string propertyName = null)
        {
            currentPropertyValue = newValue;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SupportedOnRenderPipelineAttribute : Attribute
    {
        public SupportedOnRenderPipelineAttribute(params Type[] renderPipeline) { }
    }

    public enum SearchType { ProjectPath, BuiltinPath, BuiltinExtraPath, ShaderName }

    [AttributeUsage(AttributeTargets.Field)]
    public class ResourcePathAttribute : Attribute
    {
        public ResourcePathAttribute(string path, SearchType location = SearchType.ProjectPath) { }
    }
}

namespace UnityEngine.Categorization
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class CategoryInfoAttribute : Attribute
    {
        public string Name { get; set; }
        public int Order { get; set; }
    }
}
