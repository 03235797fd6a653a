/*
 * Builds per-character copies of corrective solvers: each copy keeps the source's settings, data
 * and rest-pose fields as assigned, and gets a new correctiveBones array. That array is rebuilt by
 * looking up each source bone's name in a name-to-transform dictionary. BuildNameToBone supplies
 * that dictionary from a character root, reusing one static dictionary and list, so its result
 * must be consumed before the next call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Retargets corrective-solver clones onto an armature whose bone names match.
/// </summary>
public static class CorrectiveBonesOutfitUtil {
    /// <summary>
    /// Clones every source solver onto the character, remapping bone references by name; source
    /// solvers are never mutated.
    /// </summary>
    public static CorrectiveBonesSolver[] CloneForCharacter(
        CorrectiveBonesSolver[] source,
        Dictionary<string, Transform> nameToBone) {
        // A null source yields an empty array. Non-null arrays must hold no null entries, because
        // CloneSolver reads their fields directly.
        if (source == null) {
            return Array.Empty<CorrectiveBonesSolver>();
        }

        CorrectiveBonesSolver[] result = new CorrectiveBonesSolver[source.Length];
        for (int i = 0; i < source.Length; i++) {
            result[i] = CloneSolver(source[i], nameToBone);
        }

        return result;
    }

    public static CorrectiveBonesSolver CloneSolver(
        CorrectiveBonesSolver source,
        Dictionary<string, Transform> nameToBone) {
        // Only correctiveBones is rebuilt; every other field is assigned straight from the source.
        CorrectiveBonesSolver cloned = new CorrectiveBonesSolver {
            displayName = source.displayName,
            driverBones = source.driverBones,
            data = source.data,
            evaluationEnabled = source.evaluationEnabled,
            weight = source.weight,
            // Same skeleton topology, so the captured rest poses carry over verbatim.
            correctiveRest = source.correctiveRest,
            correctiveRestPositions = source.correctiveRestPositions,
            correctiveRestScales = source.correctiveRestScales,
            correctiveBones = RemapBones(source, nameToBone)
        };

        return cloned;
    }

    /// <summary>
    /// The result is index-aligned with the source array. A null template, or a name missing from
    /// the character, leaves a null slot and logs an error instead of throwing.
    /// </summary>
    private static Transform[] RemapBones(CorrectiveBonesSolver source, Dictionary<string, Transform> nameToBone) {
        if (source.correctiveBones == null) {
            return null;
        }

        Transform[] result = new Transform[source.correctiveBones.Length];
        for (int i = 0; i < result.Length; i++) {
            Transform template = source.correctiveBones[i];
            if (template == null) {
                Debug.LogError(
                    $"CorrectiveBonesSolver '{source.GetDisplayName()}': correctiveBones[{i}] is null.");
                continue;
            }

            // On a miss, TryGetValue writes null into result[i], so the slot stays empty.
            if (!nameToBone.TryGetValue(template.name, out result[i])) {
                Debug.LogError(
                    $"CorrectiveBonesSolver '{source.GetDisplayName()}': bone '{template.name}' not found on the " +
                    $"character.");
            }
        }

        return result;
    }

    /// <summary>
    /// Bone name-to-transform lookup for a character root, including inactive bones. Shared
    /// scratch — consume before calling again.
    /// </summary>
    public static Dictionary<string, Transform> BuildNameToBone(Transform root) {
        sharedNameToBone.Clear();
        sharedBones.Clear();
        // The true argument includes inactive objects, and the root's own transform is included as
        // well.
        root.GetComponentsInChildren(true, sharedBones);
        foreach (Transform bone in sharedBones) {
            // Indexer assignment rather than Add, so a repeated name does not throw; the last
            // transform found with that name wins.
            sharedNameToBone[bone.name] = bone;
        }
        sharedBones.Clear();
        return sharedNameToBone;
    }

    /// <summary>
    /// Shared across calls; each call clears and refills this same dictionary instance.
    /// </summary>
    private static readonly Dictionary<string, Transform> sharedNameToBone = new Dictionary<string, Transform>();
    private static readonly List<Transform> sharedBones = new List<Transform>();
}
