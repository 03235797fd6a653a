using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Plays the current session character's background track on the auxiliary
/// native render stream, on the selected speaker endpoint. The track is muted
/// while the speaker is off and ducked while push-to-talk is held.
/// <para>
/// The track is downloaded once per URL, then fed to the stream in chunks
/// from the main thread, looping at the end of the clip.
/// </para>
/// </summary>
public class CharacterMusicPlayer : MonoBehaviour
{
    private const float MusicGain = 1f;
    private const float PttDuckGain = 0.12f;
    private const float TargetQueueSeconds = 1f;
    private const float ChunkSeconds = 0.1f;
    private const float StartRetrySeconds = 5f;

    private AppData appData;
    private System.Func<PipecatConversationController> pipecat;
    private AnimationConfigService catalog;
    private AudioClip clip;
    private string loadedUrl;
    private string loadingUrl;
    private Coroutine loader;
    private float[] chunk;
    private int readFrame;
    private string streamEndpoint;
    private float nextStartAt;

    public void Init(
        AppData appData,
        System.Func<PipecatConversationController> pipecat,
        AnimationConfigService catalog)
    {
        this.appData = appData;
        this.pipecat = pipecat;
        this.catalog = catalog;
    }

    private void Update()
    {
        if (appData == null)
        {
            return;
        }

        // With no track wanted, any download is cancelled and the stream stopped every frame until
        // one is.
        string desired = DesiredUrl();
        if (desired == null)
        {
            if (loadingUrl != null) CancelLoad();
            StopStream();
            return;
        }
        if (desired != loadedUrl)
        {
            // The loadingUrl check keeps the same download from being restarted each frame while
            // it runs.
            if (loadingUrl != desired) StartLoad(desired);
            StopStream();
            return;
        }
        // A failed load sets loadedUrl with a null clip, so the URL stays silent and is not
        // re-downloaded.
        if (clip == null) return;

        // Reload the clip's audio data if it was unloaded.
        if (clip.loadState != AudioDataLoadState.Loaded)
        {
            if (clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
            return;
        }

        // Not gated on the speaker toggle: speaker off mutes the gain
        // instead of pausing the track.
        if (!EnsureStream()) return;

        // The stream keeps being fed while muted, so the track position keeps advancing.
        float gain = appData.isSpeakerOn ? MusicGain : 0f;
        // Ducking multiplies, so speaker off stays at 0 and on gives 0.12.
        if (appData.isPttKeyDown) gain *= PttDuckGain;
        NativeAudioRender.AuxSetGain(gain);
        Feed();
    }

    /// <summary>
    /// The load condition: the feature toggle, a live conversation, and the
    /// current character's catalog entry carrying a track.
    /// </summary>
    private string DesiredUrl()
    {
        if (!appData.isCharacterMusicEnabled) return null;
        PipecatConversationController pipecat = this.pipecat?.Invoke();
        if (pipecat == null || !pipecat.IsConnected) return null;
        if (appData.sceneData == null || appData.sceneData.characterData == null) return null;
        string characterId = pipecat.characterId;
        if (string.IsNullOrEmpty(characterId)) return null;

        string url = catalog?.GetMusicUrl(characterId);
        return string.IsNullOrEmpty(url) ? null : url;
    }

    /// <summary>
    /// Starts the stream when it targets another endpoint (failed starts are
    /// retried after StartRetrySeconds); false keeps the caller from feeding
    /// until a later frame's retry succeeds. On a switch the read position is
    /// rewound by the still-queued samples, so playback resumes where it was
    /// heard.
    /// </summary>
    private bool EnsureStream()
    {
        // A null selection becomes "", which is logged as the default endpoint.
        string endpoint = appData.selectedSpeakerId ?? "";
        if (NativeAudioRender.AuxIsRendering && endpoint == streamEndpoint) return true;
        // After a failed start, no new attempt runs for 5 unscaled seconds; until then nothing is
        // fed.
        if (Time.unscaledTime < nextStartAt) return false;

        if (NativeAudioRender.AuxIsRendering)
        {
            // Example: readFrame 1000, 4410 queued stereo samples (2205 frames), 441000-frame clip
            // gives 439795; adding clip.samples before the second modulo keeps a negative
            // remainder in range.
            int queuedFrames = NativeAudioRender.AuxQueuedSamples / Mathf.Max(1, clip.channels);
            readFrame = ((readFrame - queuedFrames) % clip.samples + clip.samples) % clip.samples;
        }
        if (!NativeAudioRender.AuxStart(endpoint, clip.frequency, clip.channels))
        {
            streamEndpoint = null;
            nextStartAt = Time.unscaledTime + StartRetrySeconds;
            return false;
        }
        streamEndpoint = endpoint;
        Debug.Log($"[CharacterMusic] playing on '{(endpoint.Length == 0 ? "default" : endpoint)}' " +
            $"({clip.frequency} Hz/{clip.channels}ch, {clip.length:F0}s)");
        return true;
    }

    /// <summary>Tops the producer-side queue up to TargetQueueSeconds,
    /// pushing at most 32 chunks per frame.</summary>
    private void Feed()
    {
        int channels = clip.channels;
        // At 44100 Hz a chunk is 4410 frames, 8820 floats in stereo; reallocated only when the
        // clip's format changes.
        int chunkFrames = Mathf.Max(1, Mathf.RoundToInt(clip.frequency * ChunkSeconds));
        if (chunk == null || chunk.Length != chunkFrames * channels)
        {
            chunk = new float[chunkFrames * channels];
        }

        // The target counts samples across channels, e.g. 88200 for stereo at 44100 Hz, matching
        // AuxQueuedSamples.
        int target = Mathf.RoundToInt(clip.frequency * TargetQueueSeconds) * channels;
        for (int guard = 0; guard < 32 && NativeAudioRender.AuxQueuedSamples < target; ++guard)
        {
            if (!clip.GetData(chunk, readFrame)) return;
            int pushed = NativeAudioRender.AuxPush(chunk, chunk.Length);
            // A partial push advances readFrame by the frames accepted and stops; the rest is
            // reread from readFrame next frame.
            if (pushed <= 0) return;
            readFrame = (readFrame + pushed / channels) % clip.samples;
            if (pushed < chunk.Length) return;
        }
    }

    private void StopStream()
    {
        // A no-op when nothing runs, so Update can call it every frame.
        if (!NativeAudioRender.AuxIsRendering && streamEndpoint == null) return;
        NativeAudioRender.AuxStop();
        streamEndpoint = null;
    }

    private void StartLoad(string url)
    {
        CancelLoad();
        loadingUrl = url;
        loader = StartCoroutine(Load(url));
    }

    private void CancelLoad()
    {
        if (loader != null) StopCoroutine(loader);
        loader = null;
        loadingUrl = null;
    }

    /// <summary>
    /// Downloads and decodes the track, then swaps it in. A failed download
    /// or an undecodable track clears the clip and is not retried for the
    /// same URL.
    /// </summary>
    private IEnumerator Load(string url)
    {
        using var request = UnityWebRequestMultimedia.GetAudioClip(url, AudioType.MPEG);
        // Decode the whole track into memory.
        var handler = (DownloadHandlerAudioClip)request.downloadHandler;
        // Feed reads PCM with GetData, which needs the track fully decoded rather than streamed or
        // kept compressed.
        handler.streamAudio = false;
        handler.compressed = false;
        request.timeout = 60;
        yield return request.SendWebRequest();

        // Cleared before the result checks so a later CancelLoad does not stop this already
        // finished coroutine.
        loader = null;
        loadingUrl = null;
        if (request.result != UnityWebRequest.Result.Success)
        {
            Debug.LogWarning($"[CharacterMusic] track download failed ({request.responseCode} {request.error}): {url}");
            // Recording a failed URL as loaded is what stops Update from retrying it; only a
            // switch to another URL and back loads it again.
            loadedUrl = url;
            SwapClip(null);
            yield break;
        }

        AudioClip next = DownloadHandlerAudioClip.GetContent(request);
        if (next == null || next.samples == 0)
        {
            Debug.LogWarning($"[CharacterMusic] track is not decodable audio: {url}");
            loadedUrl = url;
            SwapClip(null);
            yield break;
        }

        next.name = "CharacterMusic";
        loadedUrl = url;
        SwapClip(next);
        Debug.Log($"[CharacterMusic] track ready ({next.length:F0}s): {url}");
    }

    private void SwapClip(AudioClip next)
    {
        // Stop the stream before the old clip is replaced and destroyed.
        StopStream();
        AudioClip old = clip;
        clip = next;
        // The new track always starts from its first frame.
        readFrame = 0;
        if (old != null) Destroy(old);
    }

    private void OnDestroy()
    {
        CancelLoad();
        StopStream();
        if (clip != null) Destroy(clip);
    }
}
