/// <summary>
/// Saved user preferences for the music integration.
/// </summary>
public static class MusicConnectionSettings
{
    // --- Preferences ---

    /// <summary>User opt-in for Spotify.</summary>
    public static bool SpotifyEnabled = false;

    /// <summary>Optional custom Spotify PKCE client id; empty = use the default one.</summary>
    public static string SpotifyClientId = "";

    /// <summary>User opt-in for Apple Music.</summary>
    public static bool AppleMusicEnabled = false;

    /// <summary>Apple Team ID (needed to mint the MusicKit developer JWT).</summary>
    public static string AppleMusicTeamId = "";

    /// <summary>MusicKit key id (the .p8's Key ID).</summary>
    public static string AppleMusicKeyId = "";

    /// <summary>MusicKit private key (.p8 contents or bare base64) — SECRET.</summary>
    public static string AppleMusicPrivateKey = "";

    /// <summary>User-chosen Apple Music storefront (ISO country code).
    /// Empty = unset.</summary>
    public static string AppleMusicStorefront = "";
}
