using UnityEngine;

namespace Plugins.AnimeShader.Runtime
{
    public static class SelfShadowDirection
    {
        // camera-attached light rotation: rotate precomputed matrix to vector(*,1,-1) 
        // shadowAngle = Pitch, shadowLRAngle = Yaw
        public static Quaternion CameraAttachedLightRotation(Quaternion cameraRotation, float shadowAngle, float shadowLRAngle)
        {
            // Yaw is applied about the pitched axis. Swapping the two Euler factors gives a
            // different result when both angles are nonzero.
            return cameraRotation * Quaternion.Euler(shadowAngle, 0, 0) * Quaternion.Euler(0, shadowLRAngle, 0);
        }

        // blend between main light and camera-attached light in local space
        public static Quaternion Blend(Quaternion cameraAttachedLightRotation, Quaternion mainLightRotation, float mainLightWeight)
        {
            // A weight of 0 gives the camera-attached rotation, and 1 gives the main light
            // rotation.
            return Quaternion.Slerp(cameraAttachedLightRotation, mainLightRotation, mainLightWeight);
        }

        // need inverse and 180 yaw as Unity's rotation matrix semantic is opposite
        public static Matrix4x4 ShadowCameraView(Quaternion lightRotation)
        {
            return Matrix4x4.Rotate(Quaternion.Euler(0, 180, 0)) * Matrix4x4.Rotate(Quaternion.Inverse(lightRotation));
        }

        public static Vector3 LightDirection(Matrix4x4 shadowCameraView)
        {
            // The shadow camera's forward axis in world space, recovered from the view matrix.
            return shadowCameraView.inverse.MultiplyVector(Vector3.forward);
        }
    }
}
