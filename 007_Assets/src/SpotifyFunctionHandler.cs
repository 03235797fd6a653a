/*
 * Turns two tool calls into SpotifyManager and API client calls and answers each with a JSON
 * string. One call connects the Spotify account; the other runs a named playback, search or
 * playlist action. Control actions share one timestamp that limits them to one per second. Most
 * failures come back as JSON with ok false and an error code rather than as exceptions.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;

public class SpotifyFunctionHandler
{
	/// <summary>
	/// Function names accepted by CanHandleFunction and HandleFunctionCall; matching is ordinal, so
	/// case must be exact.
	/// </summary>
	public const string ToolName = "spotify_control";
	public const string ConnectToolName = "connect_spotify";
	private readonly SpotifyManager spotifyManager;
	/// <summary>
	/// Real time of the last accepted control action, shared by every action for the one-second
	/// cooldown; rejected calls leave it unchanged.
	/// </summary>
	private float _lastActionTime;
	private const float ActionCooldownSeconds = 1f;

	public SpotifyFunctionHandler(SpotifyManager spotifyManager)
	{
		this.spotifyManager = spotifyManager;
	}

	public bool IsSpotifyAvailable => spotifyManager != null && spotifyManager.IsAvailable;
	public bool IsSpotifyInstalled => spotifyManager != null && spotifyManager.IsInstalled;
	public bool IsSpotifyRunning => spotifyManager != null && spotifyManager.IsRunning;

	public bool CanHandleFunction(string functionName)
	{
		return string.Equals(functionName, ToolName, StringComparison.Ordinal)
			   || string.Equals(functionName, ConnectToolName, StringComparison.Ordinal);
	}

	/// <summary>
	/// Returns false only for a control call whose trimmed, lower-cased action is play, pause,
	/// next, previous, search or play_uri; every other case returns true, including unparsable
	/// arguments.
	/// </summary>
	public bool NeedsResult(string functionName, string argumentsJson)
	{
		if (string.Equals(functionName, ConnectToolName, StringComparison.Ordinal))
			return true;
		if (!string.Equals(functionName, ToolName, StringComparison.Ordinal))
			return true;

		try
		{
			// Blank arguments are read as an empty object and a JSON null as default arguments, so
			// a missing action falls to the default branch.
			SpotifyFunctionArguments args = JsonConvert.DeserializeObject<SpotifyFunctionArguments>(
				string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson) ?? new SpotifyFunctionArguments();
			string action = (args.action ?? string.Empty).Trim().ToLowerInvariant();
			switch (action)
			{
				case "play":
				case "pause":
				case "next":
				case "previous":
				case "search":
				case "play_uri":
					return false;
				default:
					return true;
			}
		}
		catch
		{
			return true;
		}
	}

	public async Task<string> HandleFunctionCall(string functionName, string argumentsJson)
	{
		if (string.Equals(functionName, ConnectToolName, StringComparison.Ordinal))
			return await HandleConnectCall();
		return await HandleControlCall(argumentsJson);
	}

	/// <summary>
	/// Polls the character's isSpeaking flag every 100 ms for at most 300 polls, about 30 seconds,
	/// and returns at once without scene or character data.
	/// </summary>
	public async Task WaitForSpeechToFinish()
	{
		if (spotifyManager == null) return;
		var conversationData = SceneLoop.INSTANCE?.sceneData;
		if (conversationData?.characterData == null) return;
		for (int i = 0; i < 300; i++)
		{
			if (!conversationData.characterData.isSpeaking) return;
			await Task.Delay(100);
		}
	}

	private async Task<string> HandleConnectCall()
	{
		if (spotifyManager == null || !spotifyManager.IsAvailable)
			return Error("spotify_unavailable");

		if (spotifyManager.IsAuthenticated)
			return Ok(new { action = "already_connected" });

		await spotifyManager.ConnectSpotify();
		return spotifyManager.IsAuthenticated
			? Ok(new { action = "connected" })
			: Error("connect_failed");
	}

	private async Task<string> HandleControlCall(string argumentsJson)
	{
		// Unlike NeedsResult, parsing here is not guarded, so malformed JSON throws out of
		// HandleFunctionCall.
		SpotifyFunctionArguments args = JsonConvert.DeserializeObject<SpotifyFunctionArguments>(
			string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson) ?? new SpotifyFunctionArguments();

		string action = (args.action ?? string.Empty).Trim().ToLowerInvariant();

		// Availability and authentication are checked before the cooldown, so these errors do not
		// use up the one-second slot.
		if (spotifyManager == null || !spotifyManager.IsAvailable)
			return Error("spotify_unavailable");

		// Control actions need an authenticated API client.
		SpotifyApiClient api = spotifyManager.ApiClient;
		if (api == null || !spotifyManager.IsAuthenticated)
			return Error("spotify_not_connected");

		float now = Time.realtimeSinceStartup;
		// Example: an action accepted at 10.0 s sets the timestamp; one at 10.6 s gets
		// too_many_requests, one at 11.0 s is accepted. Read-only actions count too.
		if (now - _lastActionTime < ActionCooldownSeconds)
		{
			Debug.LogWarning($"[SpotifyTool] Cooldown active, ignoring action={action}");
			return Error("too_many_requests");
		}
		_lastActionTime = now;

		switch (action)
		{
			// Playback control
			case "play":
				// Each action that starts playback calls EnsureDuckedForPlayback before the API
				// play request.
				spotifyManager.EnsureDuckedForPlayback();
				bool playOk = await api.Play();
				return Ok(new { action = "play", success = playOk });
			case "pause":
				bool pauseOk = await api.Pause();
				return Ok(new { action = "pause", success = pauseOk });
			case "next":
				bool nextOk = await api.NextTrack();
				return Ok(new { action = "next", success = nextOk });
			case "previous":
				bool prevOk = await api.PreviousTrack();
				return Ok(new { action = "previous", success = prevOk });

			// Search and play
			case "search":
				if (string.IsNullOrWhiteSpace(args.query))
					return Error("missing_query");
				SpotifySearchResult result = await api.Search(args.query);
				// Only the first search hit is played; a null at any level is reported as
				// not_found with the query.
				var track = result?.tracks?.items?.FirstOrDefault();
				if (track == null)
					return Error("not_found", new { query = args.query });
				spotifyManager.EnsureDuckedForPlayback();
				bool searchPlayOk = await api.Play(track.uri);
				return Ok(new { action = "search", success = searchPlayOk, track = FormatTrack(track) });

			// Search only (no playback)
			case "search_only":
				if (string.IsNullOrWhiteSpace(args.query))
					return Error("missing_query");
				var tracks = (await api.Search(args.query))?.tracks?.items;
				return Ok(new { action = "search_only", query = args.query,
					results = tracks?.ConvertAll(FormatTrack) ?? new System.Collections.Generic.List<object>() });

			// Play by URI
			case "play_uri":
				if (string.IsNullOrWhiteSpace(args.uri))
					return Error("missing_uri");
				spotifyManager.EnsureDuckedForPlayback();
				bool uriOk = await api.Play(args.uri);
				return Ok(new { action = "play_uri", success = uriOk, uri = args.uri });

			// Playlists
			case "get_playlists":
				var playlists = await api.GetUserPlaylists();
				return Ok(new { action = "get_playlists", playlists = playlists.ConvertAll(p => new { id = p.id, name = p.name }) });

			case "get_playlist_tracks":
				if (string.IsNullOrWhiteSpace(args.playlist_id))
					return Error("missing_playlist_id");
				var plTracks = await api.GetPlaylistTracks(args.playlist_id);
				return Ok(new { action = "get_playlist_tracks", playlist_id = args.playlist_id,
					results = plTracks.ConvertAll(FormatTrack) });

			case "play_playlist":
				if (string.IsNullOrWhiteSpace(args.playlist_id))
					return Error("missing_playlist_id");
				spotifyManager.EnsureDuckedForPlayback();
				// The playlist id becomes a spotify:playlist URI passed to the same Play call used
				// for tracks.
				bool plOk = await api.Play("spotify:playlist:" + args.playlist_id);
				return Ok(new { action = "play_playlist", success = plOk, playlist_id = args.playlist_id });

			// Current playback
			case "get_current":
				var state = await api.GetPlaybackState();
				// A null playback state gives isPlaying false, a null track and progress 0 instead
				// of an error.
				return Ok(new
				{
					action = "get_current",
					isPlaying = state?.is_playing ?? false,
					track = state?.item != null ? FormatTrack(state.item) : null,
					progress_ms = state?.progress_ms ?? 0,
				});

			default:
				return Error("unsupported_action", new { action });
		}
	}

	/// <summary>
	/// Reduces a track to name, first artist, album name and URI, with empty strings for a missing
	/// artist or album.
	/// </summary>
	private static object FormatTrack(SpotifyTrack t) => new
	{
		name = t.name,
		artist = t.artists?.FirstOrDefault()?.name ?? "",
		album = t.album?.name ?? "",
		uri = t.uri
	};

	/// <summary>
	/// Success payloads are serialized as given and carry no ok field; only error replies have ok
	/// set.
	/// </summary>
	private static string Ok(object data)
	{
		return JsonConvert.SerializeObject(data);
	}

	/// <summary>
	/// Merges extra's serialized fields with ok and error, which overwrite same-named keys; e.g.
	/// Error("not_found", new { query = "x" }) gives {"query":"x","ok":false,"error":"not_found"}.
	/// </summary>
	private static string Error(string code, object extra = null)
	{
		if (extra != null)
		{
			var merged = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, object>>(
				JsonConvert.SerializeObject(extra));
			merged["ok"] = false;
			merged["error"] = code;
			return JsonConvert.SerializeObject(merged);
		}
		return JsonConvert.SerializeObject(new { ok = false, error = code });
	}

	/// <summary>
	/// Field names match the JSON argument keys; unset keys stay null and fail each action's
	/// checks.
	/// </summary>
	[Serializable]
	private class SpotifyFunctionArguments
	{
		public string action;
		public string query;
		public string uri;
		public string playlist_id;
	}
}
