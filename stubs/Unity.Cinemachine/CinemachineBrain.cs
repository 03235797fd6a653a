// Stand-in for Unity.Cinemachine: the brain picks the enabled vcam of highest priority, runs its extensions and puts its Camera there (cuts only).
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Cinemachine
{
    public struct CinemachineBlendDefinition
    {
        public enum Styles { Cut, EaseInOut, EaseIn, EaseOut, HardIn, HardOut, Linear, Custom }

        public Styles Style;
        public float Time;

        public CinemachineBlendDefinition(Styles style, float time)
        {
            Style = style;
            Time = time;
        }
    }

    public class CinemachineBlend
    {
        public ICinemachineCamera CamA;
        public ICinemachineCamera CamB;
        public float TimeInBlend;
        public float Duration;

        public float BlendWeight => Duration <= 0f ? 1f : Mathf.Clamp01(TimeInBlend / Duration);
    }

    public class NestedBlendSource : ICinemachineCamera
    {
        public NestedBlendSource(CinemachineBlend blend) { Blend = blend; }

        public CinemachineBlend Blend { get; internal set; }
        public string Name => "Mid-blend";
        public bool IsValid => Blend != null;
        public CameraState State => Blend != null && Blend.CamB != null ? Blend.CamB.State : default;
        public ICinemachineCamera ParentCamera => null;
    }

    public class CinemachineBrain : MonoBehaviour
    {
        private static readonly List<CinemachineBrain> activeBrains = new List<CinemachineBrain>();
        private ICinemachineCamera lastActive;

        public CinemachineBlendDefinition DefaultBlend = new CinemachineBlendDefinition(CinemachineBlendDefinition.Styles.EaseInOut, 2f);

        public static int ActiveBrainCount => activeBrains.Count;
        public static CinemachineBrain GetActiveBrain(int index) => activeBrains[index];

        public Camera OutputCamera => GetComponent<Camera>();
        public CinemachineBlend ActiveBlend => null;

        public ICinemachineCamera ActiveVirtualCamera
        {
            get
            {
                if (CinemachineCore.SoloCamera != null)
                {
                    return CinemachineCore.SoloCamera;
                }
                return CinemachineCore.HighestPriorityCamera();
            }
        }

        public bool IsLiveChild(ICinemachineCamera cam, bool dominantChildOnly = false)
        {
            ICinemachineCamera active = ActiveVirtualCamera;
            if (active == null || cam == null)
            {
                return false;
            }
            if (ReferenceEquals(active, cam))
            {
                return true;
            }
            return !dominantChildOnly && active is CinemachineMixingCamera mixing && mixing.IsLiveChild(cam);
        }

        public bool IsValidChannel(CinemachineVirtualCameraBase vcam) => vcam != null;

        protected virtual void OnEnable() => activeBrains.Insert(0, this);
        protected virtual void OnDisable() => activeBrains.Remove(this);

        protected virtual void LateUpdate()
        {
            ICinemachineCamera active = ActiveVirtualCamera;
            if (active == null)
            {
                return;
            }
            CameraState state = active.State;
            if (active is CinemachineVirtualCameraBase vcam)
            {
                float deltaTime = ReferenceEquals(vcam, lastActive) ? Time.deltaTime : -1f;
                CinemachineExtension[] extensions = vcam.GetComponents<CinemachineExtension>();
                foreach (CinemachineExtension extension in extensions)
                {
                    extension.PrePipelineMutateCameraStateCallback(vcam, ref state, deltaTime);
                }
                for (CinemachineCore.Stage stage = CinemachineCore.Stage.Body; stage <= CinemachineCore.Stage.Finalize; stage++)
                {
                    foreach (CinemachineExtension extension in extensions)
                    {
                        extension.InvokePostPipelineStageCallback(vcam, stage, ref state, deltaTime);
                    }
                }
            }
            lastActive = active;
            transform.SetPositionAndRotation(state.GetFinalPosition(), state.GetFinalOrientation());
            Camera camera = OutputCamera;
            if (camera != null && state.Lens.FarClipPlane > 0f)
            {
                camera.fieldOfView = state.Lens.FieldOfView;
                camera.nearClipPlane = state.Lens.NearClipPlane;
                camera.farClipPlane = state.Lens.FarClipPlane;
            }
        }
    }
}
