// Stand-in for Unity.Cinemachine: virtual cameras keep priority, targets and lens; their state is read from their transform.
using UnityEngine;

namespace Unity.Cinemachine
{
    public interface ICinemachineCamera
    {
        string Name { get; }
        bool IsValid { get; }
        CameraState State { get; }
        ICinemachineCamera ParentCamera { get; }
    }

    public abstract class CinemachineVirtualCameraBase : MonoBehaviour, ICinemachineCamera
    {
        public PrioritySettings Priority;

        public string Name => name;
        public bool IsValid => this != null;
        public ICinemachineCamera ParentCamera => transform.parent == null ? null : transform.parent.GetComponentInParent<CinemachineMixingCamera>();
        public abstract Transform Follow { get; set; }
        public abstract Transform LookAt { get; set; }

        public virtual CameraState State => new CameraState
        {
            Lens = LensSettings.Default,
            RawPosition = transform.position,
            RawOrientation = transform.rotation,
            ReferenceUp = Vector3.up,
            ReferenceLookAt = LookAt != null ? LookAt.position : Vector3.zero,
            OrientationCorrection = Quaternion.identity,
        };

        protected virtual void OnEnable()
        {
            CinemachineCore.ActiveCameras.Remove(this);
            CinemachineCore.ActiveCameras.Add(this);
        }

        protected virtual void OnDisable() => CinemachineCore.ActiveCameras.Remove(this);

        public virtual void OnTargetObjectWarped(Transform target, Vector3 positionDelta)
        {
            foreach (CinemachineExtension extension in GetComponents<CinemachineExtension>())
            {
                extension.OnTargetObjectWarped(this, target, positionDelta);
            }
        }

        public virtual void ForceCameraPosition(Vector3 pos, Quaternion rot)
        {
            transform.SetPositionAndRotation(pos, rot);
            foreach (CinemachineExtension extension in GetComponents<CinemachineExtension>())
            {
                extension.ForceCameraPosition(this, pos, rot);
            }
        }
    }

    public class CinemachineCamera : CinemachineVirtualCameraBase
    {
        public CameraTarget Target;
        public LensSettings Lens = LensSettings.Default;

        public override Transform Follow { get => Target.TrackingTarget; set => Target.TrackingTarget = value; }

        public override Transform LookAt
        {
            get => Target.CustomLookAtTarget ? Target.LookAtTarget : Target.TrackingTarget;
            set
            {
                Target.CustomLookAtTarget = value != Target.TrackingTarget;
                Target.LookAtTarget = value;
            }
        }

        public override CameraState State
        {
            get
            {
                CameraState state = base.State;
                state.Lens = Lens;
                return state;
            }
        }
    }

    public class CinemachineVirtualCamera : CinemachineVirtualCameraBase
    {
        public Transform m_Follow;
        public Transform m_LookAt;

        public override Transform Follow { get => m_Follow; set => m_Follow = value; }
        public override Transform LookAt { get => m_LookAt; set => m_LookAt = value; }
    }

    public class CinemachineComponentBase : MonoBehaviour
    {
    }

    public class CinemachinePositionComposer : CinemachineComponentBase
    {
        public float CameraDistance = 10f;
    }
}
