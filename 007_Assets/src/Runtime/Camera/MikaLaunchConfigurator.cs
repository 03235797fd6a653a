/*
 * Dresses the character in the cloth named by a MikaLaunchConfig and applies its background,
 * running both loads together. After they finish, and only if the scene is still loaded, it drops
 * the first cloth review timestamp and the first hair review timestamp. IsConfigured turns true
 * only after ConfigureInternal returns, so an exception leaves it false.
 */
using ReadyPlayerMe.Core;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

public class MikaLaunchConfigurator : MonoBehaviour, ILaunchConfigurator
{
    private MikaLaunchConfig launchConfig;

    public async void Configure(SceneData sceneData)
    {
        IsConfigured = false;
        await ConfigureInternal(sceneData);
        IsConfigured = true;
    }

    private async Task ConfigureInternal(SceneData sceneData)
    {
        if (!LaunchConfiguration.TryGetCharacterSceneConfig(out launchConfig))
        {
            return;
        }

        Debug.Log($"Unity: Configure Mika: {launchConfig.outfitConfig.clothId}");

        var characterData = sceneData.characterData;
        var scene = characterData.gameObject.scene;

        var tasks = new List<Task>();

        tasks.Add(CharacterOutfitsController.LoadAndPutOn(launchConfig.outfitConfig.clothId,
            characterData, OutfitType.CLOTH));
        tasks.Add(LaunchConfiguration.ConfigureBackgrounds(launchConfig.backgroundsConfig, sceneData.sceneBackgroundsData));

        await Task.WhenAll(tasks);

        // The scene may have been unloaded during the await.
        if (!scene.IsValid())
        {
            return;
        }

        characterData.characterOutfitData.clothReviewTimestamps.RemoveAt(0);
        // The hair list is trimmed even though only cloth is loaded here, so it must already hold
        // an entry.
        characterData.characterOutfitData.hairReviewTimestamps.RemoveAt(0);
    }

    public bool IsConfigured { get; private set; }

    [System.Serializable]
    public struct MikaLaunchConfig
    {
        public OutfitConfig outfitConfig;
        public BackgroundsConfig backgroundsConfig;
    }
}
