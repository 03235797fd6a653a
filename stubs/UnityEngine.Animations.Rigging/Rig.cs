// Stand-in for UnityEngine.Animations.Rigging: rig component keeping its weight.
using System;

namespace UnityEngine.Animations.Rigging
{
    public class Rig : MonoBehaviour
    {
        float m_Weight = 1f;

        public float weight
        {
            get => m_Weight;
            set => m_Weight = Math.Clamp(value, 0f, 1f);
        }
    }
}
