/*
 * Adjusts blendshape weights on one or more target meshes from the weights of a driver mesh,
 * following rules from a profile. Build turns rule names into indices once: it strips mesh
 * prefixes and splits symmetric rules into Left/Right pairs. It then caches, for each target, its
 * resolved rules, the driven indices they touch and weight buffers, plus the combined set of
 * driver indices. ProcessOneFrame runs from LateUpdate on those caches and writes back only the
 * weights that moved. Build must run again after profile, target or mesh changes, because the
 * frame pass trusts the cached indices.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Generic blendshape constraint engine. Drives one or more SkinnedMeshRenderer targets
/// using rules from a <see cref="BlendShapeConstraintProfile"/> ScriptableObject.
///
/// Rules reference blendshapes by base name (without mesh prefix). The remapper
/// auto-matches names against each target's sharedMesh at build time, so different
/// meshes or prefixed exports (e.g. ARWorldTrackingCharacterBase.noseSneerLeft) work
/// transparently.
///
/// Supports MaxClamp (ceiling only), MinClamp (floor only), and Drive (set the value,
/// additive when several drive rules target the same shape).
/// </summary>
[ExecuteAlways]
[DefaultExecutionOrder(-100)]
public class BlendShapeConstraintRemapper : MonoBehaviour {
    /// <summary>Mesh whose blendshapes drive the rules (usually the face with the 52 ARKit shapes).
    /// When empty, the first target is used.</summary>
    [Tooltip("Mesh whose blendshapes drive the rules (usually the face with the 52 ARKit shapes). When empty, the first target is used.")]
    public SkinnedMeshRenderer driverSource;

    /// <summary>Meshes whose blendshapes are driven/clamped by the rules.
    /// Driven shapes may live on a different mesh than the driver.</summary>
    [Tooltip("Meshes whose blendshapes are driven/clamped by the rules. Driven shapes may live on a different mesh than the driver.")]
    public SkinnedMeshRenderer[] targets;
    /// <summary>
    /// When null, Build clears every cache and the frame pass returns at once.
    /// </summary>
    public BlendShapeConstraintProfile profile;

    /// <summary>
    /// When set, Build logs each step and skipped rule, and the frame pass logs every rule that
    /// changes a weight, formatting strings every frame.
    /// </summary>
    [SerializeField] private bool debugLog;

    // Expanded rules (symmetric pairs split) — reused across Build calls
    private readonly List<ExpandedRule> expandBuffer = new List<ExpandedRule>();
    /// <summary>
    /// Parallel to expandBuffer: entry e holds the driver-mesh index of expandBuffer[e].driverName,
    /// or -1 when the driver mesh has no such shape.
    /// </summary>
    private readonly List<int> expandedDriverIndices = new List<int>();

    // Reusable temp collections (no per-build allocation)
    private readonly List<ResolvedRule> resolvedBuffer = new List<ResolvedRule>();
    /// <summary>
    /// Removes duplicate driven indices of one target before they become
    /// TargetData.relevantIndices.
    /// </summary>
    private readonly HashSet<int> relevantIndexSet = new HashSet<int>();
    /// <summary>
    /// Driver indices used by resolved rules on any target; Build copies it into driverIndices so
    /// ReadDriverWeights reads only those.
    /// </summary>
    private readonly HashSet<int> driverIndexSet = new HashSet<int>();
    /// <summary>
    /// Base name to index for the target being processed; it is refilled per target and also used
    /// while gathering the union. Case-insensitive, so "JawOpen" and "jawOpen" match.
    /// </summary>
    private readonly Dictionary<string, int> nameMapBuffer = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Base name to index on the driver mesh, built once per Build before nameMapBuffer is reused.
    /// </summary>
    private readonly Dictionary<string, int> driverNameMapBuffer = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Base names found on any target; symmetric detection for driven names checks this set, so a
    /// pair present on any target counts.
    /// </summary>
    private readonly HashSet<string> drivenNamesUnionBuffer = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One rule after symmetric splitting, still referring to shapes by base name.
    /// </summary>
    public struct ExpandedRule {
        public string driverName, drivenName;
        public AnimationCurve curve;
        public ConstraintMode mode;
    }

    /// <summary>
    /// A rule bound to concrete indices: driverIndex on the driver mesh and drivenIndex on one
    /// target mesh.
    /// </summary>
    public struct ResolvedRule {
        public int driverIndex;
        public int drivenIndex;
        public string driverName;
        public string drivenName;
        public AnimationCurve curve;
        public ConstraintMode mode;
        /// <summary>
        /// True when an earlier Drive rule in the same target's list drives the same index, so this
        /// rule adds to that result instead of overwriting it.
        /// </summary>
        public bool addsToEarlierDrive;
    }

    /// <summary>
    /// Cached state for one target, filled by Build and read by ProcessOneFrame.
    /// </summary>
    public struct TargetData {
        public SkinnedMeshRenderer smr;
        public List<ResolvedRule> rules;
        /// <summary>
        /// Both buffers are sized to the mesh's blendshape count, but each frame fills only the
        /// entries listed in relevantIndices.
        /// </summary>
        public float[] inputBuffer;
        public float[] outputBuffer;
        /// <summary>
        /// Distinct driven indices of this target's rules; only these weights are read and written
        /// each frame.
        /// </summary>
        public int[] relevantIndices;
    }

    /// <summary>
    /// Parallel to targets; a null target or a target without a mesh keeps a default entry with
    /// null rules, which the frame pass skips.
    /// </summary>
    private TargetData[] resolvedTargets;
    private SkinnedMeshRenderer resolvedDriverSource;
    /// <summary>
    /// Indexed by the driver mesh's blendshape index; only entries listed in driverIndices are
    /// refreshed each frame.
    /// </summary>
    private float[] driverBuffer;
    private int[] driverIndices;

    /// <summary>
    /// Time.frameCount of the last frame in which any rule changed a weight on any target; it stays
    /// 0 until that first happens.
    /// </summary>
    private int lastFrameAppliedValue;

    // --- Properties ---

    public TargetData[] ResolvedTargetsData => resolvedTargets;
    public SkinnedMeshRenderer ResolvedDriverSource => resolvedDriverSource;
    public float[] DriverBuffer => driverBuffer;
    public int LastFrameApplied => lastFrameAppliedValue;

    // --- Lifecycle ---

    void OnEnable() {
        // ExecuteAlways makes this run in edit mode too, so the caches exist before the first
        // LateUpdate.
        Build();
    }

    void OnValidate() {
        // Rebuilds after any inspector edit, because changed rules or targets make the cached
        // indices stale.
        Build();
    }

    // --- Public API ---

    public void Refresh() {
        // Call this after swapping meshes, targets or the profile from code; the frame pass does
        // not notice such changes on its own.
        Build();
    }

    void LateUpdate() {
        // LateUpdate runs after animation has written this frame's weights, so the rules adjust
        // the animated values.
        ProcessOneFrame();
    }

    public void ProcessOneFrame() {
        // The same checks as Build's opening guard, repeated because fields can change between
        // builds.
        if (profile == null || targets == null || targets.Length == 0) return;
        if (profile.rules == null || profile.rules.Count == 0) return;
        if (resolvedTargets == null) return;
        // The driver may have lost its mesh since the last Build.
        if (resolvedDriverSource == null || resolvedDriverSource.sharedMesh == null) return;

        ReadDriverWeights();

        for (int t = 0; t < resolvedTargets.Length; t++) {
            // By reference, so buffers reallocated by EnsureBuffers are stored back into the
            // array.
            ref var td = ref resolvedTargets[t];
            if (td.smr == null || td.rules == null || td.rules.Count == 0) continue;

            var mesh = td.smr.sharedMesh;
            if (mesh == null) continue;

            int count = mesh.blendShapeCount;
            // Grows the buffers when the mesh now has more shapes than they hold.
            EnsureBuffers(ref td, count);

            // Input keeps the weights as found this frame, and output starts equal to it, so
            // clamps compare against the current value and untouched shapes show no difference.
            for (int k = 0; k < td.relevantIndices.Length; k++) {
                int idx = td.relevantIndices[k];
                float v = td.smr.GetBlendShapeWeight(idx);
                td.inputBuffer[idx] = v;
                td.outputBuffer[idx] = v;
            }

            bool applied = false;

            for (int i = 0; i < td.rules.Count; i++) {
                var rule = td.rules[i];
                // Weights run from 0 to 100, while curves work on 0 to 1. For example, a driver
                // weight of 60 becomes 0.6; if the curve returns 0.25, the result is 25.
                float driverValue = driverBuffer[rule.driverIndex] * 0.01f;
                float curveOutput = rule.curve.Evaluate(driverValue) * 100f;

                // A ceiling only: a driven weight of 40 with curveOutput 25 drops to 25, while a
                // weight of 10 stays.
                if (rule.mode == ConstraintMode.MaxClamp) {
                    if (td.outputBuffer[rule.drivenIndex] > curveOutput) {
                        if (debugLog) {
                            Debug.Log($"[BSRemapper] {rule.driverName}={driverValue:F2} → clamping {rule.drivenName} from {td.outputBuffer[rule.drivenIndex]:F1} to {curveOutput:F1}");
                        }
                        td.outputBuffer[rule.drivenIndex] = curveOutput;
                        applied = true;
                    }
                }
                else if (rule.mode == ConstraintMode.MinClamp) {
                    // A floor only: the weight rises to curveOutput when below it and is left
                    // alone otherwise.
                    if (td.outputBuffer[rule.drivenIndex] < curveOutput) {
                        if (debugLog) {
                            Debug.Log($"[BSRemapper] {rule.driverName}={driverValue:F2} → raising {rule.drivenName} from {td.outputBuffer[rule.drivenIndex]:F1} to {curveOutput:F1}");
                        }
                        td.outputBuffer[rule.drivenIndex] = curveOutput;
                        applied = true;
                    }
                }
                else {
                    // Drive replaces the current weight with the curve result, or adds to an
                    // earlier Drive result on the same index, capped at 100. For example, two
                    // drives giving 70 and 50 produce 70, then 120, capped to 100.
                    float driveValue = curveOutput;
                    if (rule.addsToEarlierDrive) {
                        driveValue += td.outputBuffer[rule.drivenIndex];
                        if (driveValue > 100f) driveValue = 100f;
                    }
                    td.outputBuffer[rule.drivenIndex] = driveValue;
                    // Counts as a change only when the final value differs from this frame's input
                    // by more than 0.001, so driving a shape to the weight it already has changes
                    // nothing.
                    float inputDiff = driveValue - td.inputBuffer[rule.drivenIndex];
                    if (inputDiff > 0.001f || inputDiff < -0.001f) {
                        if (debugLog) {
                            Debug.Log($"[BSRemapper] {rule.driverName}={driverValue:F2} → driving {rule.drivenName} to {driveValue:F1}");
                        }
                        applied = true;
                    }
                }
            }

            // Writes back only indices whose output differs from input by more than 0.001, so
            // unchanged shapes cost no SetBlendShapeWeight call.
            if (applied) {
                lastFrameAppliedValue = Time.frameCount;
                for (int k = 0; k < td.relevantIndices.Length; k++) {
                    int idx = td.relevantIndices[k];
                    float diff = td.outputBuffer[idx] - td.inputBuffer[idx];
                    if (diff > 0.001f || diff < -0.001f) {
                        td.smr.SetBlendShapeWeight(idx, td.outputBuffer[idx]);
                    }
                }
            }
        }
    }

    // --- Internals ---

    private void ReadDriverWeights() {
        // The buffer only grows; it is sized to the driver mesh's current shape count.
        int driverCount = resolvedDriverSource.sharedMesh.blendShapeCount;
        if (driverBuffer == null || driverBuffer.Length < driverCount) {
            driverBuffer = new float[driverCount];
        }
        // Stays null until a Build gets past its driver check.
        if (driverIndices == null) return;
        for (int i = 0; i < driverIndices.Length; i++) {
            int idx = driverIndices[i];
            // Skips cached indices beyond the driver mesh's current count, which leaves their old
            // values in the buffer.
            if (idx < driverCount) {
                driverBuffer[idx] = resolvedDriverSource.GetBlendShapeWeight(idx);
            }
        }
    }

    /// <summary>
    /// Reallocates both buffers only when the input buffer is missing or too short; old contents
    /// are dropped, and the frame pass refills relevant entries before using them.
    /// </summary>
    private static void EnsureBuffers(ref TargetData td, int count) {
        if (td.inputBuffer != null && td.inputBuffer.Length >= count) return;
        td.inputBuffer = new float[count];
        td.outputBuffer = new float[count];
    }

    /// <summary>
    /// An assigned driverSource is returned even without a mesh; Build checks the mesh afterwards.
    /// Otherwise the first target that has a mesh is used.
    /// </summary>
    private SkinnedMeshRenderer ResolveDriverSource() {
        if (driverSource != null) return driverSource;
        for (int i = 0; i < targets.Length; i++) {
            if (targets[i] != null && targets[i].sharedMesh != null) return targets[i];
        }
        return null;
    }

    /// <summary>
    /// Rebuilds every cache: driver resolution, name maps, rule expansion, per-target resolution
    /// and the combined driver index list.
    /// </summary>
    private void Build() {
        // Clearing resolvedTargets makes ProcessOneFrame return early until a later Build
        // succeeds.
        if (profile == null || targets == null || profile.rules == null) {
            resolvedTargets = null;
            resolvedDriverSource = null;
            return;
        }

        resolvedDriverSource = ResolveDriverSource();
        if (resolvedDriverSource == null || resolvedDriverSource.sharedMesh == null) {
            resolvedTargets = null;
            return;
        }

        // --- Build union of driven blendshape names across ALL targets ---
        BuildNameMap(resolvedDriverSource, driverNameMapBuffer);
        // The driver map is built first because nameMapBuffer is reused per target; the union lets
        // symmetric detection see driven shapes on any target.
        drivenNamesUnionBuffer.Clear();
        for (int i = 0; i < targets.Length; i++) {
            var smr = targets[i];
            if (smr == null || smr.sharedMesh == null) continue;
            BuildNameMap(smr, nameMapBuffer);
            foreach (var kvp in nameMapBuffer) {
                drivenNamesUnionBuffer.Add(kvp.Key);
            }
        }

        // --- Expand profile rules ---
        ExpandRules(profile.rules, expandBuffer, driverNameMapBuffer, drivenNamesUnionBuffer);
        if (debugLog) {
            Debug.Log($"[BSRemapper] {profile.rules.Count} profile rules → {expandBuffer.Count} expanded rules");
        }

        // --- Pre-compute driver indices for expanded rules ---
        expandedDriverIndices.Clear();
        // Looked up once here, because the driver index is the same for every target.
        for (int e = 0; e < expandBuffer.Count; e++) {
            bool found = driverNameMapBuffer.TryGetValue(expandBuffer[e].driverName, out int dIdx);
            expandedDriverIndices.Add(found ? dIdx : -1);
        }

        // --- Resolve each target mesh ---
        if (resolvedTargets == null || resolvedTargets.Length != targets.Length) {
            // Reallocated only when the target count changes; otherwise existing entries keep
            // their rule lists and buffers for reuse.
            resolvedTargets = new TargetData[targets.Length];
        }

        // Cleared once before the loop so it gathers driver indices from all targets together.
        driverIndexSet.Clear();

        for (int t = 0; t < targets.Length; t++) {
            var smr = targets[t];
            if (smr == null || smr.sharedMesh == null) {
                // Clears data left from an earlier Build, so a target that lost its mesh is
                // skipped.
                resolvedTargets[t] = default;
                continue;
            }

            BuildNameMap(smr, nameMapBuffer);
            if (debugLog) {
                Debug.Log($"[BSRemapper] Target '{smr.name}': {nameMapBuffer.Count} blendshapes on mesh");
            }

            resolvedBuffer.Clear();
            for (int e = 0; e < expandBuffer.Count; e++) {
                var rule = expandBuffer[e];
                int dIdx = expandedDriverIndices[e];
                bool dFound = nameMapBuffer.TryGetValue(rule.drivenName, out int driven);
                // A rule applies to this target only if its driver exists on the driver mesh and
                // its driven shape exists on this mesh.
                if (dIdx < 0 || !dFound) {
                    if (debugLog) {
                        Debug.LogWarning($"[BSRemapper] Rule skipped on '{smr.name}': {rule.driverName}→{rule.drivenName} (driver {(dIdx >= 0 ? "OK" : "NOT FOUND on driver mesh")}, driven {(dFound ? "OK" : "NOT FOUND")})");
                    }
                    continue;
                }
                // The drive check looks only at rules already added for this target, so the first
                // Drive on an index overwrites and each later one adds.
                resolvedBuffer.Add(new ResolvedRule {
                    driverIndex = dIdx,
                    drivenIndex = driven,
                    driverName = rule.driverName,
                    drivenName = rule.drivenName,
                    curve = rule.curve,
                    mode = rule.mode,
                    addsToEarlierDrive = rule.mode == ConstraintMode.Drive && HasDriveRule(resolvedBuffer, driven)
                });
                // Only driver indices of rules that resolved on some target are read each frame.
                driverIndexSet.Add(dIdx);
            }
            if (debugLog) {
                Debug.Log($"[BSRemapper] Target '{smr.name}': {resolvedBuffer.Count}/{expandBuffer.Count} rules resolved");
            }

            int blendShapeCount = smr.sharedMesh.blendShapeCount;

            ref var td = ref resolvedTargets[t];
            td.smr = smr;
            // The existing list is reused to avoid a new allocation on every Build.
            if (td.rules == null) {
                td.rules = new List<ResolvedRule>(resolvedBuffer);
            }
            else {
                td.rules.Clear();
                td.rules.AddRange(resolvedBuffer);
            }

            relevantIndexSet.Clear();
            for (int i = 0; i < resolvedBuffer.Count; i++) {
                relevantIndexSet.Add(resolvedBuffer[i].drivenIndex);
            }
            // The order follows the hash set, which does not matter because each index is handled
            // on its own.
            td.relevantIndices = new int[relevantIndexSet.Count];
            relevantIndexSet.CopyTo(td.relevantIndices);

            EnsureBuffers(ref td, blendShapeCount);
        }

        // A new array each Build, holding the driver indices used by any target.
        driverIndices = new int[driverIndexSet.Count];
        driverIndexSet.CopyTo(driverIndices);
    }

    /// <summary>
    /// Linear scan over the rules resolved so far for the current target.
    /// </summary>
    private static bool HasDriveRule(List<ResolvedRule> rules, int drivenIndex) {
        for (int i = 0; i < rules.Count; i++) {
            if (rules[i].mode == ConstraintMode.Drive && rules[i].drivenIndex == drivenIndex)
                return true;
        }
        return false;
    }

    /// <summary>
    /// A name counts as a symmetric base when both name+"Left" and name+"Right" exist, for example
    /// "mouthSmile" with "mouthSmileLeft" and "mouthSmileRight"; the map's comparer makes this
    /// case-insensitive.
    /// </summary>
    private static bool HasSymmetricPair(string name, Dictionary<string, int> nameMap) {
        return nameMap.ContainsKey(name + "Left") && nameMap.ContainsKey(name + "Right");
    }

    /// <summary>
    /// The same test against the case-insensitive union of target shape names.
    /// </summary>
    private static bool HasSymmetricPair(string name, HashSet<string> names) {
        return names.Contains(name + "Left") && names.Contains(name + "Right");
    }

    /// <summary>
    /// Rules with an empty name are dropped, and non-symmetric rules are copied as they are. A
    /// symmetric rule treats each side as a base when BlendShapeNames lists it or its Left/Right
    /// pair exists. For example, "eyeBlink" driving "cheekSquint", with both paired, becomes
    /// eyeBlinkLeft→cheekSquintLeft and eyeBlinkRight→cheekSquintRight.
    /// </summary>
    private static void ExpandRules(List<BlendShapeConstraintRule> rules, List<ExpandedRule> result,
        Dictionary<string, int> driverNameMap, HashSet<string> drivenNames) {
        result.Clear();
        foreach (var rule in rules) {
            if (string.IsNullOrEmpty(rule.driverName) || string.IsNullOrEmpty(rule.drivenName)) continue;

            if (!rule.isSymmetric) {
                result.Add(new ExpandedRule {
                    driverName = rule.driverName,
                    drivenName = rule.drivenName,
                    curve = rule.remapCurve,
                    mode = rule.mode
                });
                continue;
            }

            bool driverIsBase = BlendShapeNames.IsSymmetricBase(rule.driverName) || HasSymmetricPair(rule.driverName, driverNameMap);
            bool drivenIsBase = BlendShapeNames.IsSymmetricBase(rule.drivenName) || HasSymmetricPair(rule.drivenName, drivenNames);

            if (driverIsBase && drivenIsBase) {
                result.Add(new ExpandedRule {
                    driverName = rule.driverName + "Left",
                    drivenName = rule.drivenName + "Left",
                    curve = rule.remapCurve,
                    mode = rule.mode
                });
                result.Add(new ExpandedRule {
                    driverName = rule.driverName + "Right",
                    drivenName = rule.drivenName + "Right",
                    curve = rule.remapCurve,
                    mode = rule.mode
                });
            }
            else if (driverIsBase) {
                // Both driver sides act on the one driven shape. Under Drive, the second rule adds
                // to the first, capped at 100; under MaxClamp, the lower ceiling wins.
                result.Add(new ExpandedRule {
                    driverName = rule.driverName + "Left",
                    drivenName = rule.drivenName,
                    curve = rule.remapCurve,
                    mode = rule.mode
                });
                result.Add(new ExpandedRule {
                    driverName = rule.driverName + "Right",
                    drivenName = rule.drivenName,
                    curve = rule.remapCurve,
                    mode = rule.mode
                });
            }
            else if (drivenIsBase) {
                // One unpaired driver feeds both sides of the driven pair.
                result.Add(new ExpandedRule {
                    driverName = rule.driverName,
                    drivenName = rule.drivenName + "Left",
                    curve = rule.remapCurve,
                    mode = rule.mode
                });
                result.Add(new ExpandedRule {
                    driverName = rule.driverName,
                    drivenName = rule.drivenName + "Right",
                    curve = rule.remapCurve,
                    mode = rule.mode
                });
            }
            else {
                // Marked symmetric, but neither name has a pair, so the rule stays single.
                result.Add(new ExpandedRule {
                    driverName = rule.driverName,
                    drivenName = rule.drivenName,
                    curve = rule.remapCurve,
                    mode = rule.mode
                });
            }
        }
    }

    /// <summary>
    /// Keys are the text after the last '.', so "prefix.noseSneerLeft" maps as "noseSneerLeft".
    /// When two shapes share a base name, ignoring case, the higher index wins.
    /// </summary>
    private static void BuildNameMap(SkinnedMeshRenderer smr, Dictionary<string, int> map) {
        map.Clear();
        var mesh = smr.sharedMesh;
        for (int i = 0; i < mesh.blendShapeCount; i++) {
            string fullName = mesh.GetBlendShapeName(i);
            int dotIndex = fullName.LastIndexOf('.');
            string baseName = dotIndex >= 0 ? fullName.Substring(dotIndex + 1) : fullName;
            map[baseName] = i;
        }
    }
}
