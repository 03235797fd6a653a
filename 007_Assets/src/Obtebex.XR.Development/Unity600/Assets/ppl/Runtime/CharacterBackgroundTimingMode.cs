/// <summary>
/// Which <see cref="CharacterBackgroundTimings"/> of <see cref="SceneBackgroundsData"/> to use (sent by the host as int).
/// </summary>
public enum CharacterBackgroundTimingMode
{
    NORMAL = 0,
    QUICK = 1,
}
