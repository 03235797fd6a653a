using System;
using System.Collections.Generic;

/// <summary>ARKit blendshape naming: the stems that come as a Left/Right pair.</summary>
public static class BlendShapeNames {
    private static readonly HashSet<string> symmetricBases = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
        "eyeBlink", "eyeLookDown", "eyeLookIn", "eyeLookOut", "eyeLookUp", "eyeSquint", "eyeWide",
        "browDown", "browOuterUp", "cheekSquint", "noseSneer",
        "mouthSmile", "mouthFrown", "mouthDimple", "mouthStretch", "mouthPress", "mouthLowerDown", "mouthUpperUp",
    };

    /// <summary>True when baseName + "Left" and baseName + "Right" are both ARKit shapes.</summary>
    public static bool IsSymmetricBase(string baseName) {
        return !string.IsNullOrEmpty(baseName) && symmetricBases.Contains(baseName);
    }
}
