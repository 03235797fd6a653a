// Stand-in for UnityEngine: Input reading the devices' state the host sets (StandIn.InputDevices) as of the frame's start: keys and mouse buttons with their frame edges, the mouse position and its movement as the "Mouse X/Y" axes, touches; gyroscope at rest.
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Input
    {
        private static readonly Gyroscope s_Gyro = new Gyroscope();

        public static Vector3 mousePosition => InputDevices.frameMouse;
        public static bool touchSupported => InputDevices.touchScreen;
        public static int touchCount => InputDevices.frameTouches.Count;
        public static Gyroscope gyro => s_Gyro;

        public static bool GetKeyDown(KeyCode key) => InputDevices.frameDown.Contains(key);

        public static bool GetMouseButton(int button) => InputDevices.frameHeld.Contains(KeyCode.Mouse0 + button);

        public static bool GetMouseButtonDown(int button) => InputDevices.frameDown.Contains(KeyCode.Mouse0 + button);

        public static bool GetMouseButtonUp(int button) => InputDevices.frameUp.Contains(KeyCode.Mouse0 + button);

        // The Input Manager's default mouse axes: the movement since the last frame in pixels times their sensitivity 0.1.
        public static float GetAxis(string axisName) => axisName switch
        {
            "Mouse X" => InputDevices.frameMouseDelta.x * 0.1f,
            "Mouse Y" => InputDevices.frameMouseDelta.y * 0.1f,
            _ => 0f,
        };

        public static Touch GetTouch(int index)
        {
            if (index < 0 || index >= touchCount)
            {
                throw new ArgumentException("Index out of bounds.");
            }
            return InputDevices.frameTouches[index];
        }
    }

    public enum TouchPhase
    {
        Began = 0,
        Moved = 1,
        Stationary = 2,
        Ended = 3,
        Canceled = 4
    }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
        public Vector2 deltaPosition { get; set; }
    }

    public class Gyroscope
    {
        public bool enabled { get; set; }
        public Quaternion attitude => Quaternion.identity;
    }
}
