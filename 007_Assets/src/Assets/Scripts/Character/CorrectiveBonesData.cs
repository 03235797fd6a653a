using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;

/// <summary>
/// Solved corrective-bones weights + RBF control points, plus the RBF configuration they were solved
/// with. Weights and control points are stored together in one binary TextAsset.
///
/// <c>weights</c> holds <c>outputDimension × controlPointsCount</c> floats and <c>controlPoints</c> holds
/// <c>inputDimension × controlPointsCount</c> floats; <c>outputDimension</c> is 9 floats per corrective bone.
/// </summary>
[CreateAssetMenu(fileName = "CorrectiveBonesData", menuName = "Peldera/CorrectiveBonesData", order = 1)]
public class CorrectiveBonesData : ScriptableObject {
    public int inputDimension;
    public int outputDimension;
    public int controlPointsCount;

    public CharacterRBFData.CharacterRBFPointType pointType = CharacterRBFData.CharacterRBFPointType.ENCODE_TO_3D;

    /// <summary>
    /// Binary <c>float</c> TextAsset holding the solved weights followed by the control points, read with
    /// <see cref="TextAsset.GetData{T}"/>. Total length is checked against
    /// <c>controlPointsCount × (outputDimension + inputDimension)</c> at load.
    /// </summary>
    public TextAsset data;

    /// <summary>
    /// The RBF configuration the weights/control points were solved with.
    /// </summary>
    public RBFOptions options = RBFOptions.DEFAULT;

    /// <summary>
    /// Fingerprint of the source data this blob was solved from. Default <c>0</c> means "not stamped yet".
    /// </summary>
    public int lastSolveHash;

    /// <summary>
    /// Fingerprint of the ordered <c>driverBones</c> sequence the blob was solved against
    /// (<see cref="ComputeDriverBonesHash"/>), matched against the solver's driver list in <see cref="IsValid"/>.
    /// </summary>
    public int driverBonesHash;

    /// <summary>
    /// Splits the binary <see cref="data"/> TextAsset into fresh native arrays: the first
    /// <c>outputDimension × controlPointsCount</c> floats become <c>weights</c> and the next
    /// <c>inputDimension × controlPointsCount</c> floats become <c>controlPoints</c>. Returns <c>false</c> (logging, leaving the
    /// outputs default) when no data is assigned or the payload length doesn't match.
    /// </summary>
    public bool TryLoad(Allocator allocator, out NativeArray<float> weights, out NativeArray<float> controlPoints) {
        // Outputs are set to default first, so any false return leaves nothing allocated and
        // nothing to dispose.
        weights = default;
        controlPoints = default;
        
        if (data == null) {
            Debug.LogError($"CorrectiveBonesData '{name}': no data TextAsset assigned.");
            return false;
        }
        
        NativeArray<float> raw2 = data.GetData<float>();
        // For example, 2 correctives give outputDimension 18, and with 50 control points that is
        // 900 weights. An inputDimension of 12 adds 600 floats, for an expected total of 1500.
        int weightsCount = controlPointsCount * outputDimension;
        int controlCount = controlPointsCount * inputDimension;
        if (raw2.Length != weightsCount + controlCount) {
            Debug.LogError(
                $"CorrectiveBonesData '{name}': binary payload length {raw2.Length} " +
                $"does not match expected {weightsCount + controlCount} " +
                $"(weights {weightsCount} + controlPoints {controlCount}). Re-solve.");
            return false;
        }

        // These are new arrays owned by the caller, who must dispose them with the same allocator.
        weights = new NativeArray<float>(weightsCount, allocator, NativeArrayOptions.ClearMemory);
        controlPoints = new NativeArray<float>(controlCount, allocator, NativeArrayOptions.ClearMemory);
        
        // Order matters: weights come first in the payload, and control points start right after
        // them.
        weights.CopyFrom(raw2.GetSubArray(0, weightsCount));
        controlPoints.CopyFrom(raw2.GetSubArray(weightsCount, controlCount));
        
        return true;
    }

