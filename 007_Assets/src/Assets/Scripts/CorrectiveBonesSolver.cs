using System;
using System.Text;
using Unity.Collections;
using UnityEngine;

/// <summary>
/// Corrective Bones Solver. Drives helper bones (e.g. Pec/Lat) from body-bone poses.
/// Lifecycle: Init(bonesMapping) once on enable, Evaluate() every frame, Dispose at end.
/// Per-frame allocation-free.
/// </summary>
[Serializable]
public class CorrectiveBonesSolver
{
    [Tooltip("Master toggle. When false, Evaluate is skipped entirely.")]
    public bool evaluationEnabled = true;

    [Tooltip("Human-readable label for this solver (shown in the tool UI).")]
    public string displayName;

    [Tooltip("Driver bones into BonesMapping.targetBones. This solver owns the authoritative order; the solve is fit against it and the asset only stores a hash of this sequence. Reordering without re-solving is rejected at Init.")]
    public BoneTypeObtebex[] driverBones;
    [Tooltip("Helper bones to drive. Slot index here == output slot in CorrectiveBonesData. Reordering invalidates a solved asset.")]
    public Transform[] correctiveBones;

    [Tooltip("Trained corrective bones RBF asset. Must match driverBones and correctiveBones counts.")]
    public CorrectiveBonesData data;

    [Tooltip("Global blend. 0 = corrective bones stay at rest, 1 = full RBF output. Slerp blend from rest -> RBF output so toggling weight is pop-free.")]
    [Range(0f, 1f)]
    public float weight = 1f;

    /// <summary>
    /// Corrective's rest local rotation for each helper bone. Stored separately from the body mapping's
    /// rest so multiple corrective solvers don't clobber each other's rest.
    /// </summary>
    public Quaternion[] correctiveRest;
    public Vector3[] correctiveRestPositions;
    public Vector3[] correctiveRestScales;

    // Cached target transforms resolved from driver bone indices.
    [NonSerialized] public Transform[] driverTransforms;

    // State
    [NonSerialized] bool inited;
    [NonSerialized] NativeArray<float> nativeWeights;   // weights.Length = N * M
    [NonSerialized] NativeArray<float> controlPoints;   // controlPoints.Length = N * inDim
    [NonSerialized] NativeArray<float> pointScratch;        // per-frame: reusable point buffer
    [NonSerialized] NativeArray<double> displacementScratch;   // per-frame: reusable RBF output buffer
    [NonSerialized] int floatsPerBone;

    // Remembered from Init so Evaluate can re-init cheaply when the asset changes.
    [NonSerialized] BonesMapping initBonesMapping;
    [NonSerialized] CharacterRBFData.CharacterRBFPointType initedPointType;
    [NonSerialized] int initedSolveHash;


