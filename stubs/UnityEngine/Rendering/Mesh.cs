// Stand-in for UnityEngine: mesh data kept in memory (vertices, triangles, bone weights, blend shapes with frames).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private sealed class BlendShape
        {
            public string name;
            public readonly List<float> weights = new List<float>();
            public readonly List<Vector3[]> deltaVertices = new List<Vector3[]>();
            public readonly List<Vector3[]> deltaNormals = new List<Vector3[]>();
            public readonly List<Vector3[]> deltaTangents = new List<Vector3[]>();
        }

        private readonly List<BlendShape> blendShapes = new List<BlendShape>();
        private Vector3[] vertexArray = new Vector3[0];
        private Bounds meshBounds;

        public Mesh() { }

        public Vector3[] vertices
        {
            get => (Vector3[])vertexArray.Clone();
            set
            {
                vertexArray = (Vector3[])value.Clone();
                RecalculateBounds();
            }
        }
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public int[] triangles { get; set; } = new int[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public Bounds bounds { get => meshBounds; set => meshBounds = value; }
        public int blendShapeCount => blendShapes.Count;

        public void SetColors(Color[] inColors) => colors = (Color[])inColors.Clone();
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();

        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0)
            {
                meshBounds = default;
                return;
            }
            Vector3 min = vertexArray[0];
            Vector3 max = vertexArray[0];
            foreach (Vector3 v in vertexArray)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            meshBounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public string GetBlendShapeName(int shapeIndex) => Shape(shapeIndex).name;

        public int GetBlendShapeIndex(string blendShapeName)
        {
            for (int i = 0; i < blendShapes.Count; i++)
            {
                if (blendShapes[i].name == blendShapeName)
                {
                    return i;
                }
            }
            return -1;
        }

        public int GetBlendShapeFrameCount(int shapeIndex) => Shape(shapeIndex).weights.Count;
        public float GetBlendShapeFrameWeight(int shapeIndex, int frameIndex) => Shape(shapeIndex).weights[frameIndex];

        public void GetBlendShapeFrameVertices(int shapeIndex, int frameIndex, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            BlendShape shape = Shape(shapeIndex);
            Copy(shape.deltaVertices[frameIndex], deltaVertices);
            Copy(shape.deltaNormals[frameIndex], deltaNormals);
            Copy(shape.deltaTangents[frameIndex], deltaTangents);
        }

        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            int index = GetBlendShapeIndex(shapeName);
            BlendShape shape;
            if (index < 0)
            {
                shape = new BlendShape { name = shapeName };
                blendShapes.Add(shape);
            }
            else
            {
                shape = blendShapes[index];
            }
            shape.weights.Add(frameWeight);
            shape.deltaVertices.Add(deltaVertices == null ? null : (Vector3[])deltaVertices.Clone());
            shape.deltaNormals.Add(deltaNormals == null ? null : (Vector3[])deltaNormals.Clone());
            shape.deltaTangents.Add(deltaTangents == null ? null : (Vector3[])deltaTangents.Clone());
        }

        private BlendShape Shape(int shapeIndex)
        {
            if (shapeIndex < 0 || shapeIndex >= blendShapes.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(shapeIndex));
            }
            return blendShapes[shapeIndex];
        }

        private static void Copy(Vector3[] source, Vector3[] destination)
        {
            if (destination == null)
            {
                return;
            }
            if (source == null)
            {
                Array.Clear(destination, 0, destination.Length);
                return;
            }
            Array.Copy(source, destination, Math.Min(source.Length, destination.Length));
        }
    }

    public struct BoneWeight
    {
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
    }
}
