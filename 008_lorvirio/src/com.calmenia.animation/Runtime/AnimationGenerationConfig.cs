using System;

/// <summary>Per-chain generation parameters: styles, denoise steps and seed (negative = random).</summary>
[Serializable]
public struct AnimationGenerationConfig
{
    public int bodyStyle;
    public int bodyDenoiseSteps;
    public int faceDenoiseSteps;
    public int faceStyle;
    public int seed;
    public StyleWeight[] bodyStyleMix;
    public StyleWeight[] faceStyleMix;
}
