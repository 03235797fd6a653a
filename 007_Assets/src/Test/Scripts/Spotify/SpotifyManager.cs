using System;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Owns the Spotify auth, Web API client and volume controller. It polls playback every 2 seconds
/// while authenticated and ducks Spotify's volume while the character or user is speaking.
/// </summary>
public class SpotifyManager : MonoBehaviour
{
    // --- Core references ---
    private SpotifyAuth spotifyAuth;
    private SpotifyVolumeController volumeController;
    private bool initStarted;

    // --- Process detection (spotify.exe running check) ---
    public bool IsAvailable { get; private set; }
    public bool IsInstalled { get; private set; }
    public bool IsRunning { get; private set; }

    // --- Auth + user ---
    public bool IsAuthenticated { get; private set; }
    public bool IsPlaying { get; private set; }
    public string UserDisplayName { get; private set; }

    // --- Function handler ---
    public SpotifyFunctionHandler FunctionHandler { get; private set; }

    // --- Spotify Web API client ---
    internal SpotifyApiClient ApiClient { get; private set; }

    // --- API is_playing (separate polling, may differ from process check) ---
    private bool spotifyApiIsPlaying;
    public bool ApiIsPlaying { get { return spotifyApiIsPlaying; } }

    /// <summary>Raised on the main thread when the track name changes after a poll.</summary>
    public event Action OnTrackChanged;

    private string currentTrackName;
    private string currentTrackArtist;
    private string _prevTrackName = null;

    // --- Poll timers ---
    private float nextProcessCheckTime;
    private float nextPlaybackPollTime;
    private bool playbackPollInFlight;

    // --- Volume transition ---
    private int _normalVolume = 100;
    private const int DuckPercent = 20;
    private const float TransitionDuration = 0.3f;

    /// <summary>
    /// -1 means nothing is known yet. UpdateVolume falls back from _realVolume to _lastSentVolume
    /// to _normalVolume when picking a fade start.
    /// </summary>
    private int _targetVolume = -1;
    private float _realVolume = -1f;
    private int _lastSentVolume = -1;
    private float _animStartVolume;
    private float _animStartTime;

    // --- Speaking state ---
    private bool _characterIsSpeaking;
    private bool _userIsSpeaking;

    private void Awake()
    {
        // Init replaces this handler unconditionally, so this only covers code that runs before
        // Init.
        if (FunctionHandler == null)
            FunctionHandler = new SpotifyFunctionHandler(this);
    }

    /// <summary>
    /// Gets Spotify ready to use.
    /// </summary>
    public async void Init()
    {
        // Update clears initStarted to retry Init once Spotify becomes available, but only while
        // spotifyAuth was never created.
        if (initStarted)
            return;
        initStarted = true;

        // Ensure function handler exists before Init returns (tool registration depends on it)
        FunctionHandler = new SpotifyFunctionHandler(this);

        try
        {
            if (!MusicConnectionSettings.SpotifyEnabled)
            {
                IsAvailable = false;
                return;
            }

            IsInstalled = SpotifyProcessDetector.IsSpotifyInstalled();
            IsRunning = SpotifyProcessDetector.IsSpotifyRunning();
            // Returning before the auth object exists leaves spotifyAuth null, which lets Update
            // call Init again later.
            IsAvailable = IsInstalled || IsRunning;
            if (!IsAvailable)
                return;



            spotifyAuth = new SpotifyAuth(MusicConnectionSettings.SpotifyClientId, "http://127.0.0.1:8888/callback/");
            volumeController = new SpotifyVolumeController();

            bool savedTokenLoaded = await spotifyAuth.TryLoadSavedTokens();
            // Only saved tokens are tried here; no browser prompt is shown until ConnectSpotify is
            // called.
            IsAuthenticated = savedTokenLoaded && spotifyAuth.IsAuthenticated;

            if (IsAuthenticated)
            {
                ApiClient = new SpotifyApiClient(spotifyAuth);
                await RefreshUserProfile();
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"[SpotifyManager] Init failed: {e.Message}");
            // If spotifyAuth was already created, Update will not re-run Init after this.
            IsAvailable = false;
        }
    }

