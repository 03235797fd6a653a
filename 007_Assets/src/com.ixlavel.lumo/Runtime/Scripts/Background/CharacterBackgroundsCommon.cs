/*
 * Captures the authored intensity or colour of volumetric beams, particle renderers and lights
 * into arrays in the same order as the input. It then sets each live value to its stored default
 * times a factor t. Because the scaling always starts from the stored default, repeated fades
 * don't compound. For example, a light authored at 2 gives 1 at t = 0.5 and 2 again at t = 1.
 */
using UnityEngine;

public static class CharacterBackgroundsCommon
{
    public static VolumetricDefaults[] CollectDefaults(VLB.VolumetricLightBeamSD[] volumetrics)
    {
        // Index i of the result matches index i of the input, so callers must pair each component
        // with the default at the same index.
        var defaults = new VolumetricDefaults[volumetrics.Length];

        for (int i = 0; i < volumetrics.Length; i++)
        {
            var item = volumetrics[i];
            defaults[i] = new VolumetricDefaults
            {
                intensityGlobal = item.intensityGlobal,
                intensityInside = item.intensityInside,
                intensityOutside = item.intensityOutside
            };
        }

        return defaults;
    }

    public static ParticleSystemDefaults[] CollectDefaults(ParticleSystemRenderer[] particles)
    {
        var defaults = new ParticleSystemDefaults[particles.Length];

        for (int i = 0; i < particles.Length; i++)
        {
            var item = particles[i];
            defaults[i] = new ParticleSystemDefaults
            {
                color = item.sharedMaterial.color,
            };
        }

        return defaults;
    }

    public static LightDefaults[] CollectDefaults(Light[] lights)
    {
        var defaults = new LightDefaults[lights.Length];

        for (int i = 0; i < lights.Length; i++)
        {
            var item = lights[i];
            defaults[i] = new LightDefaults
            {
                intensity = item.intensity,
            };
        }

        return defaults;
    }
    
    public static void UpdateVolumetric(VLB.VolumetricLightBeamSD volumetric, in VolumetricDefaults defaults, float t)
    {
        volumetric.intensityGlobal = defaults.intensityGlobal * t;
        volumetric.intensityInside = defaults.intensityInside * t;
        volumetric.intensityOutside = defaults.intensityOutside * t;
    }
    
    public static void UpdateLight(Light light, in LightDefaults defaults, float t)
    {
        light.intensity = defaults.intensity * t;
    }

    public static void UpdateParticle(ParticleSystemRenderer particle, in ParticleSystemDefaults defaults, float t)
    {
        var color = defaults.color;
        // Only alpha is scaled and the RGB values stay as authored. For example, an alpha of 0.8
        // at t = 0.25 becomes 0.2.
        color.a *= t;
        
        // Assigning through material works on the renderer's own instance, which leaves the shared
        // material asset alone.
        particle.material.color = color;
    }

    public struct VolumetricDefaults
    {
        public float intensityGlobal;
        public float intensityInside;
        public float intensityOutside;
    }
    
    public struct ParticleSystemDefaults
    {
        public Color color;
    }
    
    public struct LightDefaults
    {
        public float intensity;
    }
}
