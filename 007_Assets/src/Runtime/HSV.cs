/*
 * An HDR color given as hue in degrees, saturation and value in percent, and intensity as a
 * power-of-two exposure multiplier.
 */
using UnityEngine;

[System.Serializable]
public struct HSVColor
{
    public float h;
    public float s;
    public float v;
    public float intensity;

    public Color ToRGB(bool withAlpha = true)
    {
        // The withAlpha argument is passed on as the hdr flag.
        return ToRGB(h, s, v, intensity, withAlpha);
    }

    public static Color ToRGB(float h, float s, float v, float intensity, bool hdr = true)
    {
        // For example, h=180, s=100, v=50 and intensity=1 give HSVToRGB(0.5, 1, 0.5) = (0, 0.5,
        // 0.5), doubled to (0, 1, 1).
        return Color.HSVToRGB(h / 360f, s / 100f, v / 100f, hdr) * Mathf.Pow(2, intensity);
    }
}
