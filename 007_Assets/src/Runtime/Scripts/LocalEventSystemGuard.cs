using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Destroys the scene-local EventSystem when more than one scene is loaded, so that input is
/// not processed twice.
/// </summary>
public class LocalEventSystemGuard : MonoBehaviour
{
    private void Awake()
    {
        // sceneCount includes this object's own scene, so the whole GameObject survives only when
        // its scene is alone.
        if (SceneManager.sceneCount > 1)
        {
            Destroy(gameObject);
        }
    }
}
