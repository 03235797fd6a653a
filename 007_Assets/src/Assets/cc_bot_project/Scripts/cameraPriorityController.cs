/*
 * Switches between an orbital and a regular Cinemachine camera by priority, based on how long the
 * user has been interacting. Holding a touch longer than timeThreshold raises the orbital camera
 * above the regular one. Releasing for longer than timeThreshold resets CameraController and drops
 * it below again. While the regular camera is active and nothing is touched, the pivot slides
 * toward targetBone on X and Z, and the orbit distance is synced. Timing uses
 * realtimeSinceStartup, so timeScale has no effect.
 */
using System;
using Unity.Cinemachine;
using UnityEngine;

public class CameraPriorityController : MonoBehaviour
{
    /// <summary>
    /// Holds the previous frame's touch state, so touch starts and ends can be detected.
    /// </summary>
    public bool touchInProgress = false;
    public CinemachineVirtualCameraBase orbitalVirtualCamera;
    public CinemachineVirtualCameraBase virtualCamera;
    private Quaternion prevRotation;
    public CameraController cameraController;
    public float timeThreshold = 1f;
    private float time;
    public Transform targetBone;

    public void Update()
    {
        bool touching = cameraController.touchInProgress;

        if (isOrbitalActive())
        {
            if (!touching)
            {
                // Touch just ended: start the release timer. With threshold 1, release at 10 s
                // switches back after 11 s.
                if (touchInProgress)
                {
                    time = Time.realtimeSinceStartup;
                }
                else if (Time.realtimeSinceStartup - time > timeThreshold)
                {
                    cameraController.Reset();
                    SetOrbitalInactive();
                }

            }
        }
        else
        {
            if (touching)
            {
                // Touch just began: start the hold timer.
                if (!touchInProgress)
                {
                    time = Time.realtimeSinceStartup;
                }
                else if (Time.realtimeSinceStartup - time > timeThreshold)
                {
                    SetOrbitalActive();
                }
            }
            else 
            {
                // Linear interpolation from current x, z position to bone's x, z position
                // Y-coordinate (height) is not changed
                
                // Get current position and target bone position
                Vector3 currentPosition = cameraController.pivot.position;
                Vector3 targetPosition = targetBone.position;
                
                // Create target position with the same Y-coordinate as current position
                Vector3 targetXZPosition = currentPosition;
                targetXZPosition.x = targetPosition.x;
                targetXZPosition.z = targetPosition.z;
                
                // Interpolate the XZ position only
                cameraController.pivot.position = Vector3.Lerp(currentPosition, targetXZPosition, Math.Min(1f, 2f*Time.deltaTime));
                
                // True only when the regular camera is a mixing camera. The orbit radius is then
                // matched to its blended position, so control passes over without a jump.
                if (virtualCamera as CinemachineMixingCamera)
                {
                    cameraController.distance = Vector3.Distance(virtualCamera.State.GetFinalPosition(), cameraController.pivot.position);
                }
            }
        }
        touchInProgress = touching;
    }

    private bool isOrbitalActive()
    {
        return orbitalVirtualCamera.Priority > virtualCamera.Priority;
    }

    private void SetOrbitalActive()
    {
        // One priority step above or below is enough, because isOrbitalActive only compares the
        // two.
        orbitalVirtualCamera.Priority = virtualCamera.Priority + 1;
    }

    private void SetOrbitalInactive()
    {
        orbitalVirtualCamera.Priority = virtualCamera.Priority - 1;
    }
}
