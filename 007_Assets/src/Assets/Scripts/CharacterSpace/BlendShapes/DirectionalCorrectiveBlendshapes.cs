using UnityEngine;

/// <summary>
/// Drives corrective blendshapes based on how a joint's local rotation deviates
/// from its rest pose. Designed specifically for joints with extraordinary range
/// of motion such as hips, shoulders, and wrists.
///
/// The system works in three phases:
///   1. Capture — Records the rest direction and discrete control point directions
///      the bone should point toward.
///   2. Solve — Fits Radial Basis Function (RBF) blend weights so that the response
///      curve passes through each control point's blendshape weight at its target
///      direction, while smoothly decaying back to zero everywhere else.
///   3. Evaluate — At runtime, computes the bone's local forward direction each
///      frame, measures its angular distance from each control point via RBF kernels,
///      and drives the corresponding blendshape weight.
///
/// RBF-based evaluation guarantees exact peak matching at control points while
/// maintaining smooth interpolation between them. Each special direction produces
/// an independent blendshape with a multi-dimensional response curve — no scalar
/// channel decomposition, no shared state between control points.
/// </summary>
[ExecuteAlways]
public class DirectionalCorrectiveBlendshapes : MonoBehaviour
{
    /// <summary>
    /// Indexed [group][control point] by position. -1 means the blendshape was not found and is
    /// skipped.
    /// </summary>
    private int[][] cachedBlendshapeIndices;
    private bool initialized;

    [System.Serializable]
    public class ControlPoint
    {
        /// <summary>Name of the blendshape on the target SkinnedMeshRenderer that this control point drives.</summary>
        public string blendShapeName;
        public Vector3 targetDirection;
        public bool useResponseCurve;
        /// <summary>AnimationCurve that maps the shape's normalized directional response [0, 1] to blend weight [0, 1].</summary>
        public AnimationCurve responseCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);

