// Stand-in for Unity.Cinemachine: a camera that mixes its child virtual cameras by weight (state is the weighted blend).
using UnityEngine;

namespace Unity.Cinemachine
{
    public class CinemachineMixingCamera : CinemachineVirtualCameraBase
    {
        public const int MaxCameras = 8;

        public float Weight0 = 0.5f;
        public float Weight1 = 0.5f;
        public float Weight2 = 0.5f;
        public float Weight3 = 0.5f;
        public float Weight4 = 0.5f;
        public float Weight5 = 0.5f;
        public float Weight6 = 0.5f;
        public float Weight7 = 0.5f;

        public override Transform Follow { get; set; }
        public override Transform LookAt { get; set; }

        public CinemachineVirtualCameraBase[] ChildCameras
        {
            get
            {
                System.Collections.Generic.List<CinemachineVirtualCameraBase> children = new System.Collections.Generic.List<CinemachineVirtualCameraBase>();
                foreach (Transform child in transform)
                {
                    CinemachineVirtualCameraBase vcam = child.GetComponent<CinemachineVirtualCameraBase>();
                    if (vcam != null && children.Count < MaxCameras)
                    {
                        children.Add(vcam);
                    }
                }
                return children.ToArray();
            }
        }

        public float GetWeight(int index)
        {
            switch (index)
            {
                case 0: return Weight0;
                case 1: return Weight1;
                case 2: return Weight2;
                case 3: return Weight3;
                case 4: return Weight4;
                case 5: return Weight5;
                case 6: return Weight6;
                case 7: return Weight7;
                default: return 0f;
            }
        }

        public void SetWeight(int index, float w)
        {
            switch (index)
            {
                case 0: Weight0 = w; break;
                case 1: Weight1 = w; break;
                case 2: Weight2 = w; break;
                case 3: Weight3 = w; break;
                case 4: Weight4 = w; break;
                case 5: Weight5 = w; break;
                case 6: Weight6 = w; break;
                case 7: Weight7 = w; break;
            }
        }

        public bool IsLiveChild(ICinemachineCamera vcam)
        {
            CinemachineVirtualCameraBase[] children = ChildCameras;
            for (int i = 0; i < children.Length; i++)
            {
                if (ReferenceEquals(children[i], vcam))
                {
                    return GetWeight(i) > 0.0001f && children[i].isActiveAndEnabled;
                }
            }
            return false;
        }

        public override CameraState State
        {
            get
            {
                CameraState state = base.State;
                CinemachineVirtualCameraBase[] children = ChildCameras;
                float total = 0f;
                Vector3 position = Vector3.zero;
                Quaternion rotation = state.RawOrientation;
                for (int i = 0; i < children.Length; i++)
                {
                    float w = GetWeight(i);
                    if (w <= 0f || !children[i].isActiveAndEnabled)
                    {
                        continue;
                    }
                    CameraState child = children[i].State;
                    total += w;
                    position += child.GetFinalPosition() * w;
                    rotation = total == w ? child.GetFinalOrientation() : Quaternion.Slerp(rotation, child.GetFinalOrientation(), w / total);
                    state.Lens = child.Lens;
                }
                if (total > 0f)
                {
                    state.RawPosition = position / total;
                    state.RawOrientation = rotation;
                }
                return state;
            }
        }
    }
}
