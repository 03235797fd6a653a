/// <summary>
/// Base record for UI actions; each derived record names one action and carries no data.
/// </summary>
public abstract record UIEvent;

public record ConnectSpotifyUIEvent : UIEvent;

public record DisconnectSpotifyUIEvent : UIEvent;

public record ConnectAppleMusicUIEvent : UIEvent;

public record DisconnectAppleMusicUIEvent : UIEvent;

public record ResetConversationUIEvent : UIEvent;
