using UnityEngine;

/// <summary>
/// Orchestrates one directional light owned by the CharacterApp scene and
/// shared by every background. The scene-owned light provides the neutral
/// defaults; each background provides its preferred directional state.
/// </summary>
public static class SceneBackgroundsSharedLight
{
    /// <summary>
    /// Captures scene defaults and disables the old per-background directionals.
    /// Scenes may leave CharacterApp.SceneBackgroundsData.sharedLight empty to
    /// keep the previous isolated lighting behavior.
    /// </summary>
    public static void Init(SceneBackgroundsData backgrounds)
    {
        var light = backgrounds.sharedLight;
        // Without a shared light every method here does nothing, and background directionals stay
        // active.
        if (light == null)
        {
            return;
        }

        // These checks only log. Initialisation continues either way.
        if (light.type != LightType.Directional)
        {
            Debug.LogError("Shared light must be a directional light.", light);
        }
        if (backgrounds.backgroundContainer != null &&
            light.transform.IsChildOf(backgrounds.backgroundContainer))
        {
            Debug.LogError("Shared light must live outside backgroundContainer.", light);
        }

        backgrounds.sharedLightDefaults = Capture(light);
        // The first transition starts from the scene defaults.
        backgrounds.sharedLightFrom = backgrounds.sharedLightDefaults;
        foreach (var background in backgrounds.backgrounds)
        {
            if (background != null)
            {
                DisableOwnDirectionals(backgrounds, background);
            }
        }
    }

    /// <summary>
    /// Disables directionals owned by a static/dynamic background prefab when
    /// they are instantiated. Review background directionals are disabled later
    /// when the corresponding load finishes.
    /// </summary>
    public static void DisableOwnDirectionals(
        SceneBackgroundsData backgrounds,
        CharacterBackgroundBase background)
    {
        if (backgrounds.sharedLight == null)
        {
            return;
        }

        // Passing true includes lights on inactive children, so they are disabled before they ever
        // show.
        var lights = background.GetComponentsInChildren<Light>(true);
        for (int index = 0; index < lights.Length; index++)
        {
            var light = lights[index];
            // The shared light is skipped in case it sits under this background.
            if (light.type == LightType.Directional && light != backgrounds.sharedLight)
            {
                light.enabled = false;
            }
        }
    }

    /// <summary>
    /// Copies the current light state to the start of a fresh transition.
    /// </summary>
    public static void StartBlendFromCurrentState(SceneBackgroundsData backgrounds)
    {
        if (backgrounds.sharedLight == null)
        {
            return;
        }
        // Snapshotting the applied state lets an interrupted transition continue without a jump.
        backgrounds.sharedLightFrom = Capture(backgrounds.sharedLight);
    }

    /// <summary>
    /// Drives the light from the currently active background state.
    /// </summary>
    public static void Tick(SceneBackgroundsData backgrounds)
    {
        var light = backgrounds.sharedLight;
        // Without an active component the light keeps its last applied state.
        if (light == null || backgrounds.activeBackground.component == null)
        {
            return;
        }

        var to = backgrounds.activeBackground.component.GetSharedLightState(
            backgrounds.sharedLightDefaults);
        var value = Lerp(backgrounds.sharedLightFrom, to, GetBlend(backgrounds));
        Apply(light, value);
    }

    /// <summary>
    /// Takes the active fade, capped by how much of the strongest outgoing background is still
    /// visible. With active 0.6 and outgoing 0.7 this gives min(0.6, 0.3) = 0.3.
    /// </summary>
    private static float GetBlend(SceneBackgroundsData backgrounds)
    {
        float outgoing = 0f;
        foreach (var background in backgrounds.unloadingBackgrounds)
        {
            outgoing = Mathf.Max(outgoing, background.fadeValue);
        }
        return Mathf.Min(backgrounds.activeBackground.fadeValue, 1f - outgoing);
    }

    private static SharedLightState Capture(Light light)
    {
        return new SharedLightState
        {
            rotation = light.transform.rotation,
            color = light.color,
            intensity = light.intensity,
            shadows = light.shadows,
            shadowStrength = light.shadowStrength,
        };
    }

    private static void Apply(Light light, in SharedLightState state)
    {
        light.transform.rotation = state.rotation;
        light.color = state.color;
        light.intensity = state.intensity;
        light.shadows = state.shadows;
        light.shadowStrength = state.shadowStrength;
    }

    public static SharedLightState Lerp(
        in SharedLightState from,
        in SharedLightState to,
        float t)
    {
        // Disabled shadows count as strength 0, so turning shadows on or off fades. From None to
        // Soft 0.8 at t = 0.5 gives Soft at 0.4.
        float shadowStrength = Mathf.Lerp(
            GetShadowStrength(from),
            GetShadowStrength(to),
            t);
        var shadows = to.shadows != LightShadows.None ?
            to.shadows : from.shadows;
        return new SharedLightState
        {
            rotation = Quaternion.Slerp(from.rotation, to.rotation, t),
            color = Color.Lerp(from.color, to.color, t),
            intensity = Mathf.Lerp(from.intensity, to.intensity, t),
            shadows = shadowStrength > 0f ? shadows : LightShadows.None,
            shadowStrength = shadowStrength,
        };
    }

    private static float GetShadowStrength(in SharedLightState state)
    {
        return state.shadows != LightShadows.None ? state.shadowStrength : 0f;
    }
}
