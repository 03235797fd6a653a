/*
 * Shows the shadow plane only when the scene background is fully transparent, unless
 * keepVisibleWithWindowBackground is set. The check runs every frame.
 */
using UnityEngine;

public class ShadowPlaneController : MonoBehaviour
{
    [SerializeField]
    private SceneData sceneData;

    [Tooltip("Keep the plane visible even when the window background is opaque. Enable it for scenes whose background is a room with a floor.")]
    [SerializeField]
    private bool keepVisibleWithWindowBackground;

    private MeshRenderer meshRenderer;

    void Awake()
    {
        meshRenderer = GetComponent<MeshRenderer>();
    }

    void Update()
    {
        // Without a MeshRenderer, Update does nothing.
        if (meshRenderer != null)
        {
            meshRenderer.enabled = keepVisibleWithWindowBackground || sceneData.backgroundAlpha == 0f;
        }
    }
}
