using UnityEngine;

/// <summary>
/// State of the shared directional light that a background prefers.
/// </summary>
public struct SharedLightState
{
    public Quaternion rotation;
    public Color color;
    public float intensity;
    public LightShadows shadows;
    public float shadowStrength;
}