        [HideInInspector]
        public float[] rbfWeights = System.Array.Empty<float>();
    }
    
    [System.Serializable]
    public class SolveData
    {
        public Vector3 restDirection;
        [HideInInspector]
        public float sigma;
        /// <summary>
        /// Not serialized. It is derived from sigma in RebuildCache on enable and on validate.
        /// </summary>
        [System.NonSerialized]
        public double epsilon;
        /// <summary>Each entry produces its own independent blendshape.</summary>
        public ControlPoint[] controlPoints = System.Array.Empty<ControlPoint>();
    }

    /// <summary>A bone, its tip reference, and the control points that drive blendshape weights.</summary>
    [System.Serializable]
    public class BoneGroup
    {
        /// <summary>The joint whose local rotation is being measured (e.g. upper leg for hips, upper arm for shoulders, lower arm for wrists).</summary>
        public Transform bone;
        public Transform tipBone;
        public SkinnedMeshRenderer targetMesh;
        public SolveData solveData = new();
    }
    
    [SerializeField] private BoneGroup[] groups = System.Array.Empty<BoneGroup>();

    /// <summary>
    /// The setter does not rebuild the cache. Because cached indices are positional, call
    /// RebuildCache after replacing groups or control point arrays.
    /// </summary>
    public BoneGroup[] Groups { get => groups; set => groups = value; }

    private void OnEnable() => RebuildCache();
    
    private void OnValidate() => RebuildCache();

    /// <summary>
    /// Pre-resolves blendshape indices so <see cref="Evaluate"/> doesn't look them
    /// up by name every frame. Called automatically on enable and inspector changes.
    /// Call manually after programmatically changing blendshape names on a control point.
    /// </summary>
    public void RebuildCache()
    {
        // With no groups, initialized is not set, so Evaluate does nothing.
        if (groups == null)
            return;

        cachedBlendshapeIndices = new int[groups.Length][];

        for (int i = 0; i < groups.Length; i++)
        {
            var group = groups[i];
            var data = group.solveData;

            if (data.controlPoints == null)
            {
                cachedBlendshapeIndices[i] = System.Array.Empty<int>();
                continue;
            }

            cachedBlendshapeIndices[i] = new int[data.controlPoints.Length];
            var mesh = group.targetMesh;

            for (int j = 0; j < data.controlPoints.Length; j++)
            {
                var cp = data.controlPoints[j];
                if (mesh != null && mesh.sharedMesh != null && !string.IsNullOrEmpty(cp.blendShapeName))
                {
                    cachedBlendshapeIndices[i][j] = mesh.sharedMesh.GetBlendShapeIndex(cp.blendShapeName);
                }
                else
                {
                    cachedBlendshapeIndices[i][j] = -1;
                }
            }

            // Gaussian width in radians, where epsilon = 1 / (2σ²). For example, σ = 0.5 gives
            // 2.0. A sigma of zero or less gives 0, which IsSolved rejects.
            data.epsilon = data.sigma > 0f ? 1.0 / (2.0 * data.sigma * data.sigma) : 0.0;
        }

        initialized = true;
    }

    // ================================================================
    //  Validation and helpers (called from the editor inspector)
    // ================================================================

    /// <summary>Returns true when the solve data has valid RBF weights for every control point.</summary>
    public static bool IsSolved(BoneGroup group)
    {
        var data = group.solveData;
        if (data.sigma <= 0f)
            return false;
        // One weight per control point plus one for the rest direction.
        int rbfCount = data.controlPoints.Length + 1;
        foreach (var cp in data.controlPoints)
        {
            if (cp.rbfWeights == null || cp.rbfWeights.Length != rbfCount)
                return false;
        }
        // A group with no control points counts as unsolved.
        return data.controlPoints.Length > 0;
    }

    /// <summary>
    /// Computes the RBF response of a single control point for a given direction.
    /// Useful for editor visualization of the response.
    /// </summary>
    public static float EvaluateRBF(BoneGroup group, int controlPointIndex, Vector3 currentDir)
    {
        var data = group.solveData;
        int cpCount = data.controlPoints.Length;
        double eps = data.epsilon;
        float[] weights = data.controlPoints[controlPointIndex].rbfWeights;

        // Distances are angles in radians between directions in the parent's space.
        float rawDist = AngularDistance(currentDir, data.restDirection);
        float phiRest = (float)RBFKernel.Compute(rawDist, RBFKernelType.Gaussian, eps);
        float val = weights[0] * phiRest;

        for (int j = 0; j < cpCount; j++)
        {
            rawDist = AngularDistance(currentDir, data.controlPoints[j].targetDirection);
            float phi = (float)RBFKernel.Compute(rawDist, RBFKernelType.Gaussian, eps);
            val += weights[j + 1] * phi;
        }
        // Kept in 0..1 before the response curve and the ×100 blendshape scale.
        return Mathf.Clamp01(val);
    }

    public static float AngularDistance(Vector3 a, Vector3 b)
    {
        // Clamping stops rounding from pushing Acos outside its domain and returning NaN.
        float dot = Mathf.Clamp(Vector3.Dot(a, b), -1f, 1f);
        return Mathf.Acos(dot);
    }

    /// <summary>
    /// Expressed in the parent's space, so only the joint's own rotation counts, not the
    /// character's world orientation. If bone and tip coincide, this is a zero vector, which lies
    /// π/2 from every direction.
    /// </summary>
    public static Vector3 ComputeLocalDirection(Transform bone, Transform tipBone)
    {
        var direction = (tipBone.position - bone.position).normalized;
        if (bone.parent != null)
            return bone.parent.InverseTransformDirection(direction).normalized;
        return direction;
    }

    #region Runtime evaluation

    /// <summary>
    /// ExecuteAlways means this also runs in edit mode.
    /// </summary>
    private void LateUpdate() => Evaluate();

    /// <summary>
    /// Reads each bone's current rotation, computes every control point's
    /// blendshape weight via RBF summation, and applies the results.
    /// Runs in <c>LateUpdate</c> so it layers on top of the animation pass.
    ///
    /// For each control point the evaluation is:
    ///   value = rbfWeights[0] × φ(distToRest) + Σ rbfWeights[j+1] × φ(distToCP[j])
    ///
    /// Where φ is a Gaussian RBF kernel. The weights are computed offline by the editor solver.
    /// </summary>
    public void Evaluate()
    {
        if (!initialized)
            return;

        for (int g = 0; g < groups.Length; g++)
        {
            var group = groups[g];
            if (group.bone == null || group.tipBone == null || group.targetMesh == null)
                continue;
            if (!IsSolved(group))
                continue;

            var currentDir = ComputeLocalDirection(group.bone, group.tipBone);
            var data = group.solveData;

            for (int k = 0; k < data.controlPoints.Length; k++)
            {
                // Assumes the cache matches the current control point count.
                if (cachedBlendshapeIndices[g][k] < 0) continue;

                var controlPoint = data.controlPoints[k];
                float response = EvaluateRBF(group, k, currentDir);

                if (controlPoint.useResponseCurve)
                    response = controlPoint.responseCurve.Evaluate(response);

                group.targetMesh.SetBlendShapeWeight(cachedBlendshapeIndices[g][k], response * 100f);
            }
        }
    }

    #endregion

    #region Scene gizmo

    private void OnDrawGizmosSelected()
    {
        if (groups == null)
            return;

        foreach (var group in groups)
        {
            if (group.bone == null || group.tipBone == null)
                continue;

            var origin = group.bone.position;
            // Rays are half the bone length: green for rest, red for targets, cyan for the current
            // direction.
            float len = (group.tipBone.position - origin).magnitude * 0.5f;
            var parent = group.bone.parent;
            var data = group.solveData;

            // Directions that are nearly zero are treated as unset and not drawn.
            if (data.restDirection.sqrMagnitude > 0.001f)
            {
                Gizmos.color = Color.green;
                var restWorld = parent != null ? parent.TransformDirection(data.restDirection) : data.restDirection;
                Gizmos.DrawRay(origin, restWorld * len);
            }

            if (data.controlPoints != null)
            {
                foreach (var cp in data.controlPoints)
                {
                    if (cp.targetDirection.sqrMagnitude > 0.001f)
                    {
                        Gizmos.color = Color.red;
                        var targetWorld = parent != null ? parent.TransformDirection(cp.targetDirection) : cp.targetDirection;
                        Gizmos.DrawRay(origin, targetWorld * len);
                    }
                }
            }

            Gizmos.color = Color.cyan;
            Gizmos.DrawRay(origin, (group.tipBone.position - origin).normalized * len);
        }
    }

    #endregion
}
