/*
 * Downloads an albedo texture and an optional depth texture over HTTP, or takes them from another
 * instance by sharing or GPU-copying them, then pushes them with a tint and extrusion power into a
 * per-renderer material on each mesh renderer. Load allows one coroutine at a time; LoadRoutine
 * hides the renderers, waits for the requests and, on success, hands the textures to
 * SetupInternal, which stores state, sets shader properties and re-enables the renderers.
 * ownsTextures records whether OnDestroy should destroy the held textures. UpdateBackground then
 * scales only the tint alpha by a fade value on each call.
 */
using System;
using System.Collections;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.Networking;

public sealed class DynamicCharacterBackground : CharacterBackgroundBase
{
    [CanBeNull] private Texture2D albedo;
    [CanBeNull] private Coroutine currentLoadingCoroutine;
    [CanBeNull] private Texture2D depth;
    private float extrusionPower;

    [SerializeField] private MeshRenderer[] meshRenderers;

    private bool ownsTextures;
    /// <summary>
    /// Set true only by SetupInternal and false by a failed download; IsLoaded reports it.
    /// </summary>
    private bool success;
    private Color tint;

    private static readonly int AlbedoID = Shader.PropertyToID("_Albedo");
    private static readonly int DepthID = Shader.PropertyToID("_Depth");
    private static readonly int TintID = Shader.PropertyToID("_Tint");
    private static readonly int ExtrusionPowerID = Shader.PropertyToID("_ExtrusionPower");

    private void OnDestroy()
    {
        // Textures taken through LoadFromOther belong to the other instance, so only downloaded or
        // cloned ones are destroyed here.
        if (ownsTextures)
        {
            if (albedo != null)
                Destroy(albedo);

            if (depth != null)
                Destroy(depth);
        }
    }

    public override bool IsLoaded()
    {
        return success;
    }

    public void Load(
        [NotNull] string albedoUrl,
        [CanBeNull] string depthUrl,
        Color materialTint,
        float materialExtrusionPower)
    {
        if (albedoUrl == null)
            throw new ArgumentNullException(nameof(albedoUrl));

        // LoadRoutine clears this on both the failure and success paths, so a second call throws
        // only while a download is pending.
        if (currentLoadingCoroutine != null)
            throw new InvalidOperationException("Already loading");

        currentLoadingCoroutine = StartCoroutine(
            LoadRoutine(albedoUrl, depthUrl, materialTint, materialExtrusionPower)
        );
    }

    private IEnumerator LoadRoutine(
        [NotNull] string albedoUrl,
        [CanBeNull] string depthUrl,
        Color materialTint,
        float materialExtrusionPower)
    {
        // The renderers stay hidden until SetupInternal re-enables them, and they remain disabled
        // if a download fails.
        foreach (MeshRenderer meshRenderer in meshRenderers)
            meshRenderer.enabled = false;

        using UnityWebRequest albedoRequest = UnityWebRequestTexture.GetTexture(albedoUrl);
        using UnityWebRequest depthRequest = depthUrl != null ? UnityWebRequestTexture.GetTexture(depthUrl) : null;

        // Both requests are sent before either is awaited, so the downloads run concurrently and
        // the depth wait may finish at once.
        UnityWebRequestAsyncOperation albedoOperation = albedoRequest.SendWebRequest();
        UnityWebRequestAsyncOperation depthOperation = depthRequest?.SendWebRequest();

        yield return albedoOperation;

        bool failure = false;

        if (albedoRequest.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError($"Failed to download albedo at '{albedoUrl}': {albedoRequest.result}.");
            failure = true;
        }

        // Depth is still awaited after an albedo failure, so both results get logged before the
        // requests are disposed.
        if (depthRequest != null && depthOperation != null)
        {
            yield return depthOperation;

            if (depthRequest.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError($"Failed to load depth at '{depthUrl}': {depthRequest.result}.");
                failure = true;
            }
        }

        if (failure)
        {
            currentLoadingCoroutine = null;
            success = false;
            yield break;
        }

        Texture2D loadedAlbedo = DownloadHandlerTexture.GetContent(albedoRequest);
        Texture2D loadedDepth = depthRequest == null ? null : DownloadHandlerTexture.GetContent(depthRequest);

        // A null albedo skips sampler setup but is still passed on to SetupInternal.
        if (loadedAlbedo != null)
            SetupAlbedoTexture(loadedAlbedo);

        currentLoadingCoroutine = null;
        ownsTextures = true;

        SetupInternal(loadedAlbedo, loadedDepth, materialTint, materialExtrusionPower);
    }

