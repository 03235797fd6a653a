/*
 * Inspector-editable asset holding the generation defaults for the 3.0 model: denoise steps, body
 * and face style ids, optional style mixes and a seed. GetConfig turns them into an
 * AnimationGenerationConfig for a requested model type.
 */
using System;
using UnityEngine;

[CreateAssetMenu(menuName = "Configs/AnimationGenerationSettings", fileName = "AnimationGenerationSettings")]
public class AnimationGenerationSettings : ScriptableObject
{
    [Serializable]
    public class ModelGenerationSettings_3_0
    {
        [Range(0, 100)]
        public int bodyDenoiseSteps = 4;
        [Range(0, 100)]
        public int faceDenoiseSteps = 4;
        public int animationStyle = 35;
        public int faceAnimationStyle = 47;
        [Tooltip("Body style mix: v3.1 body class ids with relative weights. Empty = use Animation Style.")]
        public StyleWeight[] bodyStyleMix = Array.Empty<StyleWeight>();
        [Tooltip("Face style mix: v3.1 face class ids with relative weights. Empty = use Face Animation Style.")]
        public StyleWeight[] faceStyleMix = Array.Empty<StyleWeight>();
        /// <summary>
        /// -1 is negative, so the server client omits the seed from its requests.
        /// </summary>
        public int seed = -1;
    }

    public ModelGenerationSettings_3_0 modelSettings_3_0 = new ModelGenerationSettings_3_0();

    public AnimationGenerationConfig GetConfig(ModelType modelType)
    {
        if (modelType == ModelType.MODEL_3_0)
        {
            var s = modelSettings_3_0;
            return new AnimationGenerationConfig
            {
                bodyStyle = s.animationStyle,
                bodyDenoiseSteps = s.bodyDenoiseSteps,
                faceDenoiseSteps = s.faceDenoiseSteps,
                faceStyle = s.faceAnimationStyle,
                bodyStyleMix = StyleMix.Copy(s.bodyStyleMix),
                faceStyleMix = StyleMix.Copy(s.faceStyleMix),
                seed = s.seed
            };
        }

        // Any other model type gets a default, all-zero config.
        return default;
    }
}
