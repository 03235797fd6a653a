// Stand-in for Unity.Cinemachine: the registry of enabled virtual cameras, stages, solo camera and input hook.
using System.Collections.Generic;

namespace Unity.Cinemachine
{
    public static class CinemachineCore
    {
        public enum Stage { Body, Aim, Noise, Finalize }

        public delegate float AxisInputDelegate(string axisName);

        public static AxisInputDelegate GetInputAxis;

        public static ICinemachineCamera SoloCamera { get; set; }

        internal static readonly List<CinemachineVirtualCameraBase> ActiveCameras = new List<CinemachineVirtualCameraBase>();

        internal static CinemachineVirtualCameraBase HighestPriorityCamera()
        {
            CinemachineVirtualCameraBase best = null;
            for (int i = ActiveCameras.Count - 1; i >= 0; i--)
            {
                CinemachineVirtualCameraBase vcam = ActiveCameras[i];
                if (vcam != null && vcam.ParentCamera == null && (best == null || vcam.Priority.Value > best.Priority.Value))
                {
                    best = vcam;
                }
            }
            return best;
        }
    }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public sealed class SaveDuringPlayAttribute : System.Attribute
    {
    }
}
