using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Plugins.AnimeShader.Runtime
{
    [Serializable]
    public sealed class AnimeBloomVolume : VolumeComponent, IPostProcessComponent
    {
        public FloatParameter threshold = new FloatParameter(0.9f);
        public FloatParameter intensity = new FloatParameter(0f);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f, 0f, 1f);
        public FloatParameter clamp = new FloatParameter(65472f);
        public ColorParameter tint = new ColorParameter(Color.white);
        public IntParameter maxIterations = new IntParameter(6);

        // when overridden, bloom renders at this height instead of half the camera height
        public IntParameter renderTextureOverrideToFixedHeight = new IntParameter(540);

        // when not overridden, the character area uses threshold / intensity
        public FloatParameter characterAreaOverrideThreshold = new FloatParameter(0.9f);
        public FloatParameter characterAreaOverrideIntensity = new FloatParameter(0f);
        public FloatParameter characterAreaBloomEmitMultiplier = new FloatParameter(1f);
        public FloatParameter characterPreTonemapBrightness = new FloatParameter(1f);

        public FloatParameter hueOffset = new FloatParameter(0f);
        public FloatParameter saturationBoost = new FloatParameter(0f);
        public FloatParameter valueMultiply = new FloatParameter(1f);
        public FloatParameter applyHSVToCharAreaOnly = new FloatParameter(0f);

        public bool IsActive() => intensity.value > 0f;
    }
}
