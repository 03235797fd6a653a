/*
 * Stores a default set of rim light parameters on a GameObject as a component.
 */
using UnityEngine;


public class DefaultRimLightParams : MonoBehaviour
{
    public RimLightOutfitLogic.RimLightParams defaultRimLightParams;
}
