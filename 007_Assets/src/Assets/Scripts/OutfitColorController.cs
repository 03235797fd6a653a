using System.Collections.Generic;
using UnityEngine;

// Tints the outfit renderers (hair/outfit colour) toward targetColor. A clear colour keeps the materials' own colour.
public class OutfitColorController : MonoBehaviour
{
    private static readonly int BaseColorID = Shader.PropertyToID("_BaseColor");
    private const float ColorDecay = 8f;

    [ColorUsage(true, true)]
    public Color targetColor = Color.white;
    public List<Renderer> renderers = new List<Renderer>();

    private Color currentColor;
    private MaterialPropertyBlock propertyBlock;

    public void Init()
    {
        propertyBlock = new MaterialPropertyBlock();
        currentColor = targetColor;
        Apply();
    }

    private void Update()
    {
        if (propertyBlock == null || currentColor == targetColor)
        {
            return;
        }

        currentColor = targetColor == Color.clear || currentColor == Color.clear
            ? targetColor
            : Color.Lerp(currentColor, targetColor, AnimationUtil.GetInterpolationFactor(ColorDecay));
        if (CharacterOutfitsController.AreColorsEquals(currentColor, targetColor))
        {
            currentColor = targetColor;
        }

        Apply();
    }

    private void Apply()
    {
        foreach (var outfitRenderer in renderers)
        {
            if (outfitRenderer == null)
            {
                continue;
            }

            if (currentColor == Color.clear)
            {
                outfitRenderer.SetPropertyBlock(null);
                continue;
            }

            outfitRenderer.GetPropertyBlock(propertyBlock);
            propertyBlock.SetColor(BaseColorID, currentColor);
            outfitRenderer.SetPropertyBlock(propertyBlock);
        }
    }
}
