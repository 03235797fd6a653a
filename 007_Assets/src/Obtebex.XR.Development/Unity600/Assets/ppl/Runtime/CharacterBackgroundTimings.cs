using System;

/// <summary>
/// Fade durations of backgrounds, in seconds.
/// </summary>
[Serializable]
public struct CharacterBackgroundTimings
{
    public float fadeInDuration;
    public float fadeOutDuration;
}
