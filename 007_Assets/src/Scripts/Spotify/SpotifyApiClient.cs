/*
 * Wraps Spotify Web API calls for playback, search, playlists, profile and devices behind async
 * methods that return a bool, a deserialized object, null or an empty list. Each request gets its
 * bearer token from GetValidToken, which asks SpotifyAuth to refresh first when needed. Requests
 * then go through GetJson for reads, SendNoBody for bodiless commands, or SendJson for JSON
 * bodies. Those helpers log non-success responses with status and body and turn them into null or
 * false. Play adds a recovery path: it picks a device, transfers playback to it and retries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using UnityEngine;
using Newtonsoft.Json;

public class SpotifyApiClient
{
    /// <summary>
    /// GetValidToken reads the token from here and asks for a refresh when it reports not
    /// authenticated.
    /// </summary>
    private readonly SpotifyAuth auth;
    private readonly HttpClient httpClient = new HttpClient();

    public SpotifyApiClient(SpotifyAuth auth)
    {
        this.auth = auth;
    }

    /// <summary>
    /// If the first request fails for any reason, picks a device with GetFallbackDeviceId and
    /// transfers playback there without starting it. It then repeats the same play request
    /// addressed to that device. Returns false with a warning when no device is found or the
    /// transfer fails.
    /// </summary>
    public async Task<bool> Play(string uri = null)
    {
        if (await TryPlayInternal(uri))
        {
            return true;
        }

        string fallbackDeviceId = await GetFallbackDeviceId();
        if (string.IsNullOrEmpty(fallbackDeviceId))
        {
            Debug.LogWarning("[SpotifyApi] Play fallback failed: no available Spotify devices to transfer to.");
            return false;
        }

        if (!await TransferPlaybackToDevice(fallbackDeviceId, false))
        {
            Debug.LogWarning("[SpotifyApi] Play fallback failed: could not transfer playback to device " + fallbackDeviceId + ".");
            return false;
        }

        return await TryPlayInternal(uri, fallbackDeviceId);
    }

    private Task<bool> TryPlayInternal(string uri = null, string deviceId = null)
    {
        string base_url = "https://api.spotify.com/v1/me/player/play";
        // With deviceId "abc 1" the URL ends in play?device_id=abc%201; without one the request
        // names no device.
        string url = string.IsNullOrEmpty(deviceId) ? base_url : $"{base_url}?device_id={Uri.EscapeDataString(deviceId)}";

        // No uri means no body is sent, so the player is asked to continue with whatever is
        // already loaded.
        if (string.IsNullOrEmpty(uri))
        {
            return SendNoBody(HttpMethod.Put, url);
        }

        object body;
        // A track URI such as spotify:track:X becomes {"uris":["spotify:track:X"]}; any other URI,
        // such as a playlist's, goes in context_uri. The prefix check ignores case.
        if (uri.StartsWith("spotify:track:", StringComparison.OrdinalIgnoreCase))
        {
            body = new { uris = new[] { uri } };
        }
        else
        {
            body = new { context_uri = uri };
        }

        string jsonBody = JsonConvert.SerializeObject(body);
        return SendJson(HttpMethod.Put, url, jsonBody);
    }

    public Task<bool> Pause()
    {
        return SendNoBody(HttpMethod.Put, "https://api.spotify.com/v1/me/player/pause");
    }

    public Task<bool> NextTrack()
    {
        return SendNoBody(HttpMethod.Post, "https://api.spotify.com/v1/me/player/next");
    }

    public Task<bool> PreviousTrack()
    {
        return SendNoBody(HttpMethod.Post, "https://api.spotify.com/v1/me/player/previous");
    }

    /// <summary>
    /// Returns null without calling the API for a null, empty or whitespace query; otherwise at
    /// most five results of the given type, or null on any failure.
    /// </summary>
    public async Task<SpotifySearchResult> Search(string query, string type = "track")
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return null;
        }

        string url = $"https://api.spotify.com/v1/search?q={Uri.EscapeDataString(query)}&type={Uri.EscapeDataString(type)}&limit=5";
        return await GetJson<SpotifySearchResult>(url);
    }

    /// <summary>
    /// Builds its own request instead of using GetJson, so a 204 No Content reply returns null
    /// without a warning. Other failures also return null silently, so callers cannot tell these
    /// cases apart.
    /// </summary>
    public async Task<SpotifyPlaybackState> GetPlaybackState()
    {
        string token = await GetValidToken();
        if (string.IsNullOrEmpty(token))
        {
            return null;
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, "https://api.spotify.com/v1/me/player");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await httpClient.SendAsync(request);

        if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
        {
            return null;
        }
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        string json = await response.Content.ReadAsStringAsync();
        return JsonConvert.DeserializeObject<SpotifyPlaybackState>(json);
    }

    public Task<bool> AddToQueue(string trackUri)
    {
        if (string.IsNullOrWhiteSpace(trackUri))
        {
            return Task.FromResult(false);
        }

        string url = $"https://api.spotify.com/v1/me/player/queue?uri={Uri.EscapeDataString(trackUri)}";
        return SendNoBody(HttpMethod.Post, url);
    }

    /// <summary>
    /// Returns false without a request when either argument is blank; otherwise appends one track
    /// with a body of the form {"uris":[trackUri]}.
    /// </summary>
    public Task<bool> AddToPlaylist(string playlistId, string trackUri)
    {
        if (string.IsNullOrWhiteSpace(playlistId) || string.IsNullOrWhiteSpace(trackUri))
        {
            return Task.FromResult(false);
        }

        string url = $"https://api.spotify.com/v1/playlists/{Uri.EscapeDataString(playlistId)}/tracks";
        var body = new { uris = new[] { trackUri } };
        string jsonBody = JsonConvert.SerializeObject(body);
        return SendJson(HttpMethod.Post, url, jsonBody);
    }

    /// <summary>
    /// Requests a single page of up to 50 playlists and follows no further pages; failures give an
    /// empty list, never null.
    /// </summary>
    public async Task<List<SpotifyPlaylist>> GetUserPlaylists()
    {
        const string url = "https://api.spotify.com/v1/me/playlists?limit=50";
        SpotifyPlaylistsResponse response = await GetJson<SpotifyPlaylistsResponse>(url);
        return response?.items ?? new List<SpotifyPlaylist>();
    }

     public async Task<List<SpotifyTrack>> GetPlaylistTracks(string playlistId, int limit = 25)
    {
        if (string.IsNullOrWhiteSpace(playlistId))
        {
            return new List<SpotifyTrack>();
        }

        // The fields filter trims each item to the track's name, uri, artist names, album name and
        // duration; limit is inserted as given.
        string url = $"https://api.spotify.com/v1/playlists/{Uri.EscapeDataString(playlistId)}/tracks?fields=items(track(name,uri,artists(name),album(name),duration_ms))&limit={limit}";
        SpotifyPlaylistTracksResponse response = await GetJson<SpotifyPlaylistTracksResponse>(url);
        if (response?.items == null)
        {
            return new List<SpotifyTrack>();
        }

        // Drops null items and items with a null track, so only tracks the response actually
        // contained are returned.
        return response.items
            .Where((SpotifyPlaylistTrackItem i) => i?.track != null)
            .Select((SpotifyPlaylistTrackItem i) => i.track)
            .ToList();
    }

    public Task<SpotifyUserProfile> GetCurrentUserProfile()
    {
        return GetJson<SpotifyUserProfile>("https://api.spotify.com/v1/me");
    }

    public async Task<List<SpotifyDevice>> GetDevices()
    {
        const string url = "https://api.spotify.com/v1/me/player/devices";
        SpotifyDevicesResponse response = await GetJson<SpotifyDevicesResponse>(url);
        return response?.devices ?? new List<SpotifyDevice>();
    }

    /// <summary>
    /// Blank ids return false at once. The body names a single device and passes play through, so
    /// false moves playback without starting it. Success is logged here; failures are already
    /// logged by SendJson.
    /// </summary>
    public async Task<bool> TransferPlaybackToDevice(string deviceId, bool play = false)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return false;
        }

        const string url = "https://api.spotify.com/v1/me/player";
        var body = new
        {
            device_ids = new[] { deviceId },
            play = play
        };
        string json = JsonConvert.SerializeObject(body);
        bool success = await SendJson(HttpMethod.Put, url, json);

        if (success)
        {
            Debug.Log("[SpotifyApi] Playback transferred to device: " + deviceId);
        }

        return success;
    }

    /// <summary>
    /// Chooses a device in three tiers: the active unrestricted device, then the first unrestricted
    /// device of type Computer with an id, then the first unrestricted device with any id. Returns
    /// null for an empty list or when nothing qualifies.
    /// </summary>
    private async Task<string> GetFallbackDeviceId()
    {
        List<SpotifyDevice> devices = await GetDevices();
        if (devices == null || devices.Count == 0)
        {
            return null;
        }

        // This tier does not require a non-empty id; Play treats a blank result the same as no
        // device.
        SpotifyDevice activeDevice = devices.FirstOrDefault(d => d != null && d.is_active && !d.is_restricted);
        if (activeDevice != null)
        {
            return activeDevice.id;
        }

        SpotifyDevice firstComputerDevice = devices.FirstOrDefault(d => d != null && !d.is_restricted && !string.IsNullOrEmpty(d.id) && string.Equals(d.type, "Computer", StringComparison.OrdinalIgnoreCase));
        if (firstComputerDevice != null)
        {
            return firstComputerDevice.id;
        }

        SpotifyDevice firstAvailableDevice = devices.FirstOrDefault(d => d != null && !d.is_restricted && !string.IsNullOrEmpty(d.id));
        return firstAvailableDevice?.id;
    }

    /// <summary>
    /// Refreshes only when SpotifyAuth reports not authenticated. A failed refresh gives null, and
    /// every caller then returns null or false without sending a request.
    /// </summary>
    private async Task<string> GetValidToken()
    {
        if (!auth.IsAuthenticated)
        {
            bool refreshed = await auth.RefreshAccessToken();
            if (!refreshed)
            {
                return null;
            }
        }
        return auth.AccessToken;
    }

    /// <summary>
    /// Returns null when there is no token, when the status is not a success (logged with code and
    /// body), or when the body deserializes to null. T is limited to classes so that null can be
    /// returned.
    /// </summary>
    private async Task<T> GetJson<T>(string url) where T : class
    {
        string token = await GetValidToken();
        if (string.IsNullOrEmpty(token))
        {
            return null;
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await httpClient.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            string errorBody = await response.Content.ReadAsStringAsync();
            Debug.LogWarning($"[SpotifyApi] GET failed: {url}, status={(int)response.StatusCode} {response.StatusCode}, body={errorBody}");
            return null;
        }

        string json = await response.Content.ReadAsStringAsync();
        return JsonConvert.DeserializeObject<T>(json);
    }

    private async Task<bool> SendNoBody(HttpMethod method, string url)
    {
        string token = await GetValidToken();
        if (string.IsNullOrEmpty(token))
        {
            return false;
        }

        using var request = new HttpRequestMessage(method, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await httpClient.SendAsync(request);
        if (response.IsSuccessStatusCode)
        {
            return true;
        }

        string errorBody = await response.Content.ReadAsStringAsync();
        Debug.LogWarning($"[SpotifyApi] {method} failed: {url}, status={(int)response.StatusCode} {response.StatusCode}, body={errorBody}");
        return false;
    }

    private async Task<bool> SendJson(HttpMethod method, string url, string jsonBody)
    {
        string token = await GetValidToken();
        if (string.IsNullOrEmpty(token))
        {
            return false;
        }

        using var request = new HttpRequestMessage(method, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // A null body is sent as an empty JSON object, so the request always carries
        // application/json content.
        request.Content = new StringContent(jsonBody ?? "{}", System.Text.Encoding.UTF8, "application/json");
        using var response = await httpClient.SendAsync(request);
        if (response.IsSuccessStatusCode)
        {
            return true;
        }

        string errorBody = await response.Content.ReadAsStringAsync();
        Debug.LogWarning($"[SpotifyApi] {method} failed: {url}, status={(int)response.StatusCode} {response.StatusCode}, body={errorBody}");
        return false;
    }
}
