/*
 * Routes the model's three music tool calls to Spotify or Apple Music and builds the tool-usage
 * text added to the prompt. connect_spotify goes to the Spotify handler and connect_apple_music to
 * the connect routine. music_control goes through ResolveProvider, which weighs availability, the
 * requested provider and the last one used. Apple Music actions run here, while Spotify calls are
 * forwarded. Every reply is a JSON string, and _lastUsedProvider is the only state kept between
 * calls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Unified music function handler for function tools.
/// Supports both Spotify and Apple Music with automatic provider selection.
/// </summary>
public class MusicFunctionHandler
{
public const string ToolName = "music_control";
public const string ConnectSpotifyToolName = "connect_spotify";
public const string ConnectAppleMusicToolName = "connect_apple_music";

/// <summary>
/// Read once from the Spotify manager at construction; null when no manager was given, so Spotify
/// calls then return spotify_unavailable.
/// </summary>
private readonly SpotifyFunctionHandler _spotifyHandler;
private readonly SpotifyManager _spotifyManager;
private readonly AppleMusicManager _appleMusicManager;
/// <summary>
/// Null until a music_control call resolves to a provider; ResolveProvider reads it to break ties
/// when both providers are usable.
/// </summary>
private string _lastUsedProvider;

public MusicFunctionHandler(SpotifyManager spotify, AppleMusicManager appleMusic)
{
    _spotifyManager = spotify;
    _spotifyHandler = spotify?.FunctionHandler;
    _appleMusicManager = appleMusic;
}

private bool IsSpotifyAvailable => _spotifyManager != null
                                   && MusicConnectionSettings.SpotifyEnabled
                                   && _spotifyManager.IsRunning;

private bool IsSpotifyAuthenticated => _spotifyManager != null && _spotifyManager.IsAuthenticated;
private bool IsSpotifyRunning => _spotifyManager != null && _spotifyManager.IsRunning;
private bool IsSpotifyInstalled => _spotifyManager != null && _spotifyManager.IsInstalled;

private bool IsAppleMusicAvailable => _appleMusicManager != null && _appleMusicManager.IsAvailable;
private bool IsAppleMusicRunning => _appleMusicManager != null && _appleMusicManager.IsRunning;
private bool IsAppleMusicConfigured => _appleMusicManager != null && _appleMusicManager.IsConfigured;
private bool IsAppleMusicConnected => _appleMusicManager != null && _appleMusicManager.IsConnected;

private bool BothAvailable => IsSpotifyAvailable && IsSpotifyAuthenticated && IsAppleMusicAvailable;

/// <summary>
/// Builds instructions from each provider's enabled, running and connected state and returns an
/// empty string when neither is enabled. The fully combined cases return early, and Spotify status
/// text is written before Apple Music text so the Apple branch can tell whether anything was
/// already written.
/// </summary>
public string BuildPromptContext()
{
    var sb = new System.Text.StringBuilder();
    // Each flag narrows the one before: enabled, then running (available), then authenticated or
    // connected (usable); Apple Music must also be configured to count as enabled.
    bool spotifyEnabled = MusicConnectionSettings.SpotifyEnabled && _spotifyManager != null;
    bool appleEnabled = MusicConnectionSettings.AppleMusicEnabled && IsAppleMusicConfigured;
    bool spotifyAvailable = spotifyEnabled && IsSpotifyRunning;
    bool spotifyUsable = spotifyAvailable && IsSpotifyAuthenticated;
    bool appleAvailable = appleEnabled && IsAppleMusicRunning;
    bool appleUsable = appleAvailable && IsAppleMusicConnected;

    if (spotifyUsable && appleUsable)
    {
        sb.Append("\n\nMusic tool policy: Both Spotify and Apple Music are available. ");
        sb.Append("Use the music_provider parameter to choose. ");
        sb.Append("If the user doesn't specify, prefer whichever they used most recently. ");
        sb.Append("Spotify supports additional action: play_uri. Both support get_playlists, get_playlist_tracks, play_playlist. ");
        sb.Append("Otherwise call music_control immediately when music is requested.");
        return sb.ToString();
    }

    // Example: Spotify enabled, running and authenticated, with Apple Music running but not
    // connected, lands here and steers the model to Spotify.
    if (spotifyUsable && appleAvailable && !appleUsable)
    {
        sb.Append("\n\nMusic tool policy: Spotify is connected and ready. ");
        sb.Append("Apple Music is available but not connected. ");
        sb.Append("Default to Spotify. If the user asks to connect Apple Music, use connect_apple_music. ");
        sb.Append("When the user asks to play music, call music_control immediately.");
        return sb.ToString();
    }
    if (appleUsable && spotifyAvailable && !spotifyUsable)
    {
        sb.Append("\n\nMusic tool policy: Apple Music is connected and ready. ");
        sb.Append("Spotify is available but not connected. ");
        sb.Append("Default to Apple Music. If the user asks to connect Spotify, use connect_spotify. ");
        sb.Append("When the user asks to play music, call music_control immediately.");
        return sb.ToString();
    }

    // Running and installed state here comes from the Spotify function handler, not from the
    // manager flags used above.
    if (spotifyEnabled && _spotifyHandler != null)
    {
        if (!_spotifyHandler.IsSpotifyRunning)
        {
            if (!_spotifyHandler.IsSpotifyInstalled)
            {
                sb.Append("\n\nSpotify is not installed on this computer. ");
                // The install instruction is added only when Apple Music is not enabled, while the
                // launch instruction below is left out only when Apple Music is usable.
                if (!appleEnabled)
                {
                    sb.Append("If the user asks to play music, let them know they need to install the Spotify desktop app first.");
                }
            }
            else
            {
                sb.Append("\n\nSpotify is installed but not currently running. ");
                if (!appleUsable)
                {
                    sb.Append("If the user asks to play music, let them know they need to launch the Spotify app first.");
                }
            }
        }
        else if (spotifyUsable && !appleUsable)
        {
            sb.Append("\n\nMusic tool policy: ");
            sb.Append("When the user asks to play music, call music_control immediately and do not ask what to play first. ");
            sb.Append("If the user says a generic request like 'play something', call music_control with action='play'. ");
            sb.Append("If they name a song/artist/genre, call music_control with action='search' and include the request in query. ");
            sb.Append("Ask a follow-up question only after a tool call fails.");
            return sb.ToString();
        }
    }

    // Only reached in effect when Spotify is not usable. Example: with Spotify installed but not
    // running and Apple Music usable, the Spotify "not running" sentence is followed by the Apple
    // Music policy, because the usable branch appends regardless of earlier text.
    if (appleEnabled && !spotifyUsable)
    {
        if (!appleAvailable)
        {
            // The not-running and not-connected notes are written only when the builder is still
            // empty, so they never follow a Spotify note.
            if (IsAppleMusicConfigured && sb.Length == 0)
            {
                sb.Append("\n\nMusic app is not running. ");
                sb.Append("If the user asks to play music, let them know to launch the Music app first.");
            }
        }
        else if (!appleUsable)
        {
            if (sb.Length == 0)
            {
                sb.Append("\n\nApple Music is available but not connected. ");
                sb.Append("If the user asks to play music or connect Apple Music, use connect_apple_music.");
            }
        }
        else
        {
            sb.Append("\n\nMusic tool policy: ");
            sb.Append("When the user asks to play music, call music_control immediately and do not ask what to play first. ");
            sb.Append("If the user says a generic request like 'play something', call music_control with action='play'. ");
            sb.Append("If they name a song/artist/genre, call music_control with action='search' and include the request in query. ");
            sb.Append("Ask a follow-up question only after a tool call fails.");
        }
    }

    return sb.ToString();
}

public bool CanHandleFunction(string functionName)
{
    return string.Equals(functionName, ToolName, System.StringComparison.OrdinalIgnoreCase)
           || string.Equals(functionName, ConnectSpotifyToolName, System.StringComparison.OrdinalIgnoreCase)
           || string.Equals(functionName, ConnectAppleMusicToolName, System.StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Returns false only for music_control actions that start or change playback; other actions, the
/// connect tools, unknown names and unparsable arguments return true. Example: an action of " Play
/// " is trimmed and lowercased to play and returns false, while empty arguments become {} with a
/// blank action and return true.
/// </summary>
public bool NeedsResult(string functionName, string argumentsJson)
{
    if (string.Equals(functionName, ConnectSpotifyToolName, System.StringComparison.OrdinalIgnoreCase))
    {
        return true;
    }

    if (string.Equals(functionName, ConnectAppleMusicToolName, System.StringComparison.OrdinalIgnoreCase))
    {
        return true;
    }

    if (!string.Equals(functionName, ToolName, System.StringComparison.OrdinalIgnoreCase))
    {
        return true;
    }

    try
    {
        var json = string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson;
        var args = JsonConvert.DeserializeObject<MusicFunctionArguments>(json) ?? new MusicFunctionArguments();
        var action = (args.action ?? "").Trim().ToLowerInvariant();

        return action != "play" && action != "pause"
               && action != "next" && action != "previous"
               && action != "search" && action != "play_uri"
               && action != "play_playlist";
    }
    catch
    {
        // A parse failure counts as needing a result instead of being thrown.
        return true;
    }
}

/// <summary>
/// Dispatches on the tool name first, so connect calls never touch ResolveProvider or
/// _lastUsedProvider. For music_control, blank arguments become {}, but a JsonConvert exception on
/// malformed arguments is not caught here and reaches the caller.
/// </summary>
public async Task<string> HandleFunctionCall(string functionName, string argumentsJson)
{
    if (string.Equals(functionName, ConnectSpotifyToolName, System.StringComparison.OrdinalIgnoreCase))
    {
        if (_spotifyHandler == null)
        {
            return Error("spotify_unavailable");
        }

        return await _spotifyHandler.HandleFunctionCall(functionName, argumentsJson);
    }

    if (string.Equals(functionName, ConnectAppleMusicToolName, System.StringComparison.OrdinalIgnoreCase))
    {
        return await HandleConnectAppleMusicCall();
    }

    var json = string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson;
    var args = JsonConvert.DeserializeObject<MusicFunctionArguments>(json) ?? new MusicFunctionArguments();

    var provider = ResolveProvider(args.music_provider);
    var action = (args.action ?? "").Trim().ToLowerInvariant();

    if (provider == "spotify")
    {
        // The provider is recorded before the null check, so even a spotify_unavailable reply
        // makes Spotify the later tie-break choice.
        _lastUsedProvider = "spotify";
        if (_spotifyHandler == null)
        {
            return Error("spotify_unavailable");
        }

        // Forwards the original argumentsJson, not the {} substitute, under the name
        // spotify_control, leaving action parsing to the Spotify handler.
        return await _spotifyHandler.HandleFunctionCall("spotify_control", argumentsJson);
    }

    if (provider == "apple_music")
    {
        _lastUsedProvider = "apple_music";
        return await HandleAppleMusicCall(action, args);
    }

    return Error("no_provider_available", "No music provider is currently available.");
}

/// <summary>
/// Polls isSpeaking every 100 ms for at most 30 checks and then returns even if speech continues;
/// it returns at once when there is no scene or character data.
/// </summary>
public async Task WaitForSpeechToFinish()
{
    var conversationData = SceneLoop.INSTANCE?.sceneData;
    if (conversationData?.characterData == null)
    {
        return;
    }

    // Wait for speech to end (up to 3 seconds)
    for (int i = 0; i < 30; i++)
    {
        if (!conversationData.characterData.isSpeaking)
        {
            return;
        }
        await Task.Delay(100);
    }
}

/// <summary>
/// Checks configuration before connection state. After ConnectAppleMusic completes, it re-reads
/// IsConnected to choose between connected and connect_failed, so the outcome rests on the
/// manager's state.
/// </summary>
private async Task<string> HandleConnectAppleMusicCall()
{
    if (_appleMusicManager == null || !IsAppleMusicConfigured)
    {
        return Error("apple_music_unavailable");
    }

    if (_appleMusicManager.IsConnected)
    {
        return JsonConvert.SerializeObject(new { status = "already_connected" });
    }

    await _appleMusicManager.ConnectAppleMusic();

    if (_appleMusicManager.IsConnected)
    {
        return JsonConvert.SerializeObject(new { status = "connected" });
    }

    return Error("connect_failed");
}

/// <summary>
/// Availability is checked once through IsAvailable. play, search and play_playlist call
/// EnsureDuckedForPlayback before playing, while pause, next and previous do not, and the simple
/// transport replies fix success to true.
/// </summary>
private async Task<string> HandleAppleMusicCall(string action, MusicFunctionArguments args)
{
    if (_appleMusicManager == null || !_appleMusicManager.IsAvailable)
    {
        Debug.LogWarning($"[MusicTool] Apple Music unavailable");
        return Error("apple_music_unavailable");
    }

    switch (action)
    {
        case "play":
            _appleMusicManager.EnsureDuckedForPlayback();
            _appleMusicManager.Play();
            return JsonConvert.SerializeObject(new { action = "play", success = true });

        case "pause":
            _appleMusicManager.Pause();
            return JsonConvert.SerializeObject(new { action = "pause", success = true });

        case "next":
            _appleMusicManager.NextTrack();
            return JsonConvert.SerializeObject(new { action = "next", success = true });

        case "previous":
            _appleMusicManager.PreviousTrack();
            return JsonConvert.SerializeObject(new { action = "previous", success = true });

        case "search":
            if (string.IsNullOrWhiteSpace(args.query))
            {
                return Error("missing_query");
            }
            // Requests up to 25 results but plays only the first with a non-blank id; if none
            // qualify, the reply is not_found with the query as detail.
            var results = await _appleMusicManager.ApiClient.Search(args.query, 25);
            var first = results?.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r?.id));
            if (first == null)
            {
                return Error("not_found", args.query);
            }
            _appleMusicManager.EnsureDuckedForPlayback();
            // A playback failure is only logged; the reply still names the chosen song, with
            // searched carrying whether playback started.
            var playOk = await _appleMusicManager.PlaySong(first.id, first.attributes?.name, first.attributes?.artistName);
            if (!playOk)
            {
                Debug.LogWarning($"[MusicTool] Apple Music search: playback did not start");
            }
            return JsonConvert.SerializeObject(new { action = "search", searched = playOk ? true : false, song = FormatAppleMusicSong(first) });

        case "search_only":
            if (string.IsNullOrWhiteSpace(args.query))
            {
                return Error("missing_query");
            }
            var searchResults = await _appleMusicManager.ApiClient.Search(args.query, 25);
            return JsonConvert.SerializeObject(new
            {
                action = "search_only",
                query = args.query,
                results = searchResults?.Select(FormatAppleMusicSong).ToList() ?? new List<object>()
            });

        case "get_current":
            var (title, artist, isPlaying) = await _appleMusicManager.GetCurrentTrackAsync();
            return JsonConvert.SerializeObject(new
            {
                action = "get_current",
                isPlaying,
                currentTrack = title != null ? new { name = title, artist = artist } : null
            });

        case "get_playlists":
            // Each playlist name is also sent as its id, so the playlist_id later given to
            // get_playlist_tracks and play_playlist is a playlist name.
            var playlists = await _appleMusicManager.GetPlaylistsAsync();
            return JsonConvert.SerializeObject(new
            {
                action = "get_playlists",
                playlists = playlists.Select(name => new { name = name, id = name }).ToList()
            });

        case "get_playlist_tracks":
            var playlistName = args.playlist_id;
            if (string.IsNullOrWhiteSpace(playlistName))
            {
                return Error("missing_playlist_id", "playlist_id (playlist name) is required.");
            }
            var tracks = await _appleMusicManager.GetPlaylistTracksAsync(playlistName);
            return JsonConvert.SerializeObject(new
            {
                action = "get_playlist_tracks",
                playlistName = playlistName,
                tracks = tracks.Select(entry =>
                {
                    // Splits on ::: into at most three parts, and missing parts become empty
                    // strings. Example: Song:::Band:::123 gives name Song, artist Band, id 123,
                    // while Song alone gives an empty artist and id.
                    var parts = entry.Split(new[] { ":::" }, 3, System.StringSplitOptions.None);
                    return new { name = parts.Length > 0 ? parts[0] : "", artist = parts.Length > 1 ? parts[1] : "", id = parts.Length > 2 ? parts[2] : "" };
                }).ToList()
            });

        case "play_playlist":
            var playlistToPlay = args.playlist_id;
            if (string.IsNullOrWhiteSpace(playlistToPlay))
            {
                return Error("missing_playlist_id", "playlist_id (playlist name) is required.");
            }
            _appleMusicManager.EnsureDuckedForPlayback();
            _appleMusicManager.PlayPlaylist(playlistToPlay);
            return JsonConvert.SerializeObject(new { action = "play_playlist", playlistName = playlistToPlay, success = true });

        case "play_uri":
            // Apple Music doesn't support direct URI playback
            return Error("unsupported_action", "play_uri is only available with Spotify. Use 'search' or 'play_playlist' instead.");

        default:
            // Echoes the unrecognized action as detail, which is an empty string when no action
            // was given.
            return Error("unsupported_action", action);
    }
}

/// <summary>
/// Returns spotify, apple_music or null. A lone available provider wins whatever was requested, so
/// the request matters only when both are available. Example: with both available, " Apple_Music "
/// normalizes to apple_music. With no request, apple_music as the last used provider picks Apple
/// Music; otherwise Spotify is picked.
/// </summary>
private string ResolveProvider(string requestedProvider)
{
    // Spotify must be enabled, running and authenticated, while Apple Music counts by IsAvailable
    // alone, without the enabled-setting and connection checks that BuildPromptContext applies.
    bool spotifyAvailable = IsSpotifyAvailable && IsSpotifyAuthenticated;
    bool appleAvailable = IsAppleMusicAvailable;
    
    // If only one provider is available, use it
    if (spotifyAvailable && !appleAvailable) return "spotify";
    if (!spotifyAvailable && appleAvailable) return "apple_music";
    
    // Both are available - check request
    if (!string.IsNullOrWhiteSpace(requestedProvider))
    {
        var normalized = requestedProvider.Trim().ToLowerInvariant();
        if (normalized == "spotify" && spotifyAvailable) return "spotify";
        if (normalized == "apple_music" && appleAvailable) return "apple_music";
    }
    
    // Both available, no preference - use last used provider if available, else Spotify
    if (spotifyAvailable && appleAvailable)
    {
        // Check last used provider preference, fallback to Spotify
        if (_lastUsedProvider == "apple_music")
        {
            return "apple_music";
        }
        return "spotify";
    }
    
    // Neither available
    return null;
}

private static object FormatAppleMusicSong(AppleMusicSong s)
{
    return new
    {
        name = s.attributes?.name ?? "",
        artist = s.attributes?.artistName ?? "",
        album = s.attributes?.albumName ?? "",
        externalUrl = s.attributes?.url ?? "",
        id = s.id ?? ""
    };
}

private static string Ok(object data)
{
    return JsonConvert.SerializeObject(data);
}

/// <summary>
/// The detail key appears only when a detail is given. Example: Error("missing_query") serializes
/// to {"success":false,"code":"missing_query"}.
/// </summary>
private static string Error(string code, string detail = null)
{
    if (detail != null)
    {
        return JsonConvert.SerializeObject(new { success = false, code = code, detail = detail });
    }
    return JsonConvert.SerializeObject(new { success = false, code = code });
}

[System.Serializable]
private class MusicFunctionArguments
{
    public string action;
    public string query;
    public string uri;
    public string playlist_id;
    public string music_provider;
}
}
