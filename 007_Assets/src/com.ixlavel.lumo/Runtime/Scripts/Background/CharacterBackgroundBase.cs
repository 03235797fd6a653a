/*
 * Base for scene backgrounds. Subclasses apply a fade value and time alive on each update and
 * report whether they are loaded. The light state returns the caller's fallback unless it is
 * overridden.
 */
using UnityEngine;

public abstract class CharacterBackgroundBase : MonoBehaviour
{
    public abstract void UpdateBackground(float fadeValue, float timeAlive, ReviewModeData reviewModeData);
    public abstract bool IsLoaded();

    public virtual SharedLightState GetSharedLightState(in SharedLightState fallback) => fallback;
}
