/*
 * Drives blend shape weights from the rotation angle between pairs of bones, for corrective shapes
 * on skinned meshes. CacheIndices looks up each entry's blend shape index by name on enable and on
 * every inspector change. LateUpdate then reads the cached index, measures the parent-child angle
 * and writes the weight after the frame's animation has posed the bones. ExecuteAlways makes this
 * run in edit mode too.
 */
using UnityEngine;

[ExecuteAlways]
public class CorrectiveBlendshapes : MonoBehaviour
{
    public enum DriveMode
    {
        Curve,   // используем AnimationCurve (многоточечный профиль)
        Numeric  // linear profile: 0 at angleStart, 1 at angleFull
    }

    [System.Serializable]
    public class CorrectiveEntry
    {
        public Transform parentBone;
        public Transform childBone;
        public SkinnedMeshRenderer targetMesh;
        public string blendShapeName;

        public DriveMode mode = DriveMode.Curve;

        public float angleStart;
        /// <summary>
        /// The default curve maps 0..180 degrees linearly onto 0..1, so 90 degrees gives 0.5.
        /// </summary>
        public AnimationCurve curve = AnimationCurve.Linear(0, 0, 180, 1);
        public float angleFull = 90f;
    }

    [SerializeField]
    private CorrectiveEntry[] entries = System.Array.Empty<CorrectiveEntry>();

    public CorrectiveEntry[] Entries => entries;

    // Кэш, чтобы не искать индексы каждый кадр
    private int[] _cachedIndices;
    private bool _initialized;

    void OnEnable()
    {
        CacheIndices();
    }

    void OnValidate()
    {
        // Чтобы поменять что-то в инспекторе в Play Mode и сразу увидеть эффект
        CacheIndices();
    }

    void CacheIndices()
    {
        if (entries == null) return;

        // Rebuilt to the length of entries, so _cachedIndices[i] belongs to entries[i] after each
        // call.
        _cachedIndices = new int[entries.Length];

        for (int i = 0; i < entries.Length; i++)
        {
            var e = entries[i];
            if (e.targetMesh != null && e.targetMesh.sharedMesh != null &&
                !string.IsNullOrEmpty(e.blendShapeName))
            {
                _cachedIndices[i] = e.targetMesh.sharedMesh.GetBlendShapeIndex(e.blendShapeName);
            }
            else
            {
                // -1 marks entries with no mesh or name; GetBlendShapeIndex also returns -1 for an
                // unknown name, and LateUpdate skips both.
                _cachedIndices[i] = -1;
            }
        }

        _initialized = true;
    }

    // Угол между вращениями родительской и дочерней кости.
    public static float CalculateAngle(Transform parentBone, Transform childBone)
    {
        // Compares world rotations, giving 0..180 degrees.
        return Quaternion.Angle(parentBone.rotation, childBone.rotation);
    }

    // Возвращает вес в диапазоне [0..1] в зависимости от режима записи.
    public static float EvaluateWeight(CorrectiveEntry entry, float angle)
    {
        // InverseLerp clamps: with angleStart 30 and angleFull 90, an angle of 60 gives 0.5, and
        // anything at or below 30 gives 0.
        if (entry.mode == DriveMode.Numeric)
            return Mathf.InverseLerp(entry.angleStart, entry.angleFull, angle);
        return entry.curve.Evaluate(angle);
    }

    void LateUpdate()
    {
        if (!_initialized) return;

        for (int i = 0; i < entries.Length; i++)
        {
            if (_cachedIndices[i] < 0) continue;

            var entry = entries[i];
            if (entry.parentBone == null || entry.childBone == null || entry.targetMesh == null)
                continue;

            float angle  = CalculateAngle(entry.parentBone, entry.childBone);
            // Scaled by 100 because blend shape weights are set on a 0..100 scale.
            float weight = EvaluateWeight(entry, angle) * 100f;

            entry.targetMesh.SetBlendShapeWeight(_cachedIndices[i], weight);
        }
    }
}
