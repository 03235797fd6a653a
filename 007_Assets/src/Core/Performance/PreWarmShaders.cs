/*
 * Warms up the assigned shader variant collection in built players, a few variants per frame, so
 * compilation cost is spread over frames; in the editor it does nothing.
 */
using System.Collections;
using UnityEngine;

public class AutoPreWarmShaderCollection : MonoBehaviour
{
    [Min(1)]
    public int variantsPerFrame = 1;

    public ShaderVariantCollection shaderVariants;

    private IEnumerator Start()
    {
        if (Application.isEditor)
        {
            yield break;
        }

        var variantsToWarmUp = shaderVariants.variantCount - shaderVariants.warmedUpVariantCount;
        if (variantsToWarmUp <= 0)
        {
            yield break;
        }

        // Runs until every variant is warmed; the earlier count only feeds the log line.
        while (shaderVariants.warmedUpVariantCount < shaderVariants.variantCount)
        {
            shaderVariants.WarmUpProgressively(variantsPerFrame);
            yield return null;
        }
        Debug.Log($"Successfully warmed up {variantsToWarmUp} shader variants.");
    }
}