    /// <summary>
    /// Starts OAuth and waits for the result. Uses the default loopback redirect.
    /// </summary>
    public async Task ConnectSpotify()
    {
        if (!MusicConnectionSettings.SpotifyEnabled || !IsAvailable)
            return;
        if (string.IsNullOrWhiteSpace(MusicConnectionSettings.SpotifyClientId))
        {
            Debug.LogError("[SpotifyManager] SpotifyClientId is empty in MusicConnectionSettings. Cannot start OAuth flow.");
            return;
        }
        try
        {
            // ConnectSpotify may be called before Init created the auth object.
            if (spotifyAuth == null)
                spotifyAuth = new SpotifyAuth(MusicConnectionSettings.SpotifyClientId, "http://127.0.0.1:8888/callback/");

            spotifyAuth.StartAuthFlow();
            // Always wait for a code so we return only after login or timeout.
            bool got = await spotifyAuth.WaitForAuthCode();
            // Both the wait result and the auth object must agree before the manager counts as
            // signed in.
            IsAuthenticated = got && spotifyAuth.IsAuthenticated;
            if (!got)
            {
                Debug.LogWarning("[SpotifyManager] Spotify OAuth did not complete. Check browser prompt/redirect and client ID settings.");
            }
            if (IsAuthenticated && ApiClient == null)
                ApiClient = new SpotifyApiClient(spotifyAuth);
            if (IsAuthenticated)
                await RefreshUserProfile();
        }
        catch (Exception e)
        {
            Debug.LogError($"[SpotifyManager] Connect failed: {e.Message}");
            IsAuthenticated = false;
        }
    }

    /// <summary>
    /// Signs out from Spotify: clears the API client and saved tokens.
    /// User profile display name becomes empty.
    /// </summary>
    public async Task DisconnectSpotify()
    {
        try
        {
            // State is cleared before awaiting token removal, so callers see a signed-out manager
            // even if clearing the saved tokens throws.
            IsPlaying = false;
            ApiClient = null;
            UserDisplayName = string.Empty;
            IsAuthenticated = false;
            if (spotifyAuth != null)
                await spotifyAuth.ClearSavedTokens();
        }
        catch (Exception e)
        {
            Debug.LogError($"[SpotifyManager] Disconnect failed: {e.Message}");
        }
    }

    private void Update()
    {
        if (!MusicConnectionSettings.SpotifyEnabled)
            return;

        IsRunning = SpotifyProcessDetector.IsSpotifyRunning();
        if (!IsAvailable)
        {
            IsInstalled = SpotifyProcessDetector.IsSpotifyInstalled();
            IsAvailable = IsInstalled || IsRunning;
            if (!IsAvailable)
                return;
            if (initStarted && spotifyAuth == null)
            {
                initStarted = false;
                Init();
            }
        }

        // IsPlaying reflects the Spotify API value.
        IsPlaying = spotifyApiIsPlaying;

        UpdateVolume();

        if (IsAuthenticated && ApiClient != null &&
            !playbackPollInFlight &&
            Time.realtimeSinceStartup >= nextPlaybackPollTime)
        {
            // The next time is set before starting, and the in-flight flag blocks overlap, so a
            // slow request never stacks polls. The task is not awaited; its errors are caught
            // inside.
            nextPlaybackPollTime = Time.realtimeSinceStartup + 2f;
            PollPlaybackState();
        }
    }

    // ------------------------------------------------------------------
    // Playback polling (authenticated only, every 2s)
    // ------------------------------------------------------------------

