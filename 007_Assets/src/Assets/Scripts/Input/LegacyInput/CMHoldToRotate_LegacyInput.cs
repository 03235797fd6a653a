/*
 * Feeds Cinemachine input axes only while the app has focus, the left mouse button is held and the
 * pointer is not over UI; otherwise every axis reads 0.
 */
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.EventSystems;

public class CMHoldToRotate_LegacyInput : MonoBehaviour
{
    void OnEnable() => CinemachineCore.GetInputAxis += GetAxis;
    void OnDisable() => CinemachineCore.GetInputAxis -= GetAxis;

    float GetAxis(string axisName)
    {
        if (!Application.isFocused || !PointerInput.GetMouseButton(0))
            return 0f;

        if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject())
            return 0f;

        return PointerInput.GetAxis(axisName);
    }
}
