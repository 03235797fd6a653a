/*
 * Links a slider to a bone's uniform scale between minScale and maxScale.
 */
using UnityEngine;
using UnityEngine.UI;

public class BoneScaleSlider : MonoBehaviour
{
    public Slider scaleSlider;
    public Transform targetBone;

    public float minScale = 0.1f;
    public float maxScale = 2f;

    void Start()
    {
        if (scaleSlider == null || targetBone == null)
        {
            Debug.LogError("Не назначен слайдер или целевая кость!");
            return;
        }

        scaleSlider.minValue = minScale;
        scaleSlider.maxValue = maxScale;
        // Only the x scale seeds the slider, so the first change makes a non-uniform bone uniform,
        // e.g. (1, 2, 1) moved to 1.5 becomes (1.5, 1.5, 1.5).
        scaleSlider.value = targetBone.localScale.x;
        scaleSlider.onValueChanged.AddListener(OnSliderValueChanged);
    }

    void OnSliderValueChanged(float value)
    {
        targetBone.localScale = new Vector3(value, value, value);
    }
}
