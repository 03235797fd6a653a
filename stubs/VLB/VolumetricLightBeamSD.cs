// Stand-in for VLB (Volumetric Light Beam asset): a beam component that keeps its values; it draws nothing.
using UnityEngine;

namespace VLB
{
    public class VolumetricLightBeamSD : MonoBehaviour
    {
        public float intensityGlobal = 1f;
        public float intensityInside = 1f;
        public float intensityOutside = 1f;

        public void UpdateAfterManualPropertyChange() { }
    }
}
