/*
 * Holds the shaders used by the anime post-processing as render pipeline resources that graphics
 * settings can store and fill from their resource paths. Each property setter writes through
 * SetValueAndNotify, so changes are reported instead of silently assigned.
 */
using System;
using UnityEngine;
using UnityEngine.Categorization;
using UnityEngine.Rendering;

[Serializable, CategoryInfo(Name = "Anime Runtime Settings")]
[SupportedOnRenderPipeline]
public sealed class AnimeRuntimeShaders : IRenderPipelineResources
{
    [SerializeField, ResourcePath("Plugins/AnimeShader/Shaders/PostProcessing/AnimeUberPost.shader")]
    Shader uberPostPS;
    public Shader UberPostPS { get => uberPostPS; set => this.SetValueAndNotify(ref uberPostPS, value, nameof(uberPostPS)); }

    /// <summary>
    /// Unlike the other shaders, this one is located by shader name rather than by asset path.
    /// </summary>
    [SerializeField, ResourcePath("Hidden/Universal/CoreBlit", SearchType.ShaderName)]
    Shader coreBlitPS;
    public Shader CoreBlitPS { get => coreBlitPS; set => this.SetValueAndNotify(ref coreBlitPS, value, nameof(coreBlitPS)); }

    [SerializeField, ResourcePath("Plugins/AnimeShader/Shaders/PostProcessing/AnimeBloom.shader")]
    Shader bloomPS;
    public Shader BloomPS { get => bloomPS; set => this.SetValueAndNotify(ref bloomPS, value, nameof(bloomPS)); }

    [SerializeField, ResourcePath("Plugins/AnimeShader/Shaders/PostProcessing/AnimePostProcessLight.shader")]
    Shader postProcessLightPS;
    public Shader PostProcessLightPS { get => postProcessLightPS; set => this.SetValueAndNotify(ref postProcessLightPS, value, nameof(postProcessLightPS)); }

    public int version => 0;
    /// <summary>
    /// Returning true keeps these shaders in player builds, not only in the editor.
    /// </summary>
    public bool isAvailableInPlayerBuild => true;
}
