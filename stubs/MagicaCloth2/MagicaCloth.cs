// Stand-in for Magica Cloth 2: the cloth component and its settings; it keeps values and simulates nothing.
using System.Collections.Generic;
using UnityEngine;

namespace MagicaCloth2
{
    public class ClothProcess
    {
        public enum ClothType
        {
            MeshCloth = 0,
            BoneCloth = 1,
            BoneSpring = 2
        }
    }

    [System.Serializable]
    public class ColliderCollisionConstraint
    {
        [System.Serializable]
        public class SerializeData
        {
            public List<ColliderComponent> colliderList = new List<ColliderComponent>();
        }
    }

    [System.Serializable]
    public class ClothSerializeData
    {
        public ClothProcess.ClothType clothType = ClothProcess.ClothType.MeshCloth;
        public List<Renderer> sourceRenderers = new List<Renderer>();
        public ColliderCollisionConstraint.SerializeData colliderCollisionConstraint = new ColliderCollisionConstraint.SerializeData();
    }

    public class MagicaCloth : MonoBehaviour
    {
        ClothSerializeData serializeData = new ClothSerializeData();
        bool m_Initialized;
        bool m_AutoBuild = true;
        bool m_Built;

        public ClothSerializeData SerializeData => serializeData;

        public void Initialize()
        {
            m_Initialized = true;
        }

        public void DisableAutoBuild()
        {
            m_AutoBuild = false;
        }

        public void ReplaceTransform(Dictionary<string, Transform> targetTransformDict)
        {
        }

        public bool BuildAndRun()
        {
            if (m_Built)
            {
                return false;
            }
            m_Initialized = true;
            m_Built = true;
            return true;
        }
    }
}
