/*
 * Applies a ValentineLaunchConfig step by step. It awaits the background first, then the cloth,
 * then optionally starts the intro and shows or hides the glasses object. Without a usable config,
 * the intro starts at once.
 */
using ReadyPlayerMe.Core;
using UnityEngine;

public class ValentineLaunchConfigurator : MonoBehaviour, ILaunchConfigurator
{
    public GameObject glasses;

    private ValentineLaunchConfig launchConfig;

    public async void Configure(SceneData sceneData)
    {
        // The no-config path still plays the intro and reports completion, so the scene is usable
        // without launch data.
        if (!LaunchConfiguration.TryGetCharacterSceneConfig(out launchConfig))
        {
            SceneEffectsController.StartIntro(sceneData);
            IsConfigured = true;
            return;
        }

        await LaunchConfiguration.ConfigureBackgrounds(launchConfig.backgroundsConfig, sceneData.sceneBackgroundsData);

        var characterData = sceneData.characterData;
        // This starts only after the background has finished, unlike the concurrent loads in the
        // other configurators.
        await CharacterOutfitsController.LoadAndPutOn(launchConfig.clothId, characterData, OutfitType.CLOTH);

        if (launchConfig.playIntro)
        {
            SceneEffectsController.StartIntro(sceneData);
        }

        // The glasses field must be assigned in the inspector, or this line throws.
        glasses.SetActive(launchConfig.hasGlasses);
        IsConfigured = true;
    }

    public bool IsConfigured { get; private set; }

    [System.Serializable]
    public struct ValentineLaunchConfig
    {
        public BackgroundsConfig backgroundsConfig;
        public string clothId;
        public bool hasGlasses;
        public bool playIntro;
    }
}
