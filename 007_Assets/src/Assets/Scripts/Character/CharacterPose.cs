using UnityEngine;

[System.Serializable]
public class CharacterPose {
    public float[] positions;
    public float[] rotations;

    public RBFPose rbfPose;

    /// <summary>
    /// True when this pose carries usable rotation data.
    /// </summary>
    public bool HasData => rotations != null && rotations.Length != 0;

    /// <summary>
    /// Extracts the driver-bone local rotations from this pose's flat
    /// 4-floats-per-bone rotation buffer, written into a preallocated
    /// <paramref name="dst"/> (length must equal <paramref name="driverBones"/>.Length).
    /// Returns false when the buffer is unset or too small for a requested bone.
    /// </summary>
    public bool TryReadDriverRotations(BoneTypeObtebex[] driverBones, Quaternion[] dst) {
        if (rotations == null || driverBones == null || dst == null) {
            return false;
        }

        if (dst.Length != driverBones.Length) {
            return false;
        }

        for (int i = 0; i < driverBones.Length; i++) {
            // The offset comes from the bone's enum value, not its driver index. A bone with value
            // 5 reads floats 20–23.
            int o = (int)driverBones[i] * 4;
            // On a false return, dst entries before the failing bone have already been
            // overwritten.
            if (o < 0 || o + 4 > rotations.Length) {
                return false;
            }

            dst[i] = new Quaternion(rotations[o], rotations[o + 1], rotations[o + 2], rotations[o + 3]);
        }

        return true;
    }
}
