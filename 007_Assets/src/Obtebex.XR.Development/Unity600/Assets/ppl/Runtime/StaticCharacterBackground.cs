/*
 * Fades a prefab background by one value. Awake caches a material instance and its original color
 * per mesh renderer, the animators, defaults for volumetrics, particles and lights, and the first
 * directional light with its intensity. UpdateBackground scales material alpha, sets volume
 * weights, passes the other parts to CharacterBackgroundsCommon with their cached defaults, and
 * drives animator MotionTime from timeAlive. GetSharedLightState reports that directional light's
 * state.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Background that contains all useful objects for a character background.
/// </summary>
public sealed class StaticCharacterBackground : CharacterBackgroundBase
{
    /// <summary>
    /// Hashed once and reused for every animator in every frame.
    /// </summary>
    private static readonly int MotionTimeId = Animator.StringToHash("MotionTime");
    /// <summary>
    /// Volumetrics to slowly fade-in over time.
    /// </summary>
    public VLB.VolumetricLightBeamSD[] volumetrics;

    /// <summary>
    /// Particles to slowly fade-in over time.
    /// </summary>
    public ParticleSystemRenderer[] particles;
    /// <summary>
    /// Volumes to slowly fade-in over time.
    /// </summary>
    public Volume[] volumes;

    /// <summary>
    /// lights and lightDefaults are parallel arrays, as are volumetrics and particles with their
    /// defaults; index i must refer to the same object in both.
    /// </summary>
    private Light[] lights;
    private Light directionalLight;
    private float directionalLightDefaultIntensity;
    private Animator[] animators;
    private HashSet<Material> materials;
    private Dictionary<Material, Color> materialToInitColor;
    private CharacterBackgroundsCommon.ParticleSystemDefaults[] particlesDefaults;
    private CharacterBackgroundsCommon.VolumetricDefaults[] volumetricsDefaults;
    private CharacterBackgroundsCommon.LightDefaults[] lightDefaults;

    /// <inheritdoc cref="MonoBehaviour"/>
    private void Awake()
    {
        var allMeshRenderers = GetComponentsInChildren<MeshRenderer>();
        materials = new HashSet<Material>();
        materialToInitColor = new Dictionary<Material, Color>();
        foreach (var meshRenderer in allMeshRenderers)
        {
            // .material gives each renderer its own instance, so fading one background leaves
            // shared material assets untouched. Only the first material of each renderer is faded.
            var material = meshRenderer.material;
            materials.Add(material);
            materialToInitColor.Add(material, material.color);
        }

        animators = GetComponentsInChildren<Animator>();

        volumetricsDefaults = CharacterBackgroundsCommon.CollectDefaults(volumetrics);
        particlesDefaults = CharacterBackgroundsCommon.CollectDefaults(particles);
        // Without includeInactive, only lights active at Awake are collected.
        lights = GetComponentsInChildren<Light>();
        lightDefaults = CharacterBackgroundsCommon.CollectDefaults(lights);
        foreach (var sceneLight in lights)
        {
            if (sceneLight.type == LightType.Directional)
            {
                directionalLight = sceneLight;
                // Captured here, so the reported intensity is the starting value and not whatever
                // the light holds when asked.
                directionalLightDefaultIntensity = sceneLight.intensity;
                // Only the first directional light found is used.
                break;
            }
        }
    }

    /// <inheritdoc/>
    public override void UpdateBackground(float fadeValue, float timeAlive, ReviewModeData reviewModeData)
    {
        foreach (var mat in materials)
        {
            var color = materialToInitColor[mat];
            // Always scaled from the original color, so fades do not compound. Alpha 0.8 at fade
            // 0.5 gives 0.4.
            color.a *= fadeValue;
            mat.color = color;
        }

        foreach (var animator in animators)
        {
            var currentState = animator.GetCurrentAnimatorStateInfo(0);
            // Normalized state time. timeAlive 3 s on a 6 s state gives 0.5; values above 1 are
            // passed on as they are.
            animator.SetFloat(MotionTimeId, timeAlive / currentState.length);
        }

        for (int i = 0; i < volumetrics.Length; i++)
        {
            var v = volumetrics[i];
            var defaults = volumetricsDefaults[i];
            CharacterBackgroundsCommon.UpdateVolumetric(v, defaults, fadeValue);
        }

        for (int i = 0; i < particles.Length; i++)
        {
            var p = particles[i];
            var defaults = particlesDefaults[i];
            CharacterBackgroundsCommon.UpdateParticle(p, defaults, fadeValue);
        }

        foreach (var v in volumes)
        {
            v.weight = fadeValue;
        }

        for (int i = 0; i < lights.Length; i++)
        {
            CharacterBackgroundsCommon.UpdateLight(lights[i], lightDefaults[i], fadeValue);
        }
    }

    /// <summary>
    /// Everything comes with the prefab and is ready after Awake.
    /// </summary>
    public override bool IsLoaded()
    {
        return true;
    }

    public override SharedLightState GetSharedLightState(in SharedLightState fallback)
    {
        if (directionalLight == null)
        {
            // SceneBackgroundsSharedLight passes the scene defaults as the fallback.
            return fallback;
        }

        return new SharedLightState
        {
            rotation = directionalLight.transform.rotation,
            color = directionalLight.color,
            intensity = directionalLightDefaultIntensity,
            shadows = directionalLight.shadows,
            shadowStrength = directionalLight.shadowStrength,
        };
    }
}
