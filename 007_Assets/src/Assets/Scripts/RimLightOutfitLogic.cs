using System;
using UnityEngine;

// Sets the character's rim light while the outfit is worn and restores the character's default rim light after.
public class RimLightOutfitLogic : MonoBehaviour, IOutfitCustomLogic
{
    [Serializable]
    public class RimLightParams
    {
        public bool enable;
        [Range(0, 100)] public float intensity = 2.0f;
        [ColorUsage(false, true)]
        public Color color = Color.white;
        [Range(1, 32)] public float sharpness = 4.0f;
    }

    public RimLightParams rimLightParams = new RimLightParams();

    public void PutOn(CharacterOutfitData data, Outfit outfit, DressedOutfit dressed)
    {
        Apply(data, rimLightParams);
    }

    public void TakeOff(CharacterOutfitData data, Outfit outfit, DressedOutfit dressed)
    {
        var defaults = data.GetComponent<DefaultRimLightParams>();
        if (defaults != null)
        {
            Apply(data, defaults.defaultRimLightParams);
        }
    }

    private static void Apply(CharacterOutfitData data, RimLightParams rimLight)
    {
        var renderController = data.animeRenderController;
        if (renderController == null || rimLight == null)
        {
            return;
        }

        var rimLightColor = renderController.rimLightColor;
        rimLightColor.enable = rimLight.enable;
        rimLightColor.intensity = rimLight.intensity;
        rimLightColor.color = rimLight.color;
        rimLightColor.sharpness = rimLight.sharpness;
    }
}
