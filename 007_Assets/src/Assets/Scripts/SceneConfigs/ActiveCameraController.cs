using System;
using System.Collections;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Keeps exactly one vcam enabled, the one at the requested index, and toggles its Volume with it.
/// </summary>
public class ActiveCameraController : MonoBehaviour
{
    [Min(0)]
    public int currentCameraIndex = 0;
    [SerializeField, Min(0)]
    private int defaultCameraIndex = 0;

    [SerializeField]
    private CinemachineVirtualCameraBase[] cameras = Array.Empty<CinemachineVirtualCameraBase>();
    [SerializeField]
    private CinemachineBrain brain;

    private Coroutine restoreBlendCoroutine;

    void Awake()
    {
        if (brain == null)
        {
            Camera mainCamera = Camera.main;
            if (mainCamera != null)
            {
                brain = mainCamera.GetComponent<CinemachineBrain>();
            }
        }
        
        // An out-of-range default disables every listed vcam and leaves currentCameraIndex as
        // serialized.
        ChangeActive(defaultCameraIndex);
    }

    public void ChangeActive(int index, bool immediate = false)
    {
        if (immediate && brain != null)
        {
            // Blends read the DefaultBlend field each LateUpdate, so clearing
            // the style is enough to cut, and it holds until the restore below.
            brain.DefaultBlend.Style = CinemachineBlendDefinition.Styles.Cut;

            // Only one restore stays pending, so back-to-back immediate switches keep cutting
            // until a frame after the last one.
            if (restoreBlendCoroutine != null)
            {
                StopCoroutine(restoreBlendCoroutine);
            }
            // The restore waits one frame so this switch is cut, then sets EaseInOut regardless of
            // the style set before.
            restoreBlendCoroutine = StartCoroutine(RestoreBlend());
        }

        for (int i = 0; i < cameras.Length; ++i)
        {
            CinemachineVirtualCameraBase vcam = cameras[i];
            bool isActiveCamera = i == index;
            vcam.enabled = isActiveCamera;

            // Each VCam carries its own profile whose Vignette effect stacks
            // with the one on the base cam's profile, so an inactive VCam's
            // profile must be disabled or its vignette lingers.
            if (vcam.TryGetComponent<Volume>(out Volume volume))
            {
                volume.enabled = isActiveCamera;
            }
            // An index outside the array matches no camera, so every vcam ends disabled and
            // currentCameraIndex keeps its old value.
            if (isActiveCamera)
            {
                currentCameraIndex = i;
            }
        }
    }

    private IEnumerator RestoreBlend()
    {
        yield return null;
        if (brain != null)
        {
            brain.DefaultBlend.Style = CinemachineBlendDefinition.Styles.EaseInOut;
        }
        restoreBlendCoroutine = null;
    }

}
