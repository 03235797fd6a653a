using UnityEngine;
using NAudio.CoreAudioApi;

/// <summary>
/// Controls Spotify volume using the native Windows Core Audio API (IAudioSessionManager2).
/// Uses NAudio to enumerate audio sessions and set volume per-process — no Spotify keyboard
/// shortcuts or focus switching required.
/// </summary>

public class SpotifyVolumeController : System.IDisposable
{
    /// <summary>
    /// The session volume is cached per process id and looked up again when the id changes.
    /// </summary>
    private SimpleAudioVolume _cachedVolume;
    private int _cachedPid = 0;
    private float _lastSetVolume = -1f;

    public void SetVolume(int volumePercent)
    {
        // Input is clamped to 0–100 and scaled, so 150 becomes 1.0 and 20 becomes 0.2.
        float normalized = Mathf.Clamp(volumePercent, 0, 100) / 100f;

        // Skip if the normalized volume is identical (avoids redundant COM calls)
        if (Mathf.Approximately(normalized, _lastSetVolume))
            return;

        var vol = GetSpotifyAudioVolume();
        if (vol == null) return;

        try
        {
            vol.Volume = normalized;
            _lastSetVolume = normalized;
        }
        catch (System.Exception e)
        {
            Debug.LogWarning($"[SpotifyVolume] SetVolume failed: {e.Message}");
            // Invalidating forces the next call to enumerate sessions again and resend the volume.
            InvalidateCache();
        }
    }

    public void Dispose()
    {
        InvalidateCache();
    }

    private SimpleAudioVolume GetSpotifyAudioVolume()
    {
        int spotifyPid = SpotifyProcessDetector.GetSpotifyProcessId();
        // The detector reports -1 when Spotify is not running.
        if (spotifyPid <= 0)
        {
            // Spotify closed — drop COM references so the audio session can be released
            InvalidateCache();
            return null;
        }

        if (_cachedVolume != null && _cachedPid == spotifyPid)
            return _cachedVolume;

        InvalidateCache();

        try
        {
            using (var enumerator = new MMDeviceEnumerator())
            {
                // Only sessions on the default multimedia render device are searched. If Spotify
                // plays elsewhere, nothing is found and null is returned.
                var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                var sessions = device.AudioSessionManager.Sessions;
                for (int i = 0; i < sessions.Count; i++)
                {
                    AudioSessionControl session = sessions[i];
                    if ((int)session.GetProcessID == spotifyPid)
                    {
                        _cachedVolume = session.SimpleAudioVolume;
                        _cachedPid = spotifyPid;
                        return _cachedVolume;
                    }
                }
            }
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning($"[SpotifyVolume] Failed to find Spotify audio session: {ex.Message}");
        }

        return null;
    }



    private void InvalidateCache()
    {
        _cachedVolume = null;
        _cachedPid = 0;
        // Resetting to -1 ensures the next SetVolume is not skipped as a duplicate.
        _lastSetVolume = -1f;
    }
}
