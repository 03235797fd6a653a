using System.Collections.Generic;
using UnityEngine;

namespace Plugins.AnimeShader.Runtime.SmoothNormals
{
    public static class AnimeSmoothNormalUtility
    {
        // Bakes normals averaged over vertices at the same position into the tangents of the meshes under root,
        // so outlines extruded along them do not split at hard edges. Writes into the shared meshes.
        public static void GenerateSmoothedNormals(GameObject root)
        {
            foreach (var meshFilter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                BakeSmoothedNormals(meshFilter.sharedMesh);
            }

            foreach (var skinnedMeshRenderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                BakeSmoothedNormals(skinnedMeshRenderer.sharedMesh);
            }
        }

        private static void BakeSmoothedNormals(Mesh mesh)
        {
            if (!mesh)
            {
                return;
            }

            var vertices = mesh.vertices;
            var normals = mesh.normals;
            if (normals.Length != vertices.Length)
            {
                return;
            }

            var normalSums = new Dictionary<Vector3, Vector3>();
            for (var i = 0; i < vertices.Length; i++)
            {
                normalSums.TryGetValue(vertices[i], out var sum);
                normalSums[vertices[i]] = sum + normals[i];
            }

            var tangents = new Vector4[vertices.Length];
            for (var i = 0; i < vertices.Length; i++)
            {
                var smoothed = normalSums[vertices[i]];
                smoothed = smoothed.sqrMagnitude > 1e-12f ? smoothed.normalized : normals[i];
                tangents[i] = new Vector4(smoothed.x, smoothed.y, smoothed.z, 0f);
            }

            mesh.tangents = tangents;
        }
    }
}
