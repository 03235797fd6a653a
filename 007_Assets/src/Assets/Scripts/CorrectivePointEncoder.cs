using UnityEngine;

/// <summary>
/// Pure (no Unity component, no Animator, no singleton) encoder for the corrective-bone RBF path. Builds the
/// driver point from driver bone rotations and the target displacement vector from corrected-vs-rest local space.
///
/// Both functions are side-effect-free and read everything they need from method parameters, so they can
/// run in Edit Mode and Play Mode alike.
/// </summary>
public static class CorrectivePointEncoder
{
    /// <summary>
    /// Builds a driver point in <paramref name="inDim"/>-float layout from driver-bone local rotations.
    /// <para>
    /// The caller owns the bone list and its order; this encoder never resolves names.
    /// </para>
    /// <para>
    /// Hemisphere-canonicalizes per bone against identity (negate when `dot(q, identity) &lt; 0`), the same
    /// encoding CorrectiveBonesSolver.Evaluate applies to live input.
    /// </para>
    /// </summary>
    public static double[] EncodeDriverPoint(Quaternion[] driverLocalRotations,
        CharacterRBFData.CharacterRBFPointType pointType, int inDim)
    {
        // The switch writes 4 floats per bone for RAW_LOCAL_SPACE and 3 for ENCODE_TO_3D, so
        // FloatsPerBone must return the same stride.
        int floatsPerBone = CharacterRBFData.FloatsPerBone(pointType);
        // inDim must cover bones × stride, e.g. 3 bones with ENCODE_TO_3D need 9. Any slots beyond
        // that stay 0.
        double[] point = new double[inDim];
        Quaternion identity = Quaternion.identity;

        for (int i = 0; i < driverLocalRotations.Length; i++) {
            Quaternion r = driverLocalRotations[i];
            // Same canonicalization as CorrectiveBonesSolver.Evaluate, so training and live points
            // share one chart.
            if (Quaternion.Dot(r, identity) < 0f) r = new Quaternion(-r.x, -r.y, -r.z, -r.w);
            r.Normalize();

            int o = i * floatsPerBone;
            switch (pointType) {
                case CharacterRBFData.CharacterRBFPointType.RAW_LOCAL_SPACE:
                    point[o + 0] = r.x;
                    point[o + 1] = r.y;
                    point[o + 2] = r.z;
                    point[o + 3] = r.w;
                    break;
                case CharacterRBFData.CharacterRBFPointType.ENCODE_TO_3D: {
                    Vector3 v = RBFUtil.Encode(r, identity);
                    point[o + 0] = v.x;
                    point[o + 1] = v.y;
                    point[o + 2] = v.z;
                    break;
                }
                default:
                    // Unknown point types throw here, so no half-filled training point is
                    // produced.
                    throw new System.ArgumentOutOfRangeException(nameof(pointType), pointType, null);
            }
        }
        return point;
    }

    /// <summary>
    /// Computes the 9-float displacement vector for one pose: per helper bone, the Log of the corrected local
    /// rotation relative to rest, then the position offset, then the scale offset. This layout and
    /// CorrectiveTransformer.DecodeSlot / DecodePosition / DecodeScale must change together.
    /// <para>
    /// The relative rotation is canonicalized (`w &lt; 0` negated) before Log, so the log vector stays inside
    /// the ±π ball.
    /// </para>
    /// </summary>
    public static double[] EncodeCorrectiveDelta(Quaternion[] correctedLocalRotations, Quaternion[] correctiveRest,
        Vector3[] correctedLocalPositions, Vector3[] correctiveRestPositions, Vector3[] correctedLocalScales, Vector3[] correctiveRestScales)
    {
        if (correctedLocalRotations.Length != correctiveRest.Length) {
            throw new System.ArgumentException(
                $"correctedLocalRotations.Length ({correctedLocalRotations.Length}) != " +
                $"correctiveRest.Length ({correctiveRest.Length})");
        }
        if (correctedLocalPositions == null || correctedLocalPositions.Length != correctiveRest.Length) {
            throw new System.ArgumentException(
                $"correctedLocalPositions.Length ({(correctedLocalPositions == null ? 0 : correctedLocalPositions.Length)}) != " +
                $"correctiveRest.Length ({correctiveRest.Length})");
        }
        if (correctiveRestPositions == null || correctiveRestPositions.Length != correctiveRest.Length) {
            throw new System.ArgumentException(
                $"correctiveRestPositions.Length ({(correctiveRestPositions == null ? 0 : correctiveRestPositions.Length)}) != " +
                $"correctiveRest.Length ({correctiveRest.Length})");
        }
        if (correctedLocalScales == null || correctedLocalScales.Length != correctiveRest.Length) {
            throw new System.ArgumentException(
                $"correctedLocalScales.Length ({(correctedLocalScales == null ? 0 : correctedLocalScales.Length)}) != " +
                $"correctiveRest.Length ({correctiveRest.Length})");
        }
        if (correctiveRestScales == null || correctiveRestScales.Length != correctiveRest.Length) {
            throw new System.ArgumentException(
                $"correctiveRestScales.Length ({(correctiveRestScales == null ? 0 : correctiveRestScales.Length)}) != " +
                $"correctiveRest.Length ({correctiveRest.Length})");
        }

        // 9 doubles per helper bone, e.g. 2 bones give 18.
        double[] displacement = new double[correctedLocalRotations.Length * 9];
        for (int i = 0; i < correctedLocalRotations.Length; i++) {
            Quaternion relative = Quaternion.Inverse(correctiveRest[i]) * correctedLocalRotations[i];
            // A w >= 0 keeps the rotation angle within π, so the log vector stays inside the ±π
            // ball.
            if (relative.w < 0f) relative = new Quaternion(-relative.x, -relative.y, -relative.z, -relative.w);
            Vector3 log = RBFUtil.Log(relative);

            Vector3 posDelta = correctedLocalPositions[i] - correctiveRestPositions[i];
            // Scale is stored as a difference, and DecodeScale adds the rest scale back.
            Vector3 scaleDelta = correctedLocalScales[i] - correctiveRestScales[i];

            int offset = i * 9;
            displacement[offset + 0] = log.x;
            displacement[offset + 1] = log.y;
            displacement[offset + 2] = log.z;
            displacement[offset + 3] = posDelta.x;
            displacement[offset + 4] = posDelta.y;
            displacement[offset + 5] = posDelta.z;
            displacement[offset + 6] = scaleDelta.x;
            displacement[offset + 7] = scaleDelta.y;
            displacement[offset + 8] = scaleDelta.z;
        }
        return displacement;
    }
}
