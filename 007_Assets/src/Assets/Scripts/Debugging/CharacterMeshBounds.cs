using UnityEngine;

/// <summary>
/// Mesh-based character measurement.
///
/// Bone positions report where the skeleton sits, not where the rendered geometry
/// ends. Measuring the actual mesh bounds (Renderer.bounds.max.y) gives the
/// world-space top of the geometry.
/// </summary>
public static class CharacterMeshBounds
{
    /// <summary>
    /// World-space bounds of every <see cref="SkinnedMeshRenderer"/> under
    /// <paramref name="root"/>, excluding any subtree rooted at
    /// <paramref name="excludedSubtree"/>. Pass <c>null</c> to exclude nothing.
    /// </summary>
    public static Bounds Measure(GameObject root, Transform excludedSubtree)
    {
        bool any = false;
        var result = new Bounds();
        // The search omits inactive objects. IsChildOf is also true for the subtree root itself,
        // so its own renderer is excluded as well.
        foreach (var smr in root.GetComponentsInChildren<SkinnedMeshRenderer>())
        {
            if (excludedSubtree != null &&
                smr.transform.IsChildOf(excludedSubtree))
            {
                continue;
            }

            // The first bounds are assigned, not encapsulated. Encapsulating into a default Bounds
            // would pull the origin into the result.
            if (!any)
            {
                result = smr.bounds;
                any = true;
            }
            else
            {
                result.Encapsulate(smr.bounds);
            }
        }
        // With no matching renderers this returns a zero-size Bounds at the origin, which the
        // result alone cannot tell apart from a real measurement.
        return result;
    }
}
