/*
 * Applies a launch-time character configuration. It reads an AniLaunchConfig and sets the hair
 * color. It then loads the cloth and hair outfits and the backgrounds in parallel, and removes the
 * first review timestamp from the cloth and hair lists. IsConfigured is false while this runs and
 * true once it returns, including when no config is found.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;

public class AniLaunchConfigurator : MonoBehaviour, ILaunchConfigurator
{
    private AniLaunchConfig launchConfig;
    public bool IsConfigured { get; private set; }
    
    [Serializable]
    public struct AniLaunchConfig
    {
        public OutfitConfig    outfitConfig;
        public BackgroundsConfig backgroundsConfig;
        public HSVColor hairColor;
    }


    /// <summary>
    /// Being async void, it cannot be awaited; callers poll IsConfigured instead.
    /// </summary>
    public async void Configure(SceneData sceneData)
    {
        IsConfigured = false;
        await ConfigureInternal(sceneData);
        IsConfigured = true;
    }

    private async Task ConfigureInternal(SceneData sceneData)
    {
        // With no stored config nothing is changed, and Configure still marks the object as
        // configured.
        if (!LaunchConfiguration.TryGetCharacterSceneConfig<AniLaunchConfig>( out launchConfig ))
            return;
        Debug.Log("Unity: Configure Ani: " + launchConfig.outfitConfig.clothId);
        var characterData   = sceneData.characterData;
        var scene           = characterData.gameObject.scene;
            
        var hairColor = launchConfig.hairColor.ToRGB(withAlpha: true);
        characterData.characterOutfitData.hairColor = hairColor;
            
        // The three loads run at the same time and are awaited together.
        var tasks = new List<Task>();
        tasks.Add(CharacterOutfitsController.LoadAndPutOn(launchConfig.outfitConfig.clothId, characterData, OutfitType.CLOTH));
        tasks.Add(CharacterOutfitsController.LoadAndPutOn(launchConfig.outfitConfig.hairId, characterData, OutfitType.HAIR, hairColor));
        tasks.Add(LaunchConfiguration.ConfigureBackgrounds(launchConfig.backgroundsConfig, sceneData.sceneBackgroundsData));
        await Task.WhenAll(tasks);
            
        if (!scene.IsValid()) return; // guard - scene unloaded while loading base character outfit
            
        // Removes the first entry of each review timestamp list after the outfits are put on;
        // RemoveAt(0) throws if a list is empty.
        characterData.characterOutfitData.clothReviewTimestamps.RemoveAt(0);
        characterData.characterOutfitData.hairReviewTimestamps.RemoveAt(0);
    }
}
