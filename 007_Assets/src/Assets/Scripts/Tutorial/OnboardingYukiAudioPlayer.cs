using System;
using System.Collections;
using TalkingHead.Plugin;
using UnityEngine;

/// <summary>
/// Plays scripted onboarding clips through the SAME WAV inference pipeline Yuki uses
/// for her normal replies — no AudioSource.
/// The clip's PCM is fed as if it were realtime TTS audio (OnRealtimeAudioDelta →
/// OnRealtimeAudioDone), so the AnimationConversationController
/// handles lipsync and ended-event firing — the same path as AI speech.
///
/// Place in the Yuki scene alongside an AnimationConversationController reference
/// set in the inspector.
/// </summary>
public class OnboardingYukiAudioPlayer : MonoBehaviour
{
    /// <summary>
    /// Text we tell Yuki she just heard, so her next line matches what she actually heard.
    /// </summary>
    public const string NICE_TO_HEAR_TEXT = "Nice to hear your voice!";

    [Tooltip("'Hi, I'm Yuki' — first onboarding greeting clip.")]
    [SerializeField] private AudioClip helloClip;

    [Tooltip("'Nice to hear your voice' — clip played after the user qualifies their PTT hold.")]
    [SerializeField] private AudioClip niceToHearYouClip;

    [Tooltip("The animation conversation controller that owns the lipsync / inference pipeline. Required.")]
    [SerializeField] private AnimationConversationController animationConversationController;

    // Singleton instance; the first one created is kept.
    public static OnboardingYukiAudioPlayer INSTANCE;

    void Awake()
    {
        // A later duplicate stays alive but is never stored in INSTANCE.
        if (INSTANCE != null && INSTANCE != this)
        {
            Debug.LogWarning("[OnboardingYukiAudioPlayer] Multiple instances detected; keeping the existing one.");
            return;
        }
        INSTANCE = this;
    }

    void OnDestroy()
    {
        // Only the stored instance clears the field, so destroying a duplicate leaves the live one
        // reachable.
        if (INSTANCE == this) INSTANCE = null;
    }

    public void PlayHello()
    {
        StartCoroutine(PlayWhenReady(helloClip, "yuki_onboarding_hello"));
    }

    /// <summary>
    /// Optional onFinished callback fires when the inference pipeline fires
    /// SpeechTurnEnded for THIS clip — i.e. Yuki is fully done speaking.
    /// It is also invoked right away if the clip or the controller is missing.
    /// </summary>
    public void PlayNiceToHearYou(Action onFinished = null)
    {
        StartCoroutine(PlayWhenReady(niceToHearYouClip, "yuki_onboarding_nice_to_hear", onFinished));
    }

