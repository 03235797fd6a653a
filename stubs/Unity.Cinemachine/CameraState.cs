// Stand-in for Unity.Cinemachine: camera state and lens values.
using UnityEngine;

namespace Unity.Cinemachine
{
    public struct LensSettings
    {
        public float FieldOfView;
        public float OrthographicSize;
        public float NearClipPlane;
        public float FarClipPlane;
        public float Dutch;

        public static LensSettings Default => new LensSettings { FieldOfView = 40f, OrthographicSize = 10f, NearClipPlane = 0.1f, FarClipPlane = 5000f };
    }

    public struct CameraState
    {
        public LensSettings Lens;
        public Vector3 ReferenceUp;
        public Vector3 ReferenceLookAt;
        public Vector3 RawPosition;
        public Quaternion RawOrientation;
        public Vector3 PositionCorrection;
        public Quaternion OrientationCorrection;

        public Vector3 GetFinalPosition() => RawPosition + PositionCorrection;
        public Quaternion GetFinalOrientation() => RawOrientation * OrientationCorrection;
    }

    public struct CameraTarget
    {
        public Transform TrackingTarget;
        public Transform LookAtTarget;
        public bool CustomLookAtTarget;
    }

    public struct PrioritySettings
    {
        public bool Enabled;
        public int m_Value;

        public int Value { get => Enabled ? m_Value : 0; set { m_Value = value; Enabled = value != 0; } }

        public static implicit operator int(PrioritySettings prio) => prio.Value;
        public static implicit operator PrioritySettings(int value) => new PrioritySettings { Value = value };
    }
}