    public bool Init(BonesMapping bonesMapping)
    {
        // Dispose first, so a re-Init releases the previous native buffers and inited stays false
        // if any check below fails.
        Dispose();
        // Kept even when Init fails, so Evaluate can rebuild against the same mapping after the
        // asset changes.
        initBonesMapping = bonesMapping;
        string label = GetDisplayName();

        if (driverBones == null || driverBones.Length == 0) {
            Debug.LogError($"CorrectiveBonesSolver '{label}': driverBones is empty.");
            return false;
        }
        if (correctiveBones == null || correctiveBones.Length == 0) {
            Debug.LogError($"CorrectiveBonesSolver '{label}': correctiveBones is empty.");
            return false;
        }
        if (bonesMapping == null || bonesMapping.targetBones == null) {
            Debug.LogError($"CorrectiveBonesSolver '{label}': bonesMapping/targetBones is null.");
            return false;
        }

        // Driver bones.
        if (driverTransforms == null || driverTransforms.Length != driverBones.Length) {
            driverTransforms = new Transform[driverBones.Length];
        }
        for (int i = 0; i < driverBones.Length; i++) {
            int idx = (int)driverBones[i];
            // The enum value is used directly as an index into targetBones.
            if (idx < 0 || idx >= bonesMapping.targetBones.Count) {
                Debug.LogError($"CorrectiveBonesSolver '{label}': driverBones[{i}]={driverBones[i]} " +
                    $"index out of range for targetBones (count {bonesMapping.targetBones.Count}).");
                return false;
            }
            Transform t = bonesMapping.targetBones[idx];
            if (t == null) {
                Debug.LogError($"CorrectiveBonesSolver '{label}': targetBones[{driverBones[i]}] is null.");
                return false;
            }
            driverTransforms[i] = t; // cache target transform
        }

        // Corrective bones.
        for (int i = 0; i < correctiveBones.Length; i++) {
            if (correctiveBones[i] == null) {
                Debug.LogError($"CorrectiveBonesSolver '{label}': correctiveBones[{i}] is null.");
                return false;
            }
        }

        // No error is logged here. Init returns false and Evaluate holds the bones at rest.
        if (data == null) {
            // No asset: helper bones just hold their existing rest.
            return false;
        }
        if (data.controlPointsCount <= 0 || data.inputDimension == 0) {
            return false;
        }

        // The asset must match the driver roster and the corrective bone count.
        if (!data.IsValid(driverBones, correctiveBones.Length)) {
            return false;
        }

        if (correctiveRest == null || correctiveRest.Length != correctiveBones.Length) {
            Debug.LogError($"CorrectiveBonesSolver '{label}': correctiveRest length " +
                $"({(correctiveRest == null ? 0 : correctiveRest.Length)}) != correctiveBones count " +
                $"({correctiveBones.Length}). Recapture rest on the solver.");
            return false;
        }
        if (correctiveRestPositions == null || correctiveRestPositions.Length != correctiveBones.Length) {
            Debug.LogError($"CorrectiveBonesSolver '{label}': correctiveRestPositions length " +
                $"({(correctiveRestPositions == null ? 0 : correctiveRestPositions.Length)}) != " +
                $"correctiveBones count ({correctiveBones.Length}). Recapture rest on the solver.");
            return false;
        }
        if (correctiveRestScales == null || correctiveRestScales.Length != correctiveBones.Length) {
            Debug.LogError($"CorrectiveBonesSolver '{label}': correctiveRestScales length " +
                $"({(correctiveRestScales == null ? 0 : correctiveRestScales.Length)}) != " +
                $"correctiveBones count ({correctiveBones.Length}). Recapture rest on the solver.");
            return false;
        }

        // Copy weights/points to Native Arrays
        if (!data.TryLoad(Allocator.Persistent, out nativeWeights, out controlPoints)) {
			return false;
		}

        // This stride must agree with the per-bone layout the switch in Evaluate writes.
        floatsPerBone = CharacterRBFData.FloatsPerBone(data.pointType);
        pointScratch = new NativeArray<float>(data.inputDimension, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
        // CorrectiveTransformer.Evaluate zeroes this before accumulating into it, so no clear is
        // needed here.
        displacementScratch = new NativeArray<double>(data.outputDimension, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);

        // Snapshot read by DataChangedSinceInit to detect asset edits.
        initedPointType = data.pointType;
        initedSolveHash = data.lastSolveHash;

        inited = true;
        return true;
    }


    // True when the asset's poses, bounds, or packed arrays changed since Init built buffers, which require
    // to re-init.
    bool DataChangedSinceInit()
    {
        if (data.pointType != initedPointType) return true;
        // Pose set and bounds are baked into positions/weights after solve; editor Solve/Apply bumps this hash.
        if (data.lastSolveHash != initedSolveHash) return true;
        // The scratch lengths serve as the recorded dimensions from Init.
        if (data.inputDimension != pointScratch.Length) return true;
        if (data.outputDimension != displacementScratch.Length) return true;
        return false;
    }


    public void Evaluate()
    {
        // Every frame in these cases rewrites the rest pose, so toggling off leaves no stale RBF
        // output.
        if (!inited || !evaluationEnabled || data == null || weight <= 0f) {
            HoldAtRest();
            return;
        }

        if (DataChangedSinceInit()) {
            Debug.Log($"CorrectiveBonesSolver '{GetDisplayName()}': data asset changed since Init, re-initializing.");
            // A failed re-Init leaves inited false, so later frames hold at rest until Init is
            // called again.
            if (!Init(initBonesMapping)) {
                HoldAtRest();
                return;
            }
        }

        // Encode driver bones into the point buffer, hemisphere-canonicalized against Identity first, so the
        // live point lies in the same chart the poses were fit in.
        Quaternion identity = Quaternion.identity;
        for (int i = 0; i < driverTransforms.Length; i++) {
            Quaternion r = driverTransforms[i].localRotation;
            // q and -q are the same rotation. Picking the identity hemisphere must match
            // CorrectivePointEncoder.EncodeDriverPoint, or live points land away from the trained
            // poses.
            if (Quaternion.Dot(r, identity) < 0f) r = new Quaternion(-r.x, -r.y, -r.z, -r.w);
            r.Normalize();
            int o = i * floatsPerBone;
            switch (data.pointType) {
                case CharacterRBFData.CharacterRBFPointType.RAW_LOCAL_SPACE:
                    pointScratch[o + 0] = r.x;
                    pointScratch[o + 1] = r.y;
                    pointScratch[o + 2] = r.z;
                    pointScratch[o + 3] = r.w;
                    break;
                case CharacterRBFData.CharacterRBFPointType.ENCODE_TO_3D:
                    Vector3 lv = RBFUtil.Encode(r, identity);
                    pointScratch[o + 0] = lv.x;
                    pointScratch[o + 1] = lv.y;
                    pointScratch[o + 2] = lv.z;
                    break;
            }
        }

        // RBF evaluation -> density-space displacement
        CorrectiveTransformer.Evaluate(pointScratch, controlPoints, nativeWeights,
            data.inputDimension, data.outputDimension, data.options, displacementScratch);

        // Decode + write to each corrective bone. Slerp from rest by weight when blending partially.
        for (int i = 0; i < correctiveBones.Length; i++) {
            // Each bone has 9 doubles: the rotation log at +0, the position offset at +3 and the
            // scale offset at +6, as written by EncodeCorrectiveDelta. Bone 2 reads from 18, 21
            // and 24.
            int slot = i * 9;
            Quaternion predicted = CorrectiveTransformer.DecodeSlot(displacementScratch, slot, correctiveRest[i]);
            Vector3 predPos = CorrectiveTransformer.DecodePosition(displacementScratch, slot + 3, correctiveRestPositions[i]);
            Vector3 predScale = CorrectiveTransformer.DecodeScale(displacementScratch, slot + 6, correctiveRestScales[i]);
            // Full weight writes the prediction directly. Slerp and Lerp at 1 give the same
            // result.
            if (weight >= 1f) {
                correctiveBones[i].localRotation = predicted;
                correctiveBones[i].localPosition = predPos;
                correctiveBones[i].localScale = predScale;
            } else {
                correctiveBones[i].localRotation = Quaternion.Slerp(correctiveRest[i], predicted, weight);
                correctiveBones[i].localPosition = Vector3.Lerp(correctiveRestPositions[i], predPos, weight);
                correctiveBones[i].localScale = Vector3.Lerp(correctiveRestScales[i], predScale, weight);
            }
        }
    }


    /// <summary>
    /// Writes corrective bones back to their captured rest.
    /// Used when the solver is disabled, not initialized, has no asset, or its weight is zero.
    /// </summary>
    public void HoldAtRest()
    {
        if (correctiveBones == null || correctiveRest == null) return;
        // Uses the shorter length so a stale rest array is never read past its end. Position and
        // scale are written only when their lengths match the rotation rest.
        int n = Mathf.Min(correctiveBones.Length, correctiveRest.Length);
        bool havePos = correctiveRestPositions != null && correctiveRestPositions.Length == correctiveRest.Length;
        bool haveScale = correctiveRestScales != null && correctiveRestScales.Length == correctiveRest.Length;
        for (int i = 0; i < n; i++) {
            if (correctiveBones[i] == null) continue;
            correctiveBones[i].localRotation = correctiveRest[i];
            if (havePos) correctiveBones[i].localPosition = correctiveRestPositions[i];
            if (haveScale) correctiveBones[i].localScale = correctiveRestScales[i];
        }
    }


    public string GetDisplayName()
    {
        if (!string.IsNullOrWhiteSpace(displayName)) return displayName;
        return GetBonesLabel();
    }


    public string GetBonesLabel()
    {
        if (driverBones == null || driverBones.Length == 0) return "Unnamed Solver";
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < driverBones.Length; i++) {
            if (i > 0) sb.Append(" + ");
            sb.Append(driverBones[i].ToString());
        }
        return sb.ToString();
    }


    public void Dispose()
    {
        // The IsCreated guards let Dispose be called repeatedly, as Init does before every build.
        if (nativeWeights.IsCreated) nativeWeights.Dispose();
        if (controlPoints.IsCreated) controlPoints.Dispose();
        if (pointScratch.IsCreated) pointScratch.Dispose();
        if (displacementScratch.IsCreated) displacementScratch.Dispose();
        inited = false;
    }
}
