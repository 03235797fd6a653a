using System;
using UnityEngine;

public static class BlendshapeMappingUtil {
    /// <summary>
    /// Index of the blend shape named like <paramref name="name"/>, ignoring case and any mesh prefix
    /// ("blendShape1.eyeLookDownLeft"). Returns -1 when the mesh has no such shape.
    /// </summary>
    public static int FindBlendShapeIndex(Mesh mesh, string name) {
        if (mesh == null || string.IsNullOrEmpty(name)) {
            return -1;
        }
        for (int i = 0; i < mesh.blendShapeCount; i++) {
            string shapeName = mesh.GetBlendShapeName(i);
            int separator = shapeName.LastIndexOf('.');
            if (separator >= 0) {
                shapeName = shapeName.Substring(separator + 1);
            }
            if (string.Equals(shapeName, name, StringComparison.OrdinalIgnoreCase)) {
                return i;
            }
        }
        return -1;
    }
}
