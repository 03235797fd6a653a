/*
 * Each LateUpdate copies blend shape weights from source to destination by index, up to the
 * smaller blend shape count. Shapes match by position, not name, and the frame is skipped if
 * either mesh is missing.
 */
using UnityEngine;
using UnityEngine.Serialization;

public class CopyBlendshapes : MonoBehaviour
{
    [SerializeField] private SkinnedMeshRenderer source;
    [SerializeField] private SkinnedMeshRenderer destination;

    private void LateUpdate()
    {
        var srcMesh = source.sharedMesh;
        if (srcMesh == null)
        {
            return;
        }

        var dstMesh = destination.sharedMesh;
        if (dstMesh == null)
        {
            return;
        }

        var blendshapeCount = Mathf.Min(srcMesh.blendShapeCount, dstMesh.blendShapeCount);
        for (var i = 0; i < blendshapeCount; ++i)
        {
            var weight = source.GetBlendShapeWeight(i);
            destination.SetBlendShapeWeight(i, weight);
        }
    }
}
