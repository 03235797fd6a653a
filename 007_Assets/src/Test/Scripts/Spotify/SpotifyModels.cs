/*
 * Plain data classes that Newtonsoft.Json fills from JSON responses, each field bound to its key
 * by JsonProperty rather than by the field's own name. The manager reads two of them: from the
 * playback state it takes the item name, the first artist and is_playing, and from the user
 * profile it takes display_name, falling back to id.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

[System.Serializable]
public class SpotifyArtist
{
    [JsonProperty("name")] public string name;
}

[System.Serializable]
public class SpotifyAlbum
{
    [JsonProperty("name")] public string name;
}

[System.Serializable]
public class SpotifyTrack
{
    [JsonProperty("name")] public string name;
    [JsonProperty("uri")] public string uri;
    [JsonProperty("artists")] public List<SpotifyArtist> artists;
    [JsonProperty("album")] public SpotifyAlbum album;
    /// <summary>
    /// A missing key leaves this field at 0, just as missing bools stay false and missing
    /// references stay null.
    /// </summary>
    [JsonProperty("duration_ms")] public int duration_ms;
    
}

[System.Serializable]
public class SpotifyDevice
{
    [JsonProperty("id")] public string id;
    [JsonProperty("name")] public string name;
    [JsonProperty("type")] public string type;
    [JsonProperty("is_active")] public bool is_active;
    [JsonProperty("is_restricted")] public bool is_restricted;
    [JsonProperty("volume_percent")] public int volume_percent;
}

[System.Serializable]
public class SpotifyDevicesResponse
{
    [JsonProperty("devices")] public List<SpotifyDevice> devices;
}

[System.Serializable]
public class SpotifyPlaybackState
{
    [JsonProperty("is_playing")] public bool is_playing;
    /// <summary>
    /// This can be null, so readers reach its name and artists through null-conditional access.
    /// </summary>
    [JsonProperty("item")] public SpotifyTrack item;
    [JsonProperty("progress_ms")] public int progress_ms;
    [JsonProperty("device")] public SpotifyDevice device;
    /// <summary>
    /// The field names drop the _state suffix of their keys; renaming a field is harmless, but
    /// changing the attribute string breaks the mapping.
    /// </summary>
    [JsonProperty("shuffle_state")] public bool shuffle;
    [JsonProperty("repeat_state")] public string repeat;
}

[System.Serializable]
public class SpotifySearchTracks
{
    [JsonProperty("items")] public List<SpotifyTrack> items;
}

[System.Serializable]
public class SpotifySearchResult
{
    [JsonProperty("tracks")] public SpotifySearchTracks tracks;
}

[System.Serializable]
public class SpotifyPlaylist
{
    [JsonProperty("id")] public string id;
    [JsonProperty("name")] public string name;
}

[System.Serializable]
public class SpotifyPlaylistsResponse
{
    [JsonProperty("items")] public List<SpotifyPlaylist> items;
}

[System.Serializable]
public class SpotifyPlaylistTrackItem
{
    /// <summary>
    /// Playlist entries nest the track one level down, so readers must go through this field, which
    /// is null when the key is absent.
    /// </summary>
    [JsonProperty("track")] public SpotifyTrack track;
}

[System.Serializable]
public class SpotifyPlaylistTracksResponse
{
    [JsonProperty("items")] public List<SpotifyPlaylistTrackItem> items;
}

[System.Serializable]
public class SpotifyUserProfile
{
    /// <summary>
    /// When display_name is null or whitespace, the manager shows id instead, and an empty string
    /// when both are missing.
    /// </summary>
    [JsonProperty("id")]           public string id;
    [JsonProperty("display_name")] public string display_name;
}
