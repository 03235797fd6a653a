// Stand-in for UnityEngine: renderers keep materials, property blocks, bounds and flags; they draw nothing.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] sharedMaterialArray = new Material[0];
        private bool materialsInstanced;
        private MaterialPropertyBlock propertyBlock;
        private Bounds worldBounds;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public virtual Bounds bounds { get => worldBounds; set => worldBounds = value; }
        public virtual Bounds localBounds { get; set; }

        public Material sharedMaterial
        {
            get => sharedMaterialArray.Length > 0 ? sharedMaterialArray[0] : null;
            set => sharedMaterials = new[] { value };
        }

        public Material[] sharedMaterials
        {
            get => (Material[])sharedMaterialArray.Clone();
            set
            {
                sharedMaterialArray = value == null ? new Material[0] : (Material[])value.Clone();
                materialsInstanced = false;
            }
        }

        public Material material
        {
            get
            {
                Material[] instanced = materials;
                return instanced.Length > 0 ? instanced[0] : null;
            }
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                if (!materialsInstanced)
                {
                    for (int i = 0; i < sharedMaterialArray.Length; i++)
                    {
                        Material source = sharedMaterialArray[i];
                        if (source != null)
                        {
                            sharedMaterialArray[i] = new Material(source) { name = source.name + " (Instance)" };
                        }
                    }
                    materialsInstanced = true;
                }
                return (Material[])sharedMaterialArray.Clone();
            }
            set => sharedMaterials = value;
        }

        public void GetMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(materials);
        }

        public bool HasPropertyBlock() => propertyBlock != null && !propertyBlock.isEmpty;

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                propertyBlock = null;
                return;
            }
            propertyBlock ??= new MaterialPropertyBlock();
            propertyBlock.CopyFrom(properties);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (propertyBlock == null)
            {
                dest.Clear();
                return;
            }
            dest.CopyFrom(propertyBlock);
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public class SkinnedMeshRenderer : Renderer
    {
        private Mesh mesh;
        private float[] blendShapeWeights = new float[0];

        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }

        public Mesh sharedMesh
        {
            get => mesh;
            set
            {
                mesh = value;
                blendShapeWeights = new float[value == null ? 0 : value.blendShapeCount];
                localBounds = value == null ? default : value.bounds;
            }
        }

        public override Bounds bounds
        {
            get
            {
                Bounds local = localBounds;
                Transform t = rootBone != null ? rootBone : transform;
                return t == null ? local : new Bounds(t.TransformPoint(local.center), Vector3.Scale(local.size, t.lossyScale));
            }
            set => localBounds = value;
        }

        public float GetBlendShapeWeight(int index)
        {
            SyncWeights();
            return blendShapeWeights[index];
        }

        public void SetBlendShapeWeight(int index, float value)
        {
            SyncWeights();
            blendShapeWeights[index] = value;
        }

        public void BakeMesh(Mesh mesh)
        {
            if (this.mesh == null)
            {
                return;
            }
            Vector3[] vertices = this.mesh.vertices;
            SyncWeights();
            for (int shape = 0; shape < blendShapeWeights.Length; shape++)
            {
                AddBlendShape(vertices, shape, blendShapeWeights[shape]);
            }
            BoneWeight[] weights = this.mesh.boneWeights;
            Matrix4x4[] bindposes = this.mesh.bindposes;
            Transform self = transform;
            if (self != null && weights.Length == vertices.Length && bindposes.Length == bones.Length && bones.Length > 0)
            {
                Matrix4x4[] skin = new Matrix4x4[bones.Length];
                for (int i = 0; i < bones.Length; i++)
                {
                    skin[i] = bones[i] != null ? bones[i].localToWorldMatrix * bindposes[i] : self.localToWorldMatrix;
                }
                Matrix4x4 toLocal = Matrix4x4.TRS(self.position, self.rotation, Vector3.one).inverse;
                for (int v = 0; v < vertices.Length; v++)
                {
                    BoneWeight w = weights[v];
                    Vector3 p = vertices[v];
                    Vector3 world = skin[w.boneIndex0].MultiplyPoint3x4(p) * w.weight0
                        + skin[w.boneIndex1].MultiplyPoint3x4(p) * w.weight1
                        + skin[w.boneIndex2].MultiplyPoint3x4(p) * w.weight2
                        + skin[w.boneIndex3].MultiplyPoint3x4(p) * w.weight3;
                    vertices[v] = toLocal.MultiplyPoint3x4(world);
                }
            }
            mesh.vertices = vertices;
            mesh.normals = this.mesh.normals;
            mesh.triangles = this.mesh.triangles;
        }

        private void AddBlendShape(Vector3[] vertices, int shape, float weight)
        {
            int frames = mesh.GetBlendShapeFrameCount(shape);
            if (weight == 0f || frames == 0)
            {
                return;
            }
            int frame = 0;
            while (frame < frames - 1 && mesh.GetBlendShapeFrameWeight(shape, frame) < weight)
            {
                frame++;
            }
            float upper = mesh.GetBlendShapeFrameWeight(shape, frame);
            float lower = frame > 0 ? mesh.GetBlendShapeFrameWeight(shape, frame - 1) : 0f;
            float t = upper == lower ? 1f : (weight - lower) / (upper - lower);
            Vector3[] high = new Vector3[vertices.Length];
            Vector3[] low = new Vector3[vertices.Length];
            mesh.GetBlendShapeFrameVertices(shape, frame, high, null, null);
            if (frame > 0)
            {
                mesh.GetBlendShapeFrameVertices(shape, frame - 1, low, null, null);
            }
            for (int v = 0; v < vertices.Length; v++)
            {
                vertices[v] += low[v] + (high[v] - low[v]) * t;
            }
        }

        private void SyncWeights()
        {
            int count = mesh == null ? 0 : mesh.blendShapeCount;
            if (blendShapeWeights.Length != count)
            {
                System.Array.Resize(ref blendShapeWeights, count);
            }
        }
    }
}
