using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Scene configurator for the standalone Animate app.
/// Activates the root (Desktop or Mobile) that matches ANIMATE_APP_TYPE.
/// </summary>
public class AnimateAppConfigurator : MonoBehaviour, ISceneConfigurator
{
    public enum AnimateAppType
    {
        DESKTOP,
        MOBILE
    }

    /// <summary>Displays at or above this DPI get a lower desktop render
    /// scale than the default.</summary>
    private const float HighDPIThreshold = 144.0f;
    private const float HighDPIDesktopRenderScale = 1.75f;
    private const float DefaultDesktopRenderScale = 2.0f;

    public GameObject desktopRoot;
    public GameObject mobileRoot;
    public Camera mainCamera;

    public static AnimateAppType ANIMATE_APP_TYPE = AnimateAppType.DESKTOP;

    public void Start()
    {
        // A negative value means no scale was captured, so OnDestroy leaves the pipeline alone, as
        // it does on the mobile path.
        originRenderScale = -1;
        Configure();
        IsConfigured = true;
    }

    void OnDestroy()
    {
        // The pipeline asset is shared, so without this the raised scale would outlive this
        // object.
        if (originRenderScale < 0.0f)
        {
            return;
        }

        UniversalRenderPipelineAsset pipeline =
            GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
        if (pipeline != null)
        {
            pipeline.renderScale = originRenderScale;
        }
    }

    /// <summary>
    /// Enables the root matching ANIMATE_APP_TYPE and disables the other one.
    /// </summary>
    public void Configure()
    {
        ConfigureRenderSettings();
        // ANIMATE_APP_TYPE has two values, so exactly one root ends active.
        desktopRoot.SetActive(ANIMATE_APP_TYPE == AnimateAppType.DESKTOP);
        mobileRoot.SetActive(ANIMATE_APP_TYPE == AnimateAppType.MOBILE);
        Report();
    }

    private void ConfigureRenderSettings()
    {
        if (ANIMATE_APP_TYPE != AnimateAppType.DESKTOP)
        {
            // Mobile root stays configured by its own pipeline/camera defaults.
            return;
        }

        // Post-process anti-aliasing is turned off on the main camera.
        if (mainCamera.TryGetComponent<UniversalAdditionalCameraData>(
            out UniversalAdditionalCameraData url))
        {
            url.antialiasing = AntialiasingMode.None;
        }

        // Render above native resolution: 2x, or 1.75x on high-DPI displays.
        UniversalRenderPipelineAsset pipeline =
            GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
        if (pipeline != null)
        {
            // -1 from Start marks nothing captured; once an original of 1 or more is stored,
            // further Configure calls keep it rather than capturing the raised value.
            if (originRenderScale < 1.0f)
            {
                // Capture the original scale so it can be restored on destroy.
                originRenderScale = pipeline.renderScale;
            }

            // Screen.dpi reads 0 when unknown, which falls under the threshold and gets the 2.0
            // scale.
            bool highDPI = Screen.dpi >= HighDPIThreshold;
            pipeline.renderScale = highDPI ? HighDPIDesktopRenderScale : DefaultDesktopRenderScale;
        }
    }

    public GameObject GetActiveRoot()
    {
        // Goes by desktopRoot.activeSelf alone, so before Configure runs it reflects the scene's
        // saved state.
        return desktopRoot.activeSelf ? desktopRoot : mobileRoot;
    }

    public bool IsConfigured { get; private set; }
    private float originRenderScale = -1.0f;

    private void Report()
    {
        UniversalRenderPipelineAsset pipeline = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
        string renderScale = pipeline != null ? pipeline.renderScale.ToString(CultureInfo.InvariantCulture) : "undefined";

        string antialiasing = "undefined";
        if (mainCamera.TryGetComponent<UniversalAdditionalCameraData>(out UniversalAdditionalCameraData url))
        {
            antialiasing = url.antialiasing.ToString();
        }

        Debug.Log($"AnimateAppConfigurator: {ANIMATE_APP_TYPE}, renderScale: {renderScale}, antialiasing: {antialiasing}");
    }

}
