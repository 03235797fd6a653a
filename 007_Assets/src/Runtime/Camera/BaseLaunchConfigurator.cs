/*
 * Applies the launch JSON's character scene settings to a loaded scene. It reads a
 * BaseLaunchConfig through LaunchConfiguration, sets the camera and background alpha, then starts
 * the cloth, hair and background loads together and waits for all of them. Configure keeps
 * IsConfigured false while this runs and sets it true afterwards, even when an exception was
 * thrown and logged. If the scene is still valid once loading ends, it removes the first review
 * timestamp for each requested outfit that ended up dressed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ReadyPlayerMe.Core;
using UnityEngine;

public class BaseLaunchConfigurator : MonoBehaviour, ILaunchConfigurator
{
    private BaseLaunchConfig launchConfig;

    public async void Configure(SceneData sceneData)
    {
        // Anything polling IsConfigured sees false until the whole load chain has settled.
        IsConfigured = false;
        try
        {
            await ConfigureInternal(sceneData);
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }
        finally
        {
            // This runs in finally, so a failed load still reports completion instead of leaving
            // IsConfigured false.
            IsConfigured = true;
        }
    }

    private async Task ConfigureInternal(SceneData sceneData)
    {
        // With no config, or one that fails to deserialize, nothing is applied, but IsConfigured
        // still becomes true.
        if (!LaunchConfiguration.TryGetCharacterSceneConfig(out launchConfig))
        {
            return;
        }

        LaunchConfiguration.Configure(launchConfig, sceneData);

        var characterData = sceneData.characterData;
        // The scene is captured before any await so its validity can be checked once the loads
        // finish.
        var scene = characterData.gameObject.scene;

        var outfitData = characterData.characterOutfitData;
        var tasks = new List<Task>();

        if (!string.IsNullOrEmpty(launchConfig.clothId))
        {
            tasks.Add(CharacterOutfitsController.LoadAndPutOn(launchConfig.clothId,
                characterData, OutfitType.CLOTH));
        }

        if (!string.IsNullOrEmpty(launchConfig.hairId))
        {
            tasks.Add(CharacterOutfitsController.LoadAndPutOn(launchConfig.hairId,
                characterData, OutfitType.HAIR, outfitData.hairColor));
        }

        // The type pattern skips backgrounds when this field holds null.
        if (launchConfig.backgroundsConfig is BackgroundsConfig backgroundsConfig)
        {
            tasks.Add(LaunchConfiguration.ConfigureBackgrounds(
                backgroundsConfig, sceneData.sceneBackgroundsData));
        }

        // Nothing was requested, so there are also no timestamps to drop.
        if (tasks.Count == 0)
        {
            return;
        }

        await Task.WhenAll(tasks);

        // The scene may already be unloaded once loading has finished.
        if (!scene.IsValid())
        {
            return;
        }

        DropInitialReviewTimestamp(outfitData.dressedOutfit, launchConfig.clothId,
            outfitData.clothReviewTimestamps);
        DropInitialReviewTimestamp(outfitData.dressedHair, launchConfig.hairId,
            outfitData.hairReviewTimestamps);
    }

    private static void DropInitialReviewTimestamp(DressedOutfit dressed, string requestedId,
        List<CharacterOutfitData.OutfitReviewTimestamp> timestamps)
    {
        // An empty id means this launch did not dress this slot.
        if (string.IsNullOrEmpty(requestedId))
        {
            return;
        }

        // Only drop the timestamp when the requested outfit is the one that is dressed.
        if (dressed == null || dressed.outfit == null || dressed.outfit.GetId() != requestedId)
        {
            return;
        }

        // Below two timestamps there is nothing extra to drop.
        if (timestamps.Count <= 1)
        {
            return;
        }

        // Drops the oldest entry, so [t0, t1] becomes [t1], while a single [t0] is kept by the
        // check above.
        timestamps.RemoveAt(0);
    }

    public bool IsConfigured { get; private set; }
}
