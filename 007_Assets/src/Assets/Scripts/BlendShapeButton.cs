/*
 * A button click turns listed blend shapes on a skinned mesh fully on or fully off, checking every
 * index before any weight changes.
 */
using UnityEngine;
using UnityEngine.UI;

public class BlendShapeButton : MonoBehaviour
{
    [SerializeField] private SkinnedMeshRenderer targetMeshRenderer;
    [SerializeField] private Button button;
    [SerializeField] private int[] blendShapeIndicesToActivate;
    [SerializeField] private int[] blendShapeIndicesToDeactivate;

    /// <summary>
    /// Falls back to a Button on the same object; the listener added here is removed in OnDestroy.
    /// </summary>
    private void Awake()
    {
        if (button == null) button = GetComponent<Button>();
        button.onClick.AddListener(ToggleBlendShapes);
    }

    private void OnDestroy()
    {
        button.onClick.RemoveListener(ToggleBlendShapes);
    }

    private void ToggleBlendShapes()
    {
        if (targetMeshRenderer == null || targetMeshRenderer.sharedMesh == null) return;

        int totalBlendShapes = targetMeshRenderer.sharedMesh.blendShapeCount;

        // Both arrays are validated first, so one out-of-range index logs a warning and leaves
        // every weight untouched.
        foreach (int i in blendShapeIndicesToActivate)
        {
            if (i < 0 || i >= totalBlendShapes)
            {
                Debug.LogWarning("Индекс активируемой формы вне диапазона.");
                return;
            }
        }

        foreach (int i in blendShapeIndicesToDeactivate)
        {
            if (i < 0 || i >= totalBlendShapes)
            {
                Debug.LogWarning("Индекс деактивируемой формы вне диапазона.");
                return;
            }
        }

        foreach (int i in blendShapeIndicesToActivate)
        {
            targetMeshRenderer.SetBlendShapeWeight(i, 100f);
        }

        // Deactivation runs last, so an index listed in both arrays ends at 0, e.g. index 5 goes
        // to 100 and then to 0.
        foreach (int i in blendShapeIndicesToDeactivate)
        {
            targetMeshRenderer.SetBlendShapeWeight(i, 0f);
        }
    }
}