    private static void SetupAlbedoTexture([NotNull] Texture2D albedoTexture)
    {
        albedoTexture.filterMode = FilterMode.Trilinear;
        albedoTexture.wrapMode = TextureWrapMode.Clamp;
    }

    public void LoadFromOther(DynamicCharacterBackground other)
    {
        // These textures stay owned by other, whose OnDestroy may destroy them while this instance
        // still binds them.
        ownsTextures = false;
        SetupInternal(other.albedo, other.depth, other.tint, other.extrusionPower);
    }

    public void CopyFromOther(DynamicCharacterBackground other)
    {
        Texture2D clonedAlbedo = null;

        if (other.albedo != null)
        {
            // The clone matches the source size and format with a full mip chain, created
            // uninitialized because every mip level is overwritten below.
            clonedAlbedo = new Texture2D(
                other.albedo.width,
                other.albedo.height,
                other.albedo.format,
                true,
                false,
                true);

            // GPU copy of each mip of slice 0; the source's mip count fits the clone because both
            // have full chains at the same size.
            for (int i = 0; i < other.albedo.mipmapCount; i++)
                Graphics.CopyTexture(other.albedo, 0, i, clonedAlbedo, 0, i);

            SetupAlbedoTexture(clonedAlbedo);
        }

        Texture2D clonedDepth = null;

        if (other.depth != null)
        {
            clonedDepth = new Texture2D(
                other.depth.width,
                other.depth.height,
                other.depth.format,
                true,
                false,
                true);

            for (int i = 0; i < other.depth.mipmapCount; i++)
                Graphics.CopyTexture(other.depth, 0, i, clonedDepth, 0, i);
        }

        ownsTextures = true;
        SetupInternal(clonedAlbedo, clonedDepth, other.tint, other.extrusionPower);
    }

    private void SetupInternal(
        Texture2D albedoTexture,
        [CanBeNull] Texture2D depthTexture,
        Color materialTint,
        float materialExtrusionPower)
    {
        albedo = albedoTexture;
        depth = depthTexture;
        tint = materialTint;
        extrusionPower = materialExtrusionPower;

        foreach (MeshRenderer meshRenderer in meshRenderers)
        {
            // Create a material instance per renderer for per-renderer changes
            Material material = meshRenderer.material;

            material.SetTexture(AlbedoID, albedo);
            // Without depth a white texture is bound, so the shader always has a depth input.
            material.SetTexture(DepthID, depth != null ? depth : Texture2D.whiteTexture);

            material.SetFloat(ExtrusionPowerID, extrusionPower);
            // Alpha starts at 0, so the background stays invisible until UpdateBackground applies
            // a fade.
            material.SetColor(TintID, new Color(tint.r, tint.g, tint.b, 0.0f));

            meshRenderer.enabled = true;
        }

        success = true;
    }

    public override void UpdateBackground(float fadeValue, float timeAlive, ReviewModeData reviewModeData)
    {
        foreach (MeshRenderer meshRenderer in meshRenderers)
        {
            // Returns the per-renderer instance that SetupInternal created, not the shared
            // material.
            Material material = meshRenderer.material;

            // Works on a copy, so the stored tint is unchanged and fades don't build up across
            // calls; tint alpha 1 with fadeValue 0.5 renders alpha 0.5.
            Color renderTint = tint;
            renderTint.a *= fadeValue;

            material.SetColor(TintID, renderTint);
        }
    }

    public MeshRenderer[] GetRenderers()
    {
        return meshRenderers;
    }
}
