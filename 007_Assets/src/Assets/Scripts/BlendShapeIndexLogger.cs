/*
 * At Start, logs every blend shape's index and name for the assigned mesh, e.g. indices 0 to 2 for
 * three shapes, or logs an error if the renderer or mesh is missing.
 */
using UnityEngine;

public class BlendShapeIndexLogger : MonoBehaviour
{
    [SerializeField] private SkinnedMeshRenderer targetMeshRenderer;

    private void Start()
    {
        if (targetMeshRenderer == null || targetMeshRenderer.sharedMesh == null)
        {
            Debug.LogError("SkinnedMeshRenderer или его mesh не назначены.");
            return;
        }

        Mesh mesh = targetMeshRenderer.sharedMesh;
        int blendShapeCount = mesh.blendShapeCount;

        for (int i = 0; i < blendShapeCount; i++)
        {
            string shapeName = mesh.GetBlendShapeName(i);
            Debug.Log($"Индекс: {i}, Имя: {shapeName}");
        }
    }
}
