/*
 * Each member passes its argument straight to the UnityEngine.Input call of the same name and
 * returns that result unchanged.
 */
using UnityEngine;

/// <summary>
/// Adapter for UnityEngine.Input mouse/axis queries.
/// </summary>
public static class PointerInput
{
    public static Vector3 mousePosition => Input.mousePosition;
    public static bool GetMouseButton(int button) => Input.GetMouseButton(button);
    public static bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);
    public static bool GetMouseButtonUp(int button) => Input.GetMouseButtonUp(button);
    public static float GetAxis(string axis) => Input.GetAxis(axis);
}
