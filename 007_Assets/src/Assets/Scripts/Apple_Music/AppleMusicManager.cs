/*
 * Exposes a music player surface whose state properties all report false or null and whose
 * commands do nothing. Async members complete at once with false, a null track tuple or empty
 * arrays.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine;

public class AppleMusicManager : MonoBehaviour
{
    public bool IsAvailable => false;
    public bool IsConfigured => false;
    public bool IsRunning => false;
    public bool IsPlaying => false;
    public bool IsConnected => false;
    public string CurrentTrackName => null;
    public string CurrentTrackArtist => null;
    public AppleMusicApiClient ApiClient => null;
    public event Action OnTrackChanged;

    public void Init() { }
    public void UpdateSpeakingState(bool characterIsSpeaking, bool userIsSpeaking) { }
    public void EnsureDuckedForPlayback() { }
    public void Play() { }
    public void Pause() { }
    public void NextTrack() { }
    public void PreviousTrack() { }
    public Task ConnectAppleMusic() => Task.CompletedTask;
    public void DisconnectAppleMusic() { }
    /// <summary>
    /// Completes with false, so callers see every play request as not started.
    /// </summary>
    public Task<bool> PlaySong(string catalogId, string songName, string artistName) => Task.FromResult(false);
    /// <summary>
    /// The tuple is (null, null, false): no track name, no artist, not playing.
    /// </summary>
    public Task<(string name, string artist, bool playing)> GetCurrentTrackAsync() => Task.FromResult<(string, string, bool)>((null, null, false));
    public Task<string[]> GetPlaylistsAsync() => Task.FromResult(Array.Empty<string>());
    public Task<string[]> GetPlaylistTracksAsync(string playlistName) => Task.FromResult(Array.Empty<string>());
    public void PlayPlaylist(string playlistName) { }
    /// <summary>
    /// Static, so it can be queried without a manager instance; returns 0.
    /// </summary>
    public static int GetMusicProcessId() => 0;
}
