/*
 * A button cycles which virtual camera is live by zeroing every priority and giving the next
 * camera priority 10.
 */
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.UI;

public class CameraSwitcher : MonoBehaviour
{
    [SerializeField] private CinemachineVirtualCameraBase[] cameras;
    [SerializeField] private Button switchButton;
    private int currentIndex;

    private void Awake()
    {
        if (switchButton == null) switchButton = GetComponent<Button>();
        switchButton.onClick.AddListener(SwitchCamera);
    }

    private void OnDestroy()
    {
        switchButton.onClick.RemoveListener(SwitchCamera);
    }

    private void SwitchCamera()
    {
        foreach (var cam in cameras)
        {
            cam.Priority = 0;
        }

        if (cameras.Length > 0)
        {
            // currentIndex starts at 0, so with three cameras successive clicks pick 1, 2, 0.
            currentIndex = (currentIndex + 1) % cameras.Length;
            cameras[currentIndex].Priority = 10;
        }
    }

    /// <summary>
    /// Cameras other than the target drop to 0. currentIndex is not changed, so the next click
    /// continues from the old position.
    /// </summary>
    public void SetCameraPriority(CinemachineVirtualCamera targetCamera, int priority)
    {
        foreach (var cam in cameras)
        {
            if (cam == targetCamera)
                cam.Priority = priority;
            else
                cam.Priority = 0;
        }
    }
}
