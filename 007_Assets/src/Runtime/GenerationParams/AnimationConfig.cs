/*
 * Target for the launch JSON's animationConfig block. It holds the denoise step counts and style
 * weight arrays, and reads each style array through AnimationConfigService.StyleOrMixConverter.
 */
using Newtonsoft.Json;

[System.Serializable]
public class AnimationConfig
{
    public int bodyDenoiseSteps;
    public int faceDenoiseSteps;
    [JsonConverter(typeof(AnimationConfigService.StyleOrMixConverter))]
    public StyleWeight[] animationStyle;
    [JsonConverter(typeof(AnimationConfigService.StyleOrMixConverter))]
    public StyleWeight[] faceAnimationStyle;
}
