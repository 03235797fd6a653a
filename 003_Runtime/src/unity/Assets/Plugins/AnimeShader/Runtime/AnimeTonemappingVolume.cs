using System;
using UnityEngine.Rendering;

namespace Plugins.AnimeShader.Runtime
{
    public enum TonemappingMode
    {
        None,
        Neutral,
        ACES,
        HybridACES
    }

    [Serializable]
    public sealed class AnimeTonemappingVolume : VolumeComponent, IPostProcessComponent
    {
        public VolumeParameter<TonemappingMode> mode = new VolumeParameter<TonemappingMode>(TonemappingMode.None);
        public FloatParameter intensity = new FloatParameter(1f);

        // 0..1 share of the tonemapping applied inside / outside the character area
        public FloatParameter applyToCharacter = new FloatParameter(1f);
        public FloatParameter applyToNonCharacter = new FloatParameter(1f);

        // brightness multipliers applied before tonemapping
        public FloatParameter brightnessMulForCharacter = new FloatParameter(1f);
        public FloatParameter brightnessMulForNonCharacter = new FloatParameter(1f);

        public bool IsActive() => mode.value != TonemappingMode.None && intensity.value > 0f;
    }
}