    /// <summary>
    /// Wait until the inference pipeline is up before feeding the clip — otherwise
    /// OnRealtimeAudioDelta just buffers silently and the lipsync start never fires.
    /// </summary>
    private IEnumerator PlayWhenReady(AudioClip clip, string label, Action onFinished = null)
    {
        if (clip == null)
        {
            Debug.LogWarning($"[OnboardingYukiAudioPlayer] {label}: clip not assigned, skipping playback.");
            onFinished?.Invoke();
            yield break;
        }
        if (animationConversationController == null)
        {
            Debug.LogWarning($"[OnboardingYukiAudioPlayer] {label}: animationConversationController not assigned, skipping inference feed.");
            onFinished?.Invoke();
            yield break;
        }

        Debug.Log($"[OnboardingYukiAudioPlayer] {label}: entry — clip.length={clip.length:F2}s clip.samples={clip.samples} clip.channels={clip.channels} ModelsLoaded={animationConversationController.ModelsLoaded}");
        // Poll once per frame until the inference models are loaded, and log how long it took.
        if (!animationConversationController.ModelsLoaded)
        {
            // Unscaled time keeps the logged wait correct when timeScale is 0. The loop has no
            // timeout; it ends only when ModelsLoaded turns true or the coroutine is stopped.
            var pollStart = Time.unscaledTime;
            while (!animationConversationController.ModelsLoaded)
            {
                yield return null;
            }
            float polledSeconds = Time.unscaledTime - pollStart;
            Debug.Log($"[OnboardingYukiAudioPlayer] {label}: waited {polledSeconds:F2}s for inference warmup, proceeding");
        }

        // Resample to the inference pipeline's expected rate so its
        // playback timing (delta.Length / sampleRate) stays correct.
        float[] pcm = ExtractMonoSamples(clip);
        int sourceRate = clip.frequency;
        int targetRate = animationConversationController.sampleRate;
        // A target rate of zero or less skips resampling and feeds samples at the clip's own rate.
        if (sourceRate != targetRate && targetRate > 0)
        {
            // Sized with ceiling plus 8 spare slots so the resampler cannot run short, then
            // trimmed to what was written. Example: 44100 samples from 44100 Hz to 16000 Hz
            // allocates 16008 and keeps about 16000.
            float[] resampled = new float[(int)Math.Ceiling(pcm.Length * (double)targetRate / sourceRate) + 8];
            int written = SimpleAudioResampler.ResampleLinear(pcm, sourceRate, resampled, targetRate);
            if (written < resampled.Length) Array.Resize(ref resampled, written);
            pcm = resampled;
        }

        // The GUID suffix makes each call unique, so two plays of the same clip never release each
        // other's listener.
        string responseId = $"{label}_{Guid.NewGuid():N}";

        // Subscribe to ACC's SpeechTurnEnded if the caller wants to know when Yuki is
        // done. Filter by our responseId so a speech-end event from another
        // reply can't accidentally release us.
        if (onFinished != null)
        {
            // Captured locally so the unsubscribe targets the same controller the handler was
            // added to.
            var controller = animationConversationController;
            void Handler(string speechId, bool interrupted)
            {
                if (speechId != responseId) return;
                // Unsubscribes before invoking, so onFinished runs at most once even if it throws
                // or starts another clip.
                controller.SpeechTurnEnded -= Handler;
                Debug.Log($"[OnboardingYukiAudioPlayer] {label}: turn ended (interrupted={interrupted})");
                onFinished();
            }
            controller.SpeechTurnEnded += Handler;
        }

        Debug.Log($"[OnboardingYukiAudioPlayer] {label}: feed start — responseId={responseId} samples={pcm.Length} targetRate={targetRate}");
        try
        {
            animationConversationController.OnRealtimeAudioDelta(responseId, pcm);
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }
        Debug.Log($"[OnboardingYukiAudioPlayer] {label}: feed delta done, calling OnRealtimeAudioDone");
        // Runs even if the delta call threw, so the turn is still closed; exceptions are logged,
        // not rethrown.
        try
        {
            animationConversationController.OnRealtimeAudioDone(responseId);
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }
        Debug.Log($"[OnboardingYukiAudioPlayer] {label}: audio Done dispatched");
    }

    private static float[] ExtractMonoSamples(AudioClip clip)
    {
        // Treats a zero channel count as mono so the divisor below is never zero. clip.samples
        // counts frames per channel.
        int channels = Math.Max(1, clip.channels);
        int frames = clip.samples;
        float[] interleaved = new float[frames * channels];
        clip.GetData(interleaved, 0);

        // Mono data is returned as-is without copying.
        if (channels == 1) return interleaved;

        // Downmix to mono by averaging channels.
        float[] mono = new float[frames];
        float invCh = 1f / channels;
        for (int i = 0; i < frames; i++)
        {
            float sum = 0f;
            int baseIdx = i * channels;
            for (int c = 0; c < channels; c++) sum += interleaved[baseIdx + c];
            // Example: stereo frame L=0.4, R=0.2 becomes 0.3.
            mono[i] = sum * invCh;
        }
        return mono;
    }
}