    private async Task PollPlaybackState()
    {
        playbackPollInFlight = true;
        try
        {
            var playback = await ApiClient.GetPlaybackState();

            // Track info changes
            string newName = playback?.item?.name;
            // A null name leaves _prevTrackName as it was, so pausing and resuming the same track
            // does not raise OnTrackChanged again.
            if (newName != null && newName != _prevTrackName)
            {
                _prevTrackName = newName;
                OnTrackChanged?.Invoke();
            }

            currentTrackName = newName;
            currentTrackArtist = playback?.item?.artists != null && playback.item.artists.Count > 0
                ? playback.item.artists[0].name
                : string.Empty;
            // A null response counts as not playing.
            spotifyApiIsPlaying = playback != null && playback.is_playing;
        }
        catch
        {
            // Non-fatal; treat as not playing.
            spotifyApiIsPlaying = false;
        }
        finally
        {
            playbackPollInFlight = false;
        }
    }

    private async Task RefreshUserProfile()
    {
        if (ApiClient == null) return;
        try
        {
            var profile = await ApiClient.GetCurrentUserProfile();
            // Falls back to the account id when the display name is blank, and to empty when there
            // is no profile.
            UserDisplayName = !string.IsNullOrWhiteSpace(profile?.display_name)
                ? profile.display_name
                : (profile?.id ?? string.Empty);
        }
        catch
        {
            UserDisplayName = string.Empty;
        }
    }

    public void UpdateSpeakingState(bool characterIsSpeaking, bool userIsSpeaking)
    {
        _characterIsSpeaking = characterIsSpeaking;
        _userIsSpeaking = userIsSpeaking;
    }

    /// <summary>
    /// Immediately ducks Spotify volume to DuckPercent while the character or user is speaking.
    /// Does nothing when nobody is speaking or the duck target is already set.
    /// </summary>
    public void EnsureDuckedForPlayback()
    {
        if (!_characterIsSpeaking && !_userIsSpeaking)
            return;

        // Skip completely if our target is already set to the duck value.
        if (_targetVolume == DuckPercent)
            return;

        // Set the target directly — never completes the animation first
        _targetVolume = DuckPercent;
        // All volume fields are snapped to the duck value, so UpdateVolume sees no target change
        // and does not fade from the old level.
        _realVolume = DuckPercent;
        _animStartVolume = DuckPercent;
        _lastSentVolume = DuckPercent;
        volumeController?.SetVolume(DuckPercent);
    }

    private void UpdateVolume()
    {
        if (volumeController == null) return;

        // Ducks only while music is playing and someone is speaking. Otherwise it returns to
        // _normalVolume.
        int newTarget = (IsPlaying || spotifyApiIsPlaying) &&
                        (_characterIsSpeaking || _userIsSpeaking)
            ? DuckPercent : _normalVolume;

        if (newTarget != _targetVolume)
        {
            // Starting from the current interpolated value keeps a reversed fade smooth. For
            // example, halfway through 100→20 the volume is 60, and the fade back begins at 60.
            _animStartVolume = _realVolume >= 0f ? _realVolume
                : (_lastSentVolume >= 0 ? _lastSentVolume : _normalVolume);
            _animStartTime = Time.realtimeSinceStartup;
            _targetVolume = newTarget;
        }

        // Always animate if needed
        float elapsed = Mathf.Clamp01((Time.realtimeSinceStartup - _animStartTime) / TransitionDuration);
        // Smoothstep eases both ends. At elapsed 0.25, t = 0.0625 × 2.5 = 0.156; at 0.5, t = 0.5.
        float t = elapsed * elapsed * (3f - 2f * elapsed); // smoothstep

        _realVolume = Mathf.Lerp(_animStartVolume, _targetVolume, t);
        int displayVol = Mathf.RoundToInt(_realVolume);

        // Only changes in the rounded value are sent, so a finished fade sends nothing more.
        if (displayVol != _lastSentVolume)
        {
            _lastSentVolume = displayVol;
            volumeController.SetVolume(displayVol);
        }
    }

    private void OnDestroy()
    {
        try
        {
            // Teardown errors are swallowed so destroying the object never throws.
            spotifyAuth?.Dispose();
            volumeController?.Dispose();
        }
        catch { }
    }
}