    /// <summary>
    /// True iff this blob is consistent with the solver's <paramref name="driverBones"/> and
    /// <paramref name="expectedCorrectiveCount"/>: a supported distance function, matching input and output
    /// dimensions, a matching driver sequence and a non-zero control point count.
    /// </summary>
    public bool IsValid(BoneTypeObtebex[] driverBones, int expectedCorrectiveCount) {
        // Checks run in order, and only the first failure is logged.
        if (driverBones == null || driverBones.Length == 0) {
            Debug.LogError($"CorrectiveBonesData '{name}': solver driverBones is empty.");
            return false;
        }

        // Only the Euclidean and quaternion distance functions are supported; the quaternion one
        // additionally requires 4 floats per bone.
        if (options.distanceType != RBFDistanceType.EUCLIDEAN_DISTANCE &&
            options.distanceType != RBFDistanceType.QUATERNION_DISTANCE) {
            Debug.LogError(
                $"CorrectiveBonesData '{name}': distanceType {options.distanceType} is not " +
                $"supported — only EUCLIDEAN_DISTANCE and QUATERNION_DISTANCE are wired end-to-end. Re-solve.");
            return false;
        }

        if (options.distanceType == RBFDistanceType.QUATERNION_DISTANCE &&
            CharacterRBFData.FloatsPerBone(pointType) != 4) {
            Debug.LogError(
                $"CorrectiveBonesData '{name}': QUATERNION_DISTANCE requires the " +
                $"RAW_LOCAL_SPACE point type, got {pointType}. Re-solve.");
            return false;
        }

        int expectedInput = CharacterRBFData.PointDimension(pointType, driverBones.Length);
        if (inputDimension != expectedInput) {
            Debug.LogError(
                $"CorrectiveBonesData '{name}': inputDimension {inputDimension} != " +
                $"expected {expectedInput} for {driverBones.Length} drivers / {pointType}. Re-solve.");
            return false;
        }

        // 9 floats per corrective bone.
        int expectedOutput = expectedCorrectiveCount * 9;
        if (outputDimension != expectedOutput) {
            Debug.LogError(
                $"CorrectiveBonesData '{name}': outputDimension {outputDimension} != " +
                $"expected {expectedOutput} for {expectedCorrectiveCount} correctives. Re-solve.");
            return false;
        }

        // A reorder or same-count bone swap passes the dimension checks; match the exact ordered driver sequence.
        if (ComputeDriverBonesHash(driverBones) != driverBonesHash) {
            Debug.LogError(
                $"CorrectiveBonesData '{name}': the solver's driverBones sequence does not match the one the blob was " +
                $"solved against (same count, different/reordered bones). Re-solve the asset.");
            return false;
        }

        if (controlPointsCount <= 0) {
            Debug.LogError($"CorrectiveBonesData '{name}': controlPointsCount is {controlPointsCount}.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Deterministic, order-sensitive fingerprint of a driver sequence (FNV-1a over the bytes of each bone's enum value).
    /// </summary>
    public static int ComputeDriverBonesHash(BoneTypeObtebex[] driverBones) {
        // unchecked lets the multiply wrap modulo 2^32 instead of throwing in a checked build.
        // 2166136261 and 16777619 are the 32-bit FNV offset basis and prime.
        unchecked {
            uint hash = 2166136261u;
            if (driverBones != null) {
                foreach (BoneTypeObtebex bone in driverBones) {
                    int id = (int)bone;
                    // Each enum value contributes its four bytes, low byte first. The per-byte
                    // steps are order-sensitive, so [A, B] and [B, A] differ.
                    hash ^= (uint)(id & 0xFF);
                    hash *= 16777619u;
                    hash ^= (uint)((id >> 8) & 0xFF);
                    hash *= 16777619u;
                    hash ^= (uint)((id >> 16) & 0xFF);
                    hash *= 16777619u;
                    hash ^= (uint)((id >> 24) & 0xFF);
                    hash *= 16777619u;
                }
            }

            // The cast keeps the bits. Hashes above int.MaxValue are stored as negative values,
            // which is how driverBonesHash must hold them.
            return (int)hash;
        }
    }
}
