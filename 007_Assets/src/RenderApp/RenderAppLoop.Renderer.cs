using UnityEngine;
using UnityEngine.Rendering.Universal;

public sealed partial class RenderAppLoop
{
    /// <summary>Renders the camera with the character's URP renderer (index into the pipeline asset's renderer list).</summary>
    private static void SetRenderer(int rendererIndex, Camera camera)
    {
        camera.GetUniversalAdditionalCameraData().SetRenderer(rendererIndex);
    }
}
