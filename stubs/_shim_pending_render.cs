// TEMPORARY shim, removed at merge
using System.Collections.Generic;
namespace UnityEngine {
    public class Mesh : Object
    {
        public List<string> blendShapeNames = new List<string>();
        public int GetBlendShapeIndex(string blendShapeName) => blendShapeNames.IndexOf(blendShapeName);
    }

    public class Renderer : Component
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        readonly Dictionary<int, float> weights = new Dictionary<int, float>();
        public Mesh sharedMesh { get; set; }
        public float GetBlendShapeWeight(int index) => weights.TryGetValue(index, out float w) ? w : 0f;
        public void SetBlendShapeWeight(int index, float value) => weights[index] = value;
    }
}
