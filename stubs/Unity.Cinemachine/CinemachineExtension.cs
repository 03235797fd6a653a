// Stand-in for Unity.Cinemachine: base of camera extensions; per-vcam extra state kept; no camera pipeline runs them.
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Cinemachine
{
    public abstract class CinemachineExtension : MonoBehaviour
    {
        public class VcamExtraStateBase
        {
            public CinemachineVirtualCameraBase Vcam;
        }

        private readonly Dictionary<CinemachineVirtualCameraBase, VcamExtraStateBase> extraState = new Dictionary<CinemachineVirtualCameraBase, VcamExtraStateBase>();

        public CinemachineVirtualCameraBase ComponentOwner => GetComponent<CinemachineVirtualCameraBase>();

        public virtual float GetMaxDampTime() => 0f;

        public virtual void PrePipelineMutateCameraStateCallback(CinemachineVirtualCameraBase vcam, ref CameraState curState, float deltaTime) { }

        protected abstract void PostPipelineStageCallback(CinemachineVirtualCameraBase vcam, CinemachineCore.Stage stage, ref CameraState state, float deltaTime);

        public virtual void OnTargetObjectWarped(CinemachineVirtualCameraBase vcam, Transform target, Vector3 positionDelta) { }

        public virtual void ForceCameraPosition(CinemachineVirtualCameraBase vcam, Vector3 pos, Quaternion rot) { }

        public void InvokePostPipelineStageCallback(CinemachineVirtualCameraBase vcam, CinemachineCore.Stage stage, ref CameraState state, float deltaTime)
        {
            if (enabled)
            {
                PostPipelineStageCallback(vcam, stage, ref state, deltaTime);
            }
        }

        protected T GetExtraState<T>(CinemachineVirtualCameraBase vcam) where T : VcamExtraStateBase, new()
        {
            if (!extraState.TryGetValue(vcam, out VcamExtraStateBase state))
            {
                state = new T { Vcam = vcam };
                extraState[vcam] = state;
            }
            return (T)state;
        }
    }
}
