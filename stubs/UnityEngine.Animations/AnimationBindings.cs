// Stand-in for UnityEngine.Animations: registry behind stream/scene handles (bound Transforms and renderer blend-shape properties).
using System;
using System.Collections.Generic;

namespace UnityEngine.Animations
{
    internal static class AnimationBindings
    {
        internal sealed class Property
        {
            public SkinnedMeshRenderer renderer;
            public int index = -1;
            public float value;

            public float Get() => renderer != null && index >= 0 ? renderer.GetBlendShapeWeight(index) : value;

            public void Set(float v)
            {
                if (renderer != null && index >= 0)
                {
                    renderer.SetBlendShapeWeight(index, v);
                }
                else
                {
                    value = v;
                }
            }
        }

        const string BlendShapePrefix = "blendShape.";
        static readonly List<Transform> transforms = new List<Transform>();
        static readonly Dictionary<Transform, int> transformIds = new Dictionary<Transform, int>();
        static readonly List<Property> properties = new List<Property>();
        static readonly Dictionary<(Transform, Type, string), int> propertyIds = new Dictionary<(Transform, Type, string), int>();

        internal static int BindTransform(Transform transform)
        {
            if (transform is null)
            {
                return 0;
            }
            if (!transformIds.TryGetValue(transform, out int id))
            {
                transforms.Add(transform);
                id = transforms.Count;
                transformIds[transform] = id;
            }
            return id;
        }

        internal static Transform GetTransform(int id) => transforms[id - 1];

        internal static int BindProperty(Transform transform, Type type, string property)
        {
            if (transform is null)
            {
                return 0;
            }
            (Transform, Type, string) key = (transform, type, property);
            if (propertyIds.TryGetValue(key, out int id))
            {
                return id;
            }
            Property bound = new Property();
            if (property.StartsWith(BlendShapePrefix, StringComparison.Ordinal)
                && transform.GetComponent(type) is SkinnedMeshRenderer renderer
                && renderer.sharedMesh != null)
            {
                bound.renderer = renderer;
                bound.index = renderer.sharedMesh.GetBlendShapeIndex(property.Substring(BlendShapePrefix.Length));
            }
            properties.Add(bound);
            id = properties.Count;
            propertyIds[key] = id;
            return id;
        }

        internal static Property GetProperty(int id) => properties[id - 1];
    }
}
