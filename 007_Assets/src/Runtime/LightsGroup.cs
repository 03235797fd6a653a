/*
 * Scales every child Light by one shared 0 to 1 factor. Each light's intensity at Awake is treated
 * as its maximum, and the factor is applied to it on every frame.
 */
using UnityEngine;

public class LightsGroup : MonoBehaviour
{
    [Range(0, 1)]
    public float intensity = 1;

    private Light[] lights;
    private float[] lightMaxIntensities;

    private void Awake()
    {
        // The lights are collected once, so lights added later are not scaled.
        lights = GetComponentsInChildren<Light>();
        lightMaxIntensities = new float[lights.Length];
        for (int i = 0; i < lightMaxIntensities.Length; i++)
        {
            lightMaxIntensities[i] = lights[i].intensity;
        }
    }

    private void OnEnable()
    {
        // Applies the factor at once on enable, before the first Update. A light of 2 at intensity
        // 0.25 becomes 0.5.
        Update();
    }

    private void Update()
    {
        for (int i = 0; i < lights.Length; i++)
        {
            lights[i].intensity = lightMaxIntensities[i] * intensity;
        }
    }
}
