/// <summary>The host the activity animations play on. Values are read fresh on every access.</summary>
public interface IActivityHostState
{
    /// <summary>Host alive and the user authenticated.</summary>
    bool IsLive { get; }
    CharacterData CurrentCharacter { get; }
    EffectsData CurrentEffects { get; }
}
