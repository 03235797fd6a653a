/*
 * Holds the configuration passed at launch and turns it into scene changes. Parse must run first:
 * it resets both properties, keeps characterSceneConfig as a raw token, and deserializes
 * animationConfig, falling back to null on any failure. Each configurator then calls
 * TryGetCharacterSceneConfig with its own struct type, so the same token can be read in several
 * shapes. ConfigureBackgrounds and Configure apply the parsed values to a SceneData.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.Threading.Tasks;
using UnityEngine;

public static class LaunchConfiguration
{
    /// <summary>
    /// Error on missing members makes any JSON field without a matching member fail the whole
    /// object, which callers turn into defaults. The invariant culture keeps number parsing
    /// independent of device locale.
    /// </summary>
    private static readonly JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings
    {
        NullValueHandling = NullValueHandling.Ignore,
        Culture = CultureInfo.InvariantCulture,
        MissingMemberHandling = MissingMemberHandling.Error
    };

    private static readonly JsonSerializer jsonSerializer = JsonSerializer.Create(jsonSerializerSettings);

    public static AnimationConfig AnimationConfig { get; private set; }

    public static JToken CharacterSceneConfig { get; private set; }

    public static void Parse(string rawJson)
    {
        // Reset first, so an empty or invalid payload leaves no stale config from an earlier call.
        AnimationConfig = null;
        CharacterSceneConfig = null;

        if (string.IsNullOrEmpty(rawJson))
        {
            return;
        }

        Debug.Log($"Unity: LaunchConfiguration.Parse: {rawJson}");

        JObject root;
        try
        {
            root = JObject.Parse(rawJson);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"Unity: LaunchConfiguration.Parse failed, falling back to defaults: {ex.Message}");
            return;
        }

        // Unknown top-level fields are only logged, while unknown nested fields make
        // deserialization fail.
        foreach (var property in root.Properties())
        {
            if (property.Name != "animationConfig" && property.Name != "characterSceneConfig")
            {
                Debug.LogWarning($"Unity: LaunchConfiguration.Parse: ignoring unknown field '{property.Name}'");
            }
        }

        // Kept as a token because the concrete type depends on which configurator reads it.
        CharacterSceneConfig = root["characterSceneConfig"];

        var animationConfigToken = root["animationConfig"];
        // An explicit JSON null counts the same as an absent field.
        if (animationConfigToken == null || animationConfigToken.Type == JTokenType.Null)
        {
            return;
        }

        try
        {
            AnimationConfig = animationConfigToken.ToObject<AnimationConfig>(jsonSerializer);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"Unity: LaunchConfiguration.Parse: animationConfig failed, using the default generation settings: {ex.Message}");
            AnimationConfig = null;
        }
    }

    /// <summary>
    /// Deserializes again on every call, so the result is a fresh value each time and a type
    /// mismatch only affects that caller.
    /// </summary>
    public static bool TryGetCharacterSceneConfig<T>(out T config)
    {
        if (CharacterSceneConfig == null || CharacterSceneConfig.Type == JTokenType.Null)
        {
            config = default;
            return false;
        }

        try
        {
            config = CharacterSceneConfig.ToObject<T>(jsonSerializer);
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"Unity: LaunchConfiguration.TryGetCharacterSceneConfig<{typeof(T).Name}> failed: {ex.Message}");
            config = default;
            return false;
        }
    }

    public static async Task ConfigureBackgrounds(BackgroundsConfig backgroundsConfig,
        SceneBackgroundsData backgroundsData)
    {
        // Type 0 picks a built-in background by index, 1 loads one by id and waits for it, and 2
        // starts a dynamic background from albedo and depth URLs without waiting. Any other value
        // does nothing. Brightness scales white, so 0.5 gives a tint of 0.5 in every channel.
        switch (backgroundsConfig.backgroundType)
        {
            case 0:
                SceneBackgroundsController.ChangeActiveBackground(backgroundsData,
                    backgroundsConfig.backgroundIndex, true);
                break;
            case 1:
                await SceneBackgroundsController.LoadAndPutOnBackground(backgroundsConfig.backgroundId,
                    backgroundsData, true);
                break;
            case 2:
                SceneBackgroundsController.LoadDynamicBackground(backgroundsData, backgroundsConfig.albedoURL,
                    backgroundsConfig.depthURL, Color.white * backgroundsConfig.brightness,
                    backgroundsConfig.extrusionPower, true);
                break;
        }
    }

    public static void Configure(BaseLaunchConfig launchConfig, SceneData sceneData)
    {
        SceneLoop.ChangeActiveCamera(sceneData, launchConfig.cameraIndex, false);
        sceneData.backgroundAlpha = launchConfig.backgroundAlpha;
    }
}
