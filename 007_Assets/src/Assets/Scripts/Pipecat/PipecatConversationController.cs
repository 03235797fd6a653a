using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using NativeWebSocket;
using UnityEngine;
using UnityEngine.Serialization;
using TalkingHead.Plugin;

public class PipecatConversationController : MonoBehaviour, IPipecatTestController
{
    [Header("Pipecat Settings")]
    public string characterId;

    /// <summary>
    /// STT mode sent as ?stt_mode= query param. "ptt" forces push-to-talk, "vad" forces VAD, "" uses character default.
    /// </summary>
    [Tooltip("STT mode sent as ?stt_mode= query param. \"ptt\" forces push-to-talk, \"vad\" forces VAD, \"\" uses character default.")]
    public string sttMode = "ptt";

    [SerializeField] bool enableEventLogging = false;

    [Tooltip("When true, every WebSocket session writes per-turn WAV files " +
             "(user + character) to <project|build>/debug_conversations/" +
             "<timestamp>/. Off in production builds.")]
    [SerializeField] bool recordSession = false;

    /// <summary>
    /// Dev convenience: the ANIMATE_PIPECAT_LOG environment variable forces
    /// conversation-event logging on without touching a build.
    /// </summary>
    void ApplyEventLoggingOverride()
    {
        string envVal = Environment.GetEnvironmentVariable("ANIMATE_PIPECAT_LOG");
        // Any non-empty value other than "0" enables logging, for example "1" or "true".
        if (!string.IsNullOrEmpty(envVal) && envVal != "0")
        {
            enableEventLogging = true;
            Debug.Log("[Pipecat] event logging forced on by ANIMATE_PIPECAT_LOG");
        }
    }

    [Header("References")]
    [FormerlySerializedAs("metricsTracker")] public AnimationPerformanceTracker performanceTracker;

    AnimationConversationController animationConversationController;
    AppData appData;
    string authToken;
    List<float> captureBuffer = new List<float>(8192);
    /// <summary>
    /// 320 samples at 16000 Hz make 20 ms chunks.
    /// </summary>
    int audioSampleRate = 48000;
    public int targetSampleRate = 16000;
    public int chunkSamples = 320;

    public event Action<string> OnInputAudioTranscriptionDelta;
    public event Action<string> OnInputAudioTranscriptionCompleted;
    public event Action OnUserSpeechStarted;
    public event Action OnUserSpeechEnded;

    /// <summary>Fired when a voice-session request comes back HTTP 401 (token refresh / re-login failed) — any reconnect would 401 again until a fresh token exists.</summary>
    public event Action OnAuthInvalidated;

    /// <summary>
    /// Conversation session id minted by the server for the current socket. Reports
    /// that race a live socket (per-response traces, vision drops) attach it so they
    /// can be grouped with the rest of the conversation. Null when disconnected or
    /// before the first session has been minted.
    /// </summary>
    public string ConversationSessionId { get; private set; }

    /// <summary>Id of the response currently being received, or null between responses.</summary>
    public string CurrentResponseId => currentResponseId;

    /// <summary>
    /// Fires when the character's speaking state changes.
    /// Subscribe to dismiss the menu as soon as the character starts talking.
    /// </summary>
    public event Action<bool> OnCharacterSpeakingStateChanged;

    /// <summary>
    /// Fires as the character's spoken-audio transcript (bot-tts-text) and
    /// text-mode replies (bot-transcription) arrive. isFinal=true on final.
    /// </summary>
    public event Action<string, bool> OnCharacterTranscriptDelta;

    /// <summary>
    /// Fires when the character asks for something to be highlighted/pointed at (SDD §6.1).
    /// state is "show" or "hide"; ttlMs==0 means no auto-expire.
    /// </summary>
    public event Action<string, bool, int> OnOnboardingHighlight;

    /// <summary>
    /// Fires when the character draws an ephemeral onboarding card (bio confirm / theme
    /// presets). stepId correlates the card's settings to that step; facts is the bio card's
    /// bullets (empty for a theme card).
    /// </summary>
    public event Action<string, string, string[]> OnOnboardingCard;

    /// <summary>
    /// Fires when a screenshot or camera frame could not be sent. Arguments are the
    /// source ("screenshot" / "camera") and the reason.
    /// </summary>
    public event Action<string, string> OnVisionFrameDrop;

    /// <summary>
    /// True while the WebSocket to the server is open.
    /// </summary>
    public bool IsConnected { get; private set; }

    /// <summary>
    /// True once the server confirms the session is ready (ready event received).
    /// voiceState.json is only emitted after this is true.
    /// </summary>
    public bool IsSessionReady { get; private set; }

    /// <summary>
    /// True while a connect attempt is in flight (session request or WebSocket
    /// handshake). Lets the UI show a spinner instead of just "Offline".
    /// </summary>
    public bool IsConnecting => isConnecting;

    bool isFinished;

    // --- Pipecat-JS-compatible transport ---

    const float PING_INTERVAL = 5f;

    /// <summary>
    /// Client-side reconnect schedule (seconds to wait before each attempt) for when the
    /// server doesn't restart the stream: three attempts 3s apart, two at 5s, then 10s,
    /// 15s, 20s, 30s and 45s. Once the schedule is spent the loop stops and leaves
    /// reconnection to the manual button / session unlocks.
    /// </summary>
    static readonly float[] RECONNECT_DELAYS_SEC =
        { 3f, 3f, 3f, 5f, 5f, 10f, 15f, 20f, 30f, 45f };

    bool disconnectIntentional;
    bool isConnecting;
    /// <summary>
    /// Incremented by every Disconnect(). A connect attempt caches its value and bails
    /// out (before or after each await) if it no longer matches — so a Disconnect()
    /// that lands while a session request or handshake is in flight can't leave the
    /// window stuck in "Connecting" with its reconnect loop dead.
    /// </summary>
    int connectEpoch;
    /// <summary>
    /// Set by the socket-close handler when the reconnect loop must be started; the
    /// poll in UpdateData consumes it on the main thread.
    /// </summary>
    volatile bool needsStartReconnectLoop;
    /// <summary>Set by a session.migrate event. Consumed on the main thread in UpdateData: close the dying socket, wait for OnClose, then Connect directly (bypassing the reconnect-schedule backoff).</summary>
    bool migrateReconnectPending;
    Coroutine reconnectCoroutine;
    WebSocket ws;
    string wsUrl;
    string voiceToken;
    bool screenCaptureEnabled;
    bool voiceSessionOutageLogged;

    bool webcamEnabled;

    readonly ConcurrentQueue<byte[]> receiveQueue = new ConcurrentQueue<byte[]>();

    /// <summary>
    /// Scratch buffers for the audio chunking path — reused every network tick instead of
    /// allocating a fresh 16 kHz float array, a PCM16 array and a byte[] per chunk
    /// (~100 alloc events/sec on the main thread).
    /// </summary>
    float[] resampleTemp;
    short[] pcm16Temp;
    byte[] pcmBytesTemp;
    // Resampled-but-not-yet-sent audio. Chunks are cut from this buffer at fixed positions and
    // mid-sequence work is never truncated to the available count — the remainder stays here
    // untouched, so the audio sent over the wire is identical to what was resampled regardless
    // of how the capture callback buffers/flushes.
    float[] resampledArray;
    int resampledCount;

    string currentResponseId;
    string lastInterruptedResponseId;
    string receivedAllAudioForResponseId;
    bool firstAudioOfResponse;

    bool isPttActive;
    bool isCharacterSpeaking;
    string currentSpeakingId;

    // Set when the character is interrupted; a response.done for an interrupted reply
    // skips the audio-done signal. Cleared when response.start arrives.
    bool wasCharacterInterrupted;

    // Audio recording (optional)
    AudioSessionRecorder audioRecorder;
    readonly PipecatReplyPlayedTime replyPlayedTime = new PipecatReplyPlayedTime();

    const int DefaultHighlightTtlMs = 60000;

    /// <summary>
    /// Optional capture of the display the user selected. When set and it returns a
    /// JPEG, that image is sent instead of the native screen capture.
    /// </summary>
    public Func<Task<byte[]>> captureSelectedDisplay;

    const int ScreenshotCaptureTimeoutMs = 4000;
    const int CameraCaptureTimeoutMs = 5000;
    const int CameraActivationTimeoutMs = 6000;
    const int TextTurnCaptureTimeoutMs = 2000;
    const int MaxSendWidth = 1920;
    const int MaxSendHeight = 1080;
    const int DownscaleJpegQuality = 85;

    // Attachments queued for the next voice turn.
    SubmitAttachment[] pendingTurnAttachments;

    /// <summary>
    /// These types return before the switch, so they never reach the unhandled-event log.
    /// </summary>
    static readonly HashSet<string> IgnoredEventTypes = new HashSet<string>
    {
        // Server-side LLM lifecycle/data events (we use bot-tts-text for character transcript instead)
        "user-llm-text",
        "bot-llm-started",
        "bot-llm-text",
        "bot-llm-stopped",

        // TTS lifecycle events (we use bot-audio Protobuf frames for audio instead)
        "bot-tts-started",
        "bot-tts-stopped",

        // Aggregated UI-friendly speaking events (backup, not strictly needed)
        "bot-started-speaking",
        "bot-stopped-speaking",

        // Bot text output (used for session log)
        "bot-output",

        // Debug
        "debug.memory",
        "debug.llm_context",
    };

    public void Init(AnimationConversationController animationController)
    {
        animationConversationController = animationController;
        // OnDestroy removes both subscriptions.
        WindowsSystemEvents.SessionUnlocked += HandleSessionUnlocked;
        WindowsSystemEvents.SystemResumed += HandleSystemResumed;
    }

    /// <summary>
    /// The Windows session is locked: the machine's network is unusable, so
    /// ReconnectLoop parks (no attempts) instead of burning retries against a
    /// session nobody can reach.
    /// </summary>
    static bool IsSessionLocked => WindowsSystemEvents.IsSessionLocked;

    /// <summary>
    /// Windows unlocked the session (<see cref="WindowsSystemEvents.SessionUnlocked"/>):
    /// the retry budget that was exhausted while the machine slept starts over, and if
    /// the loop had already exited after a clean exhaustion it is re-armed.
    /// </summary>
    void HandleSessionUnlocked()
    {
        if (IsConnected || isConnecting)
            return;

        if (string.IsNullOrEmpty(authToken))
            return;

        if (disconnectIntentional)
            return;

        Debug.Log("[Pipecat] Session unlocked — reconnecting.");
        // ResetReconnectBudget also clears retriesExhausted.
        ResetReconnectBudget();
        EnsureReconnectLoopRunning();
        // The loop is ensured before connecting so a failed handshake falls back to the schedule.
        Connect();
    }

    /// <summary>
    /// Windows reported a suspend/resume cycle (<see cref="WindowsSystemEvents.SystemResumed"/>).
    /// Reconnect attempts made while the system slept would have failed on the dead network
    /// and burned the retry budget, so the schedule starts over.
    /// </summary>
    void HandleSystemResumed()
    {
        if (IsConnected || isConnecting)
            return;

        if (disconnectIntentional)
            return;

        Debug.Log("[Pipecat] System resumed — restarting the reconnect schedule.");
        // Unlike unlock, resume doesn't connect at once. The refilled schedule's first attempt
        // comes after 3 s.
        ResetReconnectBudget();
        EnsureReconnectLoopRunning();
    }

    /// <summary>
    /// The player asked to reconnect now (the TranscriptWindow's retry button):
    /// make sure the reconnect loop is alive, reset the backoff to the first rung,
    /// and try immediately instead of waiting out the schedule. No-op while
    /// connected or a connect is already in flight.
    /// </summary>
    public void RetryConnectionNow()
    {
        if (IsConnected || isConnecting)
            return;

        if (string.IsNullOrEmpty(authToken))
            return;

        if (disconnectIntentional)
            return;

        Debug.Log("[Pipecat] Reconnect requested by the user.");
        ResetReconnectBudget();

        PipecatConnectionState conn = appData?.pipecatConnectionState;
        if (conn != null)
        {
            conn.isReconnecting = true;
            // The manual try counts as the first rung, so if it fails the loop's next wait uses
            // the second delay.
            conn.currentReconnectAttempts = 1;
            conn.totalReconnectAttempts++;
            conn.lastReconnectAttemptUtc = DateTime.UtcNow;
        }

        EnsureReconnectLoopRunning();
        Connect();
    }

    /// <summary>
    /// Refill the reconnect budget: counter back to the first rung of the schedule and
    /// the exhausted flag cleared. Called by every RETRY path (manual button, session
    /// unlock, resume from suspend) so "Retry" behaves the same however it's fired.
    /// No-op without appData.
    /// </summary>
    void ResetReconnectBudget()
    {
        if (appData?.pipecatConnectionState == null)
            return;

        PipecatConnectionState conn = appData.pipecatConnectionState;
        conn.currentReconnectAttempts = 0;
        conn.retriesExhausted = false;
    }

    /// <summary>
    /// The voice session was refused (402: balance spent). Reconnecting is pointless until
    /// the window lifts, so the loop parks instead of burning attempts against a refusal;
    /// the macOS refresh, the window reset time or the paywall closing restarts it.
    /// </summary>
    void EnterLimitReached()
    {
        PipecatConnectionState conn = appData?.pipecatConnectionState;
        if (conn == null)
            return;

        if (!conn.limitReached)
            Debug.Log("[Pipecat] Voice session refused (402: balance spent) — idling until the limit lifts, the window resets, Settings opens or the paywall closes.");

        // Parking also zeroes the attempt counter, so lifting the limit starts on a full budget.
        conn.limitReached = true;
        conn.isReconnecting = false;
        conn.retriesExhausted = false;
        conn.currentReconnectAttempts = 0;
        conn.nextReconnectAttemptUtc = null;
    }

    /// <summary>
    /// Something that may fix a voice 402 just happened (limit lifted in the macOS
    /// snapshot, window reached its reset time, Settings opened, payment returned):
    /// clear the parked state and let the loop reconnect on a fresh budget.
    /// </summary>
    public void RetryAfterLimit(string reason)
    {
        PipecatConnectionState conn = appData?.pipecatConnectionState;
        if (conn == null || !conn.limitReached)
            return;

        Debug.Log($"[Pipecat] Retrying after usage limit ({reason}).");
        conn.limitReached = false;
        ResetReconnectBudget();
        EnsureReconnectLoopRunning();
    }

    /// <summary>
    /// The macOS usage snapshot reported the window as exceeded (or not): reconnect as soon
    /// as it lifts, so the user doesn't wait out the schedule against a refusal. Also keeps
    /// the reset time up to date for the Usage-tab countdown.
    /// </summary>
    public void OnUsageLimit(bool exceeded, DateTime? resetsAtUtc)
    {
        PipecatConnectionState conn = appData?.pipecatConnectionState;
        if (conn == null)
            return;

        // The reset time is stored even when not exceeded, keeping the countdown current.
        conn.limitResetsAtUtc = resetsAtUtc;

        if (!exceeded)
            RetryAfterLimit("limit lifted");
    }

    /// <summary>
    /// Provide a reference to the centralized appData, which will be passed to other components.
    /// </summary>
    /// <param name="data">AppData</param>
    public void SetAppData(AppData data)
    {
        appData = data;
        ApplyEventLoggingOverride();
    }

    public void SetAuthToken(string token)
    {
        authToken = token;
    }

    bool ScreenShareOn => appData != null ? appData.isScreenCaptureEnabled : screenCaptureEnabled;

    bool CameraOn => appData != null ? appData.isWebcamEnabled : webcamEnabled;

    /// <summary>
    /// True once a continuous-mode socket is up: the mic streams over the whole session with
    /// the server's Silero+TEN trigger as the only turn detector; user-started-speaking /
    /// user-stopped-speaking arrive as events (barge-in, UI) instead of being synthesized
    /// from push-to-talk key transitions.
    /// </summary>
    public bool ContinuousMode { get; private set; }

    /// <summary>
    /// Session start mode: false (default) = PTT, true = always-on. Takes effect on the
    /// next connect — the endpoint binds the mode at session creation.
    /// </summary>
    public void SetContinuousMode(bool enabled)
    {
        // Setting the same value is a no-op. Changing modes drops any half-finished push-to-talk
        // turn and its buffered audio.
        if (ContinuousMode == enabled)
            return;
        ContinuousMode = enabled;
        isPttActive = false;
        isFinished = false;
        captureBuffer.Clear();
        Debug.Log($"[Pipecat] continuous mode {(enabled ? "on" : "off")} — applies on next connect");
    }

    public void SetScreenCaptureEnabled(bool enabled)
    {
        screenCaptureEnabled = enabled;
    }

    public void SetWebcamEnabled(bool enabled)
    {
        webcamEnabled = enabled;
    }

    public Task Connect()
    {
        if (string.IsNullOrEmpty(authToken))
        {
            Debug.LogError("[Pipecat] No auth token set.");
            return Task.CompletedTask;
        }
        if (IsConnected)
        {
            return Task.CompletedTask;
        }
        if (isConnecting)
        {
            // A connect is already in flight.
            return Task.CompletedTask;
        }

        disconnectIntentional = false;

        // Session locked: don't open a socket nobody can use. The "Session unlocked"
        // handler calls back in when the user returns.
        if (IsSessionLocked)
        {
            // While locked, no socket is opened. The loop polls every second and the unlock
            // handler calls back in.
            EnsureReconnectLoopRunning();
            return Task.CompletedTask;
        }
        // isConnecting is set before StartCoroutine, which runs the coroutine up to its first
        // yield right away.
        isConnecting = true;
        StartCoroutine(ConnectCoroutine());

        // Guaranteed loop: even if the appData check in UpdateData hasn't run yet,
        // a failed handshake must be retried. Harmless no-op if
        // the loop is already running.
        EnsureReconnectLoopRunning();

        return Task.CompletedTask;
    }

    /// <summary>
    /// Connect to Pipecat WebSocket directly with URL and token (e.g. from Python server).
    /// </summary>
    public Task ConnectDirect(string wsUrlOverride, string voiceTokenOverride)
    {
        // This path skips session minting and the isConnecting guard, and it uses the current
        // epoch as its own.
        wsUrl = wsUrlOverride;
        voiceToken = voiceTokenOverride ?? "";
        ConnectWebSocket(connectEpoch);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Changes to the websocket should not be cancelled by scene changes, so we wait for it
    /// to ensure it is correct.
    /// </summary>
    /// <returns></returns>
    public async Task Disconnect()
    {
        disconnectIntentional = true;
        migrateReconnectPending = false;
        // Bumping the epoch invalidates any ConnectCoroutine or handshake in flight, so their
        // later callbacks bail out.
        connectEpoch++;
        StopReconnectLoop();
        CancelInvoke(nameof(SendPing));

        if (ws != null)
        {
            try
            {
                // Only an Open socket is closed here. A socket still handshaking is closed by its
                // OnOpen stale check instead.
                if (ws.State == WebSocketState.Open)
                    await ws.Close();
            }
            catch
            {
                // ignored
            }
        }

        ws = null;
        isConnecting = false;
        IsConnected = false;
        IsSessionReady = false;
        typingSignal?.Reset();
        SetConversationSessionId(null);

        if (appData != null)
        {
            appData.pipecatConnectionState.isConnected = false;
            appData.pipecatConnectionState.isReconnecting = false;
            appData.pipecatConnectionState.nextReconnectAttemptUtc = null;
            appData.pipecatConnectionState.currentReconnectAttempts = 0;
            appData.pipecatConnectionState.retriesExhausted = false;
        }
    }

    /// <summary>
    /// If the character is currently speaking, interrupt them so they don't overlap with the just-submitted message.
    /// </summary>
    public void MakeSureCharacterInterrupted()
    {
        if (currentSpeakingId != null)
        {
            // played_ms rides along only on confirmed speech.stop interrupts.
            long? confirmedPlayedMs = PipecatReplyPlayedTime.PlayedMs(
                replyPlayedTime, currentSpeakingId, CharacterAudioTotalPlayedSeconds());
            // interrupt = true: stop audio + zero visemes immediately (user spoke, not turn-complete).
            animationConversationController.Interrupt(true);
            // Tell server to stop bot-side TTS
            SendTextEvent("character.speech.stop", currentSpeakingId, confirmedPlayedMs);
            currentSpeakingId = null;
            // The id being received is marked interrupted, so its remaining audio frames are
            // dropped. currentSpeakingId and currentResponseId can differ here.
            lastInterruptedResponseId = currentResponseId;

            wasCharacterInterrupted = true;

            OnBargeIn?.Invoke();
        }
    }

    /// <summary>
    /// True while text input is active (search box or typed-message box).
    /// </summary>
    bool userInputActive = false;
    string pendingInterruptResponseId;

    /// <summary>
    /// Called by the UI when the user begins typing or searching.
    /// If the character is currently speaking, they are interrupted immediately.
    /// </summary>
    public void NotifyUserInputActive()
    {
        userInputActive = true;
        MakeSureCharacterInterrupted();
    }

    /// <summary>
    /// Called by the UI when typing / searching ends.
    /// Clears the flag. Does not resume speech — the server decides what happens next.
    /// </summary>
    public void NotifyUserInputReleased()
    {
        userInputActive = false;

        // the character was talking while the user was typing — stop appearing to speak now that they're done
        if (pendingInterruptResponseId != null && !isPttActive)
        {
            // Restoring the deferred id gives MakeSureCharacterInterrupted a target. While
            // push-to-talk is held, the press has already applied it.
            currentSpeakingId = pendingInterruptResponseId;
            pendingInterruptResponseId = null;
            MakeSureCharacterInterrupted();
        }
    }

    public void SendUserAudio(List<float> audioBuffer, int sampleRate)
    {
        // Only the first callback of a press does the turn-start work. Later callbacks just append
        // audio.
        if (!isPttActive)
        {
            isPttActive = true;
            // A response that started while text input was active is interrupted
            // now that the user started holding the push-to-talk key.
            if (pendingInterruptResponseId != null)
            {
                // The deferred reply becomes the speaking id so the interrupt right below stops
                // it.
                currentSpeakingId = pendingInterruptResponseId;
                pendingInterruptResponseId = null;
            }
            MakeSureCharacterInterrupted();
            // The interrupt above is issued first, so character.speech.stop is sent ahead of
            // ptt.start.
            SendTextEvent("ptt.start");
            // Each turn must wait for its OWN captures: keeping the previous list would let a
            // previous slow turn's pending capture resolve inside a later turn's
            // FlushTailAndSendPttStop window.
            pendingTurnCaptures.Clear();
            if (ScreenShareOn)
            {
                pendingTurnCaptures.Add(CaptureAndSendScreenshotAsync(ScreenshotCaptureTimeoutMs));
            }
            if (CameraOn)
            {
                pendingTurnCaptures.Add(CaptureAndSendCameraAsync(CameraCaptureTimeoutMs));
            }

            // Attachments that were queued for this voice turn ride along with it
            // (the voice path has no push-to-talk submit text to carry them).
            if (pendingTurnAttachments != null)
            {
                _ = SendAttachmentFrames(pendingTurnAttachments);
                // Clearing the queue means the same attachments don't ride the next press again.
                pendingTurnAttachments = null;
            }

            audioRecorder?.StartUserAudio(sampleRate);
        }

        // Any incoming audio cancels an end-of-turn that UpdateData hasn't acted on yet, until the
        // next FinishSendingUserAudio.
        isFinished = false;

        // append raw interleaved float audio, we'll convert it later as a batch
        // this avoids unnecessary allocations + parallelizes computation
        captureBuffer.AddRange(audioBuffer);
        audioSampleRate = sampleRate;

        audioRecorder?.AddUserAudio(audioBuffer);
    }

    /// <summary>
    /// Continuous-mode twin of <see cref="SendUserAudio"/>: no ptt.start/ptt.stop framing,
    /// no pre-turn screenshot/camera, no turn-start attachments — the trigger on the server
    /// decides every turn boundary.
    ///
    /// This buffer has no consumer while the socket is down or still handshaking, and
    /// anything older than one second is stale, so the buffer is capped at sampleRate
    /// samples by discarding from the front here.
    /// </summary>
    long continuousDroppedSamples;
    float nextContinuousDropLog;

    public void SendUserAudioContinuous(List<float> audioBuffer, int sampleRate)
    {
        if (audioBuffer == null || audioBuffer.Count == 0)
            return;

        // Not connected (or not ready): on the always-on path there is no replay, so
        // the audio is not buffered at all.
        if (!IsConnected || !IsSessionReady)
            return;

        isFinished = false;
        captureBuffer.AddRange(audioBuffer);
        audioSampleRate = sampleRate;
        audioRecorder?.AddUserAudio(audioBuffer);

        // The buffer is capped at sampleRate samples, one second of capture. At 48 kHz it holds at
        // most 48000 samples.
        int maxSamples = sampleRate; // 1.0 s of capture
        var overflow = captureBuffer.Count - maxSamples;
        if (overflow > 0)
        {
            captureBuffer.RemoveRange(0, overflow);
            continuousDroppedSamples += overflow;
            // Trimming silently would hide a stalled main thread, so
            // make the bound visible — rate-limited to one line per 5 s.
            if (Time.unscaledTime >= nextContinuousDropLog)
            {
                nextContinuousDropLog = Time.unscaledTime + 5f;
                // The count is cumulative. For example, 4800 dropped samples at 48 kHz log as 4800
                // × 1000 / 48000 = 100 ms.
                Debug.LogWarning($"[Pipecat] uplink behind: dropped {continuousDroppedSamples * 1000L / sampleRate} ms "
                                 + "of continuous audio so far");
            }
        }
    }

    /// <summary>
    /// The push-to-talk key was released: the remaining audio is flushed and ptt.stop sent
    /// from UpdateData.
    /// </summary>
    public void FinishSendingUserAudio()
    {
        // Clearing isPttActive makes the next SendUserAudio start a new turn. Attachments queued
        // but never sent with a press are dropped.
        isPttActive = false;
        pendingTurnAttachments = null;
        performanceTracker?.OnPttReleased();
        isFinished = true;
        audioRecorder?.EndUserAudio();
    }

    /// <summary>
    /// Publish typing presence to the server. User-driven only — no server timeout clears
    /// it, so the caller must send false whenever activity stops.
    /// </summary>
    public void SetUserTyping(bool typing)
    {
        // The typing signal is created on first use and sends through TrySendTextEvent.
        if (typingSignal == null)
            typingSignal = new PipecatTypingSignal(TrySendTextEvent);
        typingSignal.Set(typing);
    }

    PipecatTypingSignal typingSignal;

    bool TrySendTextEvent(string type)
    {
        // Returning false tells the typing signal its event did not go out.
        if (ws == null || ws.State != WebSocketState.Open)
            return false;
        SendTextEvent(type);
        return true;
    }

    /// <summary>
    /// Sends the player's confirmation answer for an ephemeral onboarding bio card (generic
    /// card-selection channel). editedText null/empty means confirmed unchanged —
    /// the server then uses the character's ephemeral draft.
    /// </summary>
    public async void SendOnboardingBioConfirm(string stepId, string editedText)
    {
        if (ws == null || ws.State != WebSocketState.Open)
            return;

        bool edited = !string.IsNullOrEmpty(editedText);
        // An edited answer is sent as a one-element facts array. Unchanged sends an empty array.
        string factsJson = edited ? $"[{EscapeJsonString(editedText)}]" : "[]";
        string id = Guid.NewGuid().ToString();
        // ClientMessageHandler channel shape: {"t": ..., "d": {...}}.
        string json = "{\"type\":\"client-message\",\"id\":\"" + id + "\",\"label\":\"rtvi-ai\"," +
                      "\"data\":{\"t\":\"onboarding.bio_confirm\",\"d\":{" +
                      "\"stepId\":" + EscapeJsonString(stepId ?? "") + "," +
                      "\"edited\":" + (edited ? "true" : "false") + "," +
                      "\"facts\":" + factsJson + "}}}";

        try
        {
            await ws.Send(PipecatFrames.SerializeMessageFrame(json));
            Debug.Log($"[Pipecat] << onboarding.bio_confirm step={stepId} edited={edited}");
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[Pipecat] bio_confirm send failed: {e.Message}");
        }
    }

    public Task SendUserTextMessage(string message)
    {
        return SendUserTextMessage(message, null);
    }

    /// <summary>
    /// Type-to-chat turn (SDD §8 in pipecat-shared-audio.md): the same UserMessageFrame
    /// path the browser client uses — RTVIObserver turns it into a user transcription
    /// and a bot response through the normal pipeline.
    /// </summary>
    public async Task SendUserTextMessage(string message, SubmitAttachment[] attachments = null)
    {
        if (!IsConnected || ws == null || ws.State != WebSocketState.Open)
            return;

        MakeSureCharacterInterrupted();

        // Await the desktop capture before the turn text goes out: the multimodal user
        // message joins its user transcription turn only if that transcription is still
        // open when it lands (a late image opens a context orphan).
        if (ScreenShareOn || CameraOn)
        {
            var captures = new List<Task>(2);
            if (ScreenShareOn) captures.Add(CaptureAndSendScreenshotAsync(TextTurnCaptureTimeoutMs));
            if (CameraOn) captures.Add(CaptureAndSendCameraAsync(TextTurnCaptureTimeoutMs));
            // The native captures are bounded by TextTurnCaptureTimeoutMs (2 s each, run in
            // parallel). A selected-display capture has no such bound.
            await Task.WhenAll(captures);
        }

        // Attachments ride the same vision channel BEFORE the text message, so the
        // image's multimodal user turn joins the user transcription instead of
        // opening an early context-only user message (SDD §VISION.3).
        await SendAttachmentFrames(attachments);

        // The socket may have dropped during the awaits above; don't throw an
        // unobserved "InvalidOperationException: WebSocket is not connected" into
        // the UI input pipeline.
        if (ws == null || ws.State != WebSocketState.Open)
        {
            Debug.LogWarning("[Pipecat] text send aborted — socket closed during pre-send captures");
            return;
        }

        string id = Guid.NewGuid().ToString();
        // Message-frame channel (same shape as send-text): the data object lands on
        // UserMessageFrame.message, which RTVIObserver feeds to
        // user_llm_text_message.append_to_context
        string json = "{\"type\":\"send-text\",\"id\":\"" + id + "\",\"label\":\"rtvi-ai\",\"data\":{\"content\":"
                      + EscapeJsonString(message) + "}}";
        byte[] frame = PipecatFrames.SerializeMessageFrame(json);
        await ws.Send(frame);

        if (enableEventLogging)
            Debug.Log($"[Pipecat] Sent text: \"{message}\"");
    }

    static string EscapeJsonString(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length + 8);
        sb.Append('"');
        foreach (char c in s)
        {
            switch (c)
            {
                case '"':  sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20) sb.Append($"\\u{(int)c:X4}");
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
        return sb.ToString();
    }

    void OnDisable()
    {
        Disconnect();
    }

    void OnDestroy()
    {
        WindowsSystemEvents.SessionUnlocked -= HandleSessionUnlocked;
        WindowsSystemEvents.SystemResumed -= HandleSystemResumed;
    }

    public void UpdateData(SceneData sceneData)
    {
        // This delivers the socket's queued callbacks on the main thread. OnMessage feeds
        // receiveQueue, which is drained right below.
        ws?.DispatchMessageQueue();

        while (receiveQueue.TryDequeue(out byte[] receivedData))
        {
            ProcessReceivedData(receivedData);
        }

        // Consume the "WebSocket just closed out from under us" signals. The close handler
        // runs on a WebSocket thread and both Interrupt() (animation controller) and
        // StartCoroutine below are Unity API that must land on the main thread.
        if (wsClosedNeedsInterrupt)
        {
            wsClosedNeedsInterrupt = false;
            animationConversationController?.Interrupt(true);
        }

        if (needsStartReconnectLoop)
        {
            needsStartReconnectLoop = false;
            EnsureReconnectLoopRunning();
        }

        // session.migrate: the socket was closed locally, now reconnect in a clean loop without the schedule backoff.
        if (migrateReconnectPending && !IsConnected && !isConnecting)
        {
            migrateReconnectPending = false;
            if (!disconnectIntentional && !string.IsNullOrEmpty(authToken))
            {
                Debug.Log("[Pipecat] session.migrate: socket closed — reconnecting now.");
                _ = Connect();
            }
        }

        bool currentIsSpeaking = sceneData != null && sceneData.characterData != null && sceneData.characterData.isSpeaking;
        // The event fires only on an edge. The state is tracked even while offline (below), so
        // reconnecting doesn't produce a spurious edge.
        if (isCharacterSpeaking != currentIsSpeaking)
            OnCharacterSpeakingStateChanged?.Invoke(currentIsSpeaking);

        // Don't allow sending audio until the session is ready and the WebSocket is connected.
        if (!IsConnected || !IsSessionReady)
        {
            isCharacterSpeaking = currentIsSpeaking;
            return;
        }

        // The character just stopped, AND it's the AI that finished all speaking (not e.g. interrupt())
        // Be careful about ever removing the `currentSpeakingId` part, lest you accidentally flood the server with speech.stop events.
        if (isCharacterSpeaking && !currentIsSpeaking && currentSpeakingId != null &&
            currentSpeakingId == receivedAllAudioForResponseId &&
            animationConversationController != null &&
            currentSpeakingId == animationConversationController.LastFullyGeneratedSpeechId)
        {
            SendTextEvent("character.speech.done", currentSpeakingId);
            currentSpeakingId = null;
        }

        isCharacterSpeaking = currentIsSpeaking;

        TrySendUserAudio();

        // The push-to-talk turn is finished and the capture buffer is drained:
        // flush the tail and tell the server the turn is over.
        if (isFinished && captureBuffer.Count <= 0 && !isSendingUserAudio)
        {
            FlushTailAndSendPttStop();
            isFinished = false;
        }
    }

    // ------------------------------------------------------------------
    // Step 1: Get session token from Python server
    // ------------------------------------------------------------------

    IEnumerator ConnectCoroutine()
    {
        // Cache the epoch: a Disconnect() while this coroutine is in flight must be able
        // to cancel it. isConnecting is only cleared by our own paths, so
        // a bail-out that skipped it would leave the window stuck in "Connecting".
        int epoch = connectEpoch;

        PipecatSessionService.VoiceSessionResponse session = null;
        string error = null;
        bool unauthorized = false;
        bool insufficientCredits = false;

        yield return PipecatSessionService.CreateSession(
            LoginService.BaseUrl,
            authToken,
            characterId,
            resp => { session = resp; },
            err => { error = err; },
            () => unauthorized = true,
            appData?.posthogSessionId,
            // 402: balance spent — park the loop (EnterLimitReached) instead of the
            // generic failure path that retries on schedule.
            () => insufficientCredits = true);

        // A Disconnect during the session request makes this attempt stale, so its result is
        // discarded.
        if (epoch != connectEpoch)
        {
            if (enableEventLogging)
                Debug.Log("[Pipecat] Connect attempt abandoned (stale epoch after session mint).");
            yield break;
        }

        if (unauthorized)
        {
            // A fresh session can't be minted with this token — tell whoever owns the
            // auth and stop.
            if (enableEventLogging)
                Debug.Log("[Pipecat] Voice session rejected (401) — auth invalidated");
            // Every bail-out after the epoch check clears isConnecting, because Connect refuses to
            // start while it is set. The stale-epoch exit above leaves it alone: Disconnect
            // already cleared it, and a newer attempt may own it by now.
            isConnecting = false;
            OnAuthInvalidated?.Invoke();
            yield break;
        }

        if (insufficientCredits)
        {
            isConnecting = false;
            EnterLimitReached();
            yield break;
        }

        if (error != null || session == null)
        {
            // The failure is logged as an error once per outage, and the flag is reset by the next
            // successful mint.
            if (!voiceSessionOutageLogged)
            {
                voiceSessionOutageLogged = true;
                Debug.LogError($"[Pipecat] Failed to get voice session: {error}");
            }
            else if (enableEventLogging)
            {
                Debug.Log($"[Pipecat] Failed to get voice session (still retrying): {error}");
            }
            isConnecting = false;
            yield break;
        }
        if (voiceSessionOutageLogged)
        {
            voiceSessionOutageLogged = false;
            Debug.Log("[Pipecat] Voice session obtained again after failures");
        }

        wsUrl = session.wsUrl;
        voiceToken = session.token;
        SetConversationSessionId(session.sessionId);

        ConnectWebSocket(epoch);
    }

    void SetConversationSessionId(string sessionId)
    {
        // Null and empty both count as "no session", so switching between them raises no event.
        string normalized = string.IsNullOrEmpty(sessionId) ? null : sessionId;
        if (ConversationSessionId == normalized)
            return;

        ConversationSessionId = normalized;
        OnConversationSessionIdChanged?.Invoke(normalized);
    }

    /// <summary>
    /// Fired whenever <see cref="ConversationSessionId"/> changes (null when the session
    /// ends), so the conversation log can switch sessions without guessing why the socket
    /// reconnected. Never fires with the same id twice in a row.
    /// </summary>
    public event Action<string> OnConversationSessionIdChanged;

    /// <summary>Character interrupted mid-reply (barge-in). Main thread; fires once per barge-in.</summary>
    public event Action OnBargeIn;

    /// <summary>
    /// Runs as async void: failures surface only through the socket's OnError and OnClose handlers.
    /// </summary>
    async void ConnectWebSocket(int epoch)
    {
        var headers = new Dictionary<string, string>();
        if (!string.IsNullOrEmpty(voiceToken))
        {
            headers["Authorization"] = "Bearer " + voiceToken;
        }

        string connectUrl = wsUrl;
        Debug.Log($"[Pipecat] connect: continuous={ContinuousMode} " +
                  $"pref={PlayerPrefs.GetInt("Settings_ContinuousVoice", 0)} " +
                  $"sttMode='{(ContinuousMode ? "" : sttMode)}'");

        // In always-on mode the mode is fixed by construction: never send the stt_mode param.
        if (!ContinuousMode && !string.IsNullOrEmpty(sttMode))
        {
            // stt_mode is appended whether or not the URL already has a query.
            string separator = connectUrl.Contains("?") ? "&" : "?";
            connectUrl = $"{connectUrl}{separator}stt_mode={Uri.EscapeDataString(sttMode)}";
        }

        var socket = new WebSocket(connectUrl, headers);
        ws = socket;

        socket.OnOpen += () =>
        {
            // The socket is judged by the epoch cached when the attempt began and by whether ws
            // still points at it. Either mismatch means Disconnect or a newer connect replaced it
            // while the handshake ran.
            if (epoch != connectEpoch || ws != socket)
            {
                // A Disconnect() landed while this handshake was in flight (or a newer
                // connect superseded it). This socket is no longer this controller's —
                // close it instead of marking the controller connected to it.
                Debug.LogWarning("[Pipecat] Stale socket opened after disconnect — closing it.");
                try { socket.Close(); } catch { }
                return;
            }

            if (enableEventLogging)
                Debug.Log("[Pipecat] Connected.");

            IsConnected = true;
            // IsSessionReady is set together with IsConnected on open. Nothing else in this class
            // sets it true.
            IsSessionReady = true;
            isConnecting = false;
            migrateReconnectPending = false;

            // Response bookkeeping from a previous socket is cleared so stale ids can't gate or
            // drop the new session's audio.
            currentResponseId = null;
            lastInterruptedResponseId = null;
            firstAudioOfResponse = false;
            isCharacterSpeaking = false;
            wasCharacterInterrupted = false;

            if (appData != null)
            {
                var conn = appData.pipecatConnectionState;
                conn.isConnected = true;
                conn.isReconnecting = false;
                conn.lastConnectedAtUtc = DateTime.UtcNow;
                conn.nextReconnectAttemptUtc = null;

                // Only restored connections count as a successful reconnect (checked
                // BEFORE the timestamp reset below); the first connect stays a no-op.
                if (conn.disconnectedAtUtc.HasValue)
                    conn.totalSuccessfulReconnects++;

                conn.disconnectedAtUtc = null;
                conn.currentReconnectAttempts = 0;
                conn.retriesExhausted = false;
                // A successful open clears limitReached, since the server accepted the session.
                conn.limitReached = false;
            }

            if (recordSession)
            {
                audioRecorder = new AudioSessionRecorder();
                string projectRoot = Path.GetFullPath(
                    Path.Combine(Application.dataPath, "..", "debug_conversations"));
                audioRecorder.StartSession(projectRoot);
            }

            // The first ping goes out 5 s after open and then every 5 s. Close, Disconnect,
            // session.migrate and a failed ping all cancel it.
            InvokeRepeating(nameof(SendPing), PING_INTERVAL, PING_INTERVAL);
        };

        socket.OnClose += _ =>
        {
            // Don't touch anything if the GameObject has already been destroyed.
            if (this == null)
                return;

            // A superseded socket (Disconnect() + reconnect raced a slow handshake) must
            // not clobber the state of the socket that replaced it — let it die quietly.
            if (ws != null && ws != socket)
            {
                if (enableEventLogging)
                    Debug.Log($"[Pipecat] Superseded socket closed. Code={_}");
                return;
            }

            if (enableEventLogging)
                Debug.Log($"[Pipecat] Closed. Code={_}");

            // A session that reached Connected and then dropped is reported to the tracker.
            if (IsConnected)
                performanceTracker?.OnReconnect();

            IsConnected = false;
            IsSessionReady = false;
            isConnecting = false;

            CancelInvoke(nameof(SendPing));

            // Leftover capture and resampled audio belong to the dead socket. Clearing
            // isSendingUserAudio keeps a send that died with the socket from blocking the next
            // session.
            captureBuffer.Clear();
            resampledCount = 0;
            isPttActive = false;
            isFinished = false;
            isSendingUserAudio = false;
            typingSignal?.Reset();

            // The close handler runs off the main thread, so Interrupt is only requested here and
            // performed in UpdateData.
            wsClosedNeedsInterrupt = true;

            currentResponseId = null;
            lastInterruptedResponseId = null;
            firstAudioOfResponse = false;
            isCharacterSpeaking = false;
            wasCharacterInterrupted = false;

            audioRecorder?.EndSession();
            audioRecorder = null;

            if (appData != null)
            {
                var conn = appData.pipecatConnectionState;
                conn.isConnected = false;

                // Each drop opens a new reconnection window for the success metric; a
                // drop in the middle of an unfinished window keeps its original start.
                if (!disconnectIntentional && !conn.disconnectedAtUtc.HasValue)
                    conn.disconnectedAtUtc = DateTime.UtcNow;
            }

            if (!disconnectIntentional)
                needsStartReconnectLoop = true;
        };

        socket.OnError += errMsg =>
        {
            if (this == null)
                return;
            Debug.LogError("[Pipecat] WS error: " + errMsg);
        };

        socket.OnMessage += bytes =>
        {
            // Drop late messages from a superseded socket — their frames/events belong to
            // a conversation that no longer exists and would leak into the live one.
            if (ws != socket)
                return;
            // The queue keeps its own copy, independent of the array handed to the callback.
            var copy = new byte[bytes.Length];
            Array.Copy(bytes, copy, bytes.Length);
            receiveQueue.Enqueue(copy);
        };

        await socket.Connect();
    }

    // ------------------------------------------------------------------
    // Inbound message handling — parse JSON (text / events)
    // ------------------------------------------------------------------

    /// <summary>
    /// Processes a single inbound WebSocket frame.
    /// Handles binary Pipecat frames from the server (audio and messages) and
    /// text / event messages in JSON form.
    /// Called on the main thread / main loop.
    /// </summary>
    void ProcessReceivedData(byte[] data)
    {
        // Empty frames are ignored.
        if (data.Length == 0)
            return;

        performanceTracker?.OnFirstByteReceived();

        // JSON text / event
        if (data[0] == '{' || data[0] == '[')
        {
            ProcessJsonText(Encoding.UTF8.GetString(data));
            return;
        }

        PipecatFrames.ParsedFrame frame = PipecatFrames.Deserialize(data);

        if (frame.type == PipecatFrames.FrameType.Message)
        {
            if (frame.messageJson != null)
                ProcessJsonText(frame.messageJson);
            return;
        }

        // Text and transcription frames carry nothing this controller uses.
        if (frame.type != PipecatFrames.FrameType.Audio)
            return;

        // Drop audio that arrives outside a response or belongs to an interrupted one.
        bool audioMayPlay = currentResponseId != null
                            && currentResponseId != lastInterruptedResponseId
                            && frame.audio.pcmBytes != null
                            && frame.audio.pcmBytes.Length > 0;
        if (!audioMayPlay)
            return;

        // response.start sets firstAudioOfResponse and the first accepted chunk clears it. If it
        // is still true at response.done, that reply played no audio.
        if (firstAudioOfResponse)
        {
            performanceTracker?.OnFirstAudioPlayed();
            audioRecorder?.StartCharacterAudio((int)frame.audio.sampleRate);
            firstAudioOfResponse = false;

            // Start tracking the currently playing text
            currentSpeakingId = currentResponseId;

            // Per-reply played-time ring (SDD §TIME.1): ONLY here, where this reply's id
            // is assigned — MarkReplyStart resets the clock for this id, and resetting
            // anywhere else would zero the live reply's ring.
            PipecatReplyPlayedTime.MarkReplyStart(
                replyPlayedTime, currentResponseId, CharacterAudioTotalPlayedSeconds());
        }

        // Convert the PCM16 (16 bit) into floating point
        Span<short> pcm16 = MemoryMarshal.Cast<byte, short>((Span<byte>)frame.audio.pcmBytes);
        int sampleCount = pcm16.Length;
        float[] f32 = new float[sampleCount];
        // Scaling by 1/32768 maps -32768 to -1.0 and 32767 to about 0.99997.
        const float invMaxAbs = 1f / 32768f;

        for (int i = 0; i < sampleCount; i++)
            f32[i] = pcm16[i] * invMaxAbs;

        // Record audio for saving to file later
        audioRecorder?.AddCharacterAudio(f32);

        // Queue full audio chunk on separate thread to analyze and move mouth
        if (animationConversationController != null)
            animationConversationController.OnRealtimeAudioDelta(currentResponseId, f32);
    }

    void ProcessJsonText(string json)
    {
        try
        {
            JObject evt = JObject.Parse(json);
            string type = evt["type"]?.ToString();

            // Keepalive and metrics replies are dropped before unwrapping.
            if (type == "pong" || type == "metrics")
                return;

            // Server messages come wrapped: {"type":"server-message","data":{"type":"...", ...}}.
            // Unwrap so handlers see data directly.
            JObject msg = evt;
            // A server-message without an inner type is ignored.
            if (type == "server-message")
            {
                msg = evt["data"] as JObject;
                type = msg?["type"]?.ToString();
                if (string.IsNullOrEmpty(type))
                    return;
            }

            if (type != null && IgnoredEventTypes.Contains(type))
                return;

            switch (type)
            {
                case "user-transcription":
                    bool isFinalTranscript = msg["data"]?["final"]?.Value<bool>() ?? false;
                    string transcriptText = msg["data"]?["text"]?.ToString() ?? "";
                    if (enableEventLogging)
                        Debug.Log($"[Pipecat] >> user-transcription final={isFinalTranscript} text=\"{transcriptText}\"");
                    if (isFinalTranscript)
                        OnInputAudioTranscriptionCompleted?.Invoke(transcriptText);
                    else if (!string.IsNullOrEmpty(transcriptText))
                        // During interim transcription, SDK's TranscriptionInputText uses this event to show real-time
                        // interim transcript. Don't send empty events without text, SDK may empty the transcript.
                        OnInputAudioTranscriptionDelta?.Invoke(transcriptText);
                    break;

                case "bot-tts-text":
                    // Character's spoken-audio transcript (TTS words, server-paced). Drives
                    // the Text panel's Character line. Not forwarded to the SDK's transcript
                    // event — its subscriber appends to a single transcriptionText that user
                    // interim transcripts reassign without cleanup, which would double-append.
                    string ttsText = msg["data"]?["text"]?.ToString() ?? "";
                    if (string.IsNullOrEmpty(ttsText))
                        break;

                    OnCharacterTranscriptDelta?.Invoke(ttsText, false);
                    break;

                case "bot-transcription":
                    // Text-mode reply (no TTS): final aggregated text.
                    string botTranscriptText = msg["data"]?["text"]?.ToString() ?? "";
                    if (string.IsNullOrEmpty(botTranscriptText))
                        break;

                    OnCharacterTranscriptDelta?.Invoke(botTranscriptText, true);
                    break;

                case "user-started-speaking":
                    if (enableEventLogging)
                        Debug.Log("[Pipecat] >> user-started-speaking");
                    // PTT: the key transition decides speech-start; only continuous mode
                    // takes it from the server.
                    if (!ContinuousMode)
                        break;
                    MakeSureCharacterInterrupted();
                    OnUserSpeechStarted?.Invoke();
                    break;

                case "user-stopped-speaking":
                    if (enableEventLogging)
                        Debug.Log("[Pipecat] >> user-stopped-speaking");
                    if (!ContinuousMode)
                        break;
                    OnUserSpeechEnded?.Invoke();
                    break;

                case "response.start":
                    // The id is null if the event carries none, and then every audio frame of the
                    // reply is dropped.
                    currentResponseId = msg["data"]?["id"]?.ToString();
                    RemoteTraces.Register(currentResponseId, msg["data"]?["sentry_trace"]?.ToString());
                    firstAudioOfResponse = true;
                    wasCharacterInterrupted = false;

                    if (enableEventLogging)
                        Debug.Log($"[Pipecat] >> response.start id={currentResponseId}");

                    // A response that started while the session is locked is interrupted
                    // right away — nobody is watching anyway.
                    if (IsSessionLocked)
                    {
                        Debug.Log($"[Pipecat] response.start id={currentResponseId} while the session is locked — suppressing.");
                        // MakeSureCharacterInterrupted acts only on a non-null currentSpeakingId,
                        // so it is set here to make the interrupt fire before any audio has
                        // played.
                        currentSpeakingId = currentResponseId;

                        MakeSureCharacterInterrupted();
                        break;
                    }

                    // Only interrupt while text input is active.
                    if (!userInputActive)
                        break;

                    // This is marked right away so the reply's audio frames are dropped even while
                    // the interrupt itself is deferred.
                    lastInterruptedResponseId = currentResponseId;

                    // While push-to-talk is held, interrupt now; otherwise defer until the
                    // text input is released.
                    if (isPttActive)
                    {
                        currentSpeakingId = currentResponseId;
                        MakeSureCharacterInterrupted();
                    }
                    else
                    {
                        // A deferred interrupt is applied by NotifyUserInputReleased or by the
                        // next push-to-talk press, whichever comes first.
                        pendingInterruptResponseId = currentResponseId;
                    }

                    break;

                case "response.done":
                    string doneId = msg["data"]?["id"]?.ToString();
                    if (doneId != currentResponseId)
                        Debug.LogError($"[Pipecat] >> response.done id={doneId} mismatch with currentResponseId={currentResponseId}");

                    // Clearing this once the reply is done keeps a later input release from
                    // sending speech.stop for a finished reply.
                    if (pendingInterruptResponseId == doneId)
                        pendingInterruptResponseId = null;

                    // UpdateData compares this id with currentSpeakingId before sending
                    // character.speech.done.
                    receivedAllAudioForResponseId = doneId;
                    currentResponseId = null;

                    if (enableEventLogging)
                        Debug.Log($"[Pipecat] >> response.done id={doneId} wasInterrupted={wasCharacterInterrupted} hadAudio={!firstAudioOfResponse}");

                    audioRecorder?.EndCharacterAudio();

                    // Nothing to finish for an interrupted reply or one without audio.
                    if (wasCharacterInterrupted || firstAudioOfResponse)
                        break;

                    animationConversationController.OnRealtimeAudioDone(doneId);
                    break;

                case "effect.start":
                {
                    string effectType = msg["data"]?["id"]?.ToString();
                    if (string.IsNullOrEmpty(effectType))
                        break;

                    // Device actuators are render-recipe effect types ("phone",
                    // "typing") the Windows edition cannot play — it has no phone model
                    // or message surface per SDD §USE.2. Drop them here so they never
                    // reach the scene effect table's unknown-type warning (which exists
                    // to catch real server/table drift).
                    if ((Application.platform == RuntimePlatform.WindowsPlayer
                         || Application.platform == RuntimePlatform.WindowsEditor)
                        && (effectType == "phone" || effectType == "typing"
                            || effectType == "stop_phone" || effectType == "stop_typing"))
                        break;

                    if (enableEventLogging)
                        Debug.Log($"[Pipecat] >> effect.start id={effectType}");

                    var sceneData = SceneLoop.INSTANCE != null ? SceneLoop.INSTANCE.sceneData : null;
                    if (sceneData == null)
                        break;

                    SceneEffectsController.PlayEffect(sceneData.effectsData, effectType, true);
                    break;
                }

                case "onboarding.highlight":
                {
                    // SDD §6.1: the desktop UI renders the element named by `target`.
                    JToken data = msg["data"];
                    string target = data?["target"]?.ToString() ?? "";
                    bool show = (data?["state"]?.ToString() ?? "") == "show";
                    // A missing ttlMs falls back to 60000 ms (60 s). A sent 0 means no
                    // auto-expire.
                    int ttlMs = data?["ttlMs"]?.Value<int>() ?? DefaultHighlightTtlMs;

                    Debug.Log($"[Pipecat] >> onboarding.highlight {target} show={show} ttl={ttlMs}");

                    if (!string.IsNullOrEmpty(target))
                        OnOnboardingHighlight?.Invoke(target, show, ttlMs);
                    break;
                }

                case "onboarding.card":
                {
                    // Character-drawn settings card (bio confirm / theme presets).
                    JToken data = msg["data"];
                    string cardStepId = data?["stepId"]?.ToString() ?? "";
                    string summary = data?["summary"]?.ToString() ?? "";
                    JToken facts = data?["facts"];
                    // A facts value that isn't an array yields an empty list. Null entries become
                    // empty strings.
                    string[] factsArr = facts is Newtonsoft.Json.Linq.JArray fa
                        ? fa.Select(f => f?.ToString() ?? "").ToArray()
                        : Array.Empty<string>();
                    Debug.Log($"[Pipecat] >> onboarding.card step={cardStepId} facts={factsArr.Length} summary=\"{summary}\"");
                    OnOnboardingCard?.Invoke(cardStepId, summary, factsArr);
                    break;
                }

                case "session.migrate":
                    string reason = msg["data"]?["reason"]?.ToString() ?? "";
                    HandleSessionMigrate(reason);
                    break;

                case "message.new":
                    // Chat messages from other participants — not wired into the window yet
                    // (SDD §VISION.7), but expected in the shared-audio integration.
                    break;

                default:
                    if (enableEventLogging)
                        Debug.Log($"[Pipecat] >> unhandled {type} : {msg}");
                    break;
            }
        }
        catch (Exception ex)
        {
            // Only the first 100 characters of the bad payload are logged.
            Debug.LogWarning($"[Pipecat] << json parse error: {ex.Message} :: {json.Substring(0, Math.Min(json.Length, 100))}");
        }
    }

    async void HandleSessionMigrate(string reason)
    {
        // The socket is captured before the await so Close targets this socket even if ws changes
        // meanwhile.
        var socket = ws;
        if (socket == null || !IsConnected)
            return;

        // A second/late `session.migrate` frame must NOT restart an already-in-flight
        // migrate reconnect.
        if (migrateReconnectPending)
            return;

        Debug.Log($"[Pipecat] session.migrate received (reason={reason}) — closing to reconnect.");
        // The flag is set before Close so that UpdateData, not the reconnect schedule, drives the
        // reconnect. OnClose still requests the loop, and Connect's isConnecting guard keeps the
        // two from starting two sockets.
        migrateReconnectPending = true;
        CancelInvoke(nameof(SendPing));

        try
        {
            await socket.Close();
        }
        catch
        {
            // ignored
        }
    }

    async void SendPing()
    {
        // A closed or missing socket skips the ping silently. A failed send is handled below.
        if (ws == null || ws.State != WebSocketState.Open)
            return;

        try
        {
            await ws.SendText("{\"type\":\"ping\"}");
        }
        catch (Exception e)
        {
            // A failed ping means the socket's send path is already dead (e.g. NSStream broken pipe : 32)
            // while WebSocketState can still read Open. Force-close so OnClose fires,
            // which flips IsConnected and lets the reconnect loop drive recovery.
            Debug.LogWarning($"[Pipecat] Ping send failed ({e.GetType().Name}: {e.Message}) — force-closing presumed-dead WS");
            CancelInvoke(nameof(SendPing));
            // Close makes OnClose fire, and OnClose then requests the reconnect loop.
            try { if (ws != null) await ws.Close(); } catch { }
        }
    }

    bool isSendingUserAudio;
    /// <summary>Set by the socket-close handler (a WebSocket thread); consumed on the main thread in UpdateData.</summary>
    volatile bool wsClosedNeedsInterrupt;

    /// <summary>
    /// UpdateData calls this every frame and the await can span frames, so the flag keeps flushes
    /// from overlapping.
    /// </summary>
    async void TrySendUserAudio()
    {
        if (isSendingUserAudio)
            return;

        isSendingUserAudio = true;
        try
        {
            await FlushCapturedAudio();
        }
        finally
        {
            isSendingUserAudio = false;
        }
    }

    // Per-turn "capture and send this frame" jobs (PTT press → first frame to server).
    // Tracked rather than fire-and-forget so the release flush can wait for in-flight
    // frames: the key is normally released while a capture is still running, and the
    // prompt that referenced "what I'm looking at" must not arrive before the screenshot.
    readonly List<Task> pendingTurnCaptures = new List<Task>(2);

    /// <summary>
    /// Drains the captured float buffer, resamples it, and spawns WebSocket packets
    /// representing audio chunks.
    /// </summary>
    async Task FlushCapturedAudio()
    {
        // Resample whatever's been captured since the last call into the running buffer
        int captureLen = captureBuffer.Count;
        if (captureLen > 0)
        {
            // The +8 is headroom for the resampler's rounding so it never writes past the scratch
            // array. For example, 960 samples captured at 48 kHz and resampled to 16 kHz give 320
            // + 8 = 328 slots.
            int resampleLen = (int)(captureLen * ((double)targetSampleRate / audioSampleRate)) + 8;
            if (resampleTemp == null || resampleTemp.Length < resampleLen)
                resampleTemp = new float[resampleLen];

            // The whole buffer is resampled at audioSampleRate, which is the rate of the most
            // recent append. ToArray copies the list on every call.
            int written = SimpleAudioResampler.ResampleLinear(
                captureBuffer.ToArray(), audioSampleRate, resampleTemp, targetSampleRate);
            captureBuffer.Clear();

            if (written > 0)
            {
                int newCount = resampledCount + written;
                if (resampledArray == null || resampledArray.Length < newCount)
                    Array.Resize(ref resampledArray, Math.Max(newCount, 8192));
                Array.Copy(resampleTemp, 0, resampledArray, resampledCount, written);
                resampledCount = newCount;
            }
        }

        // Pull out full chunks at fixed offsets; leftover stays in resampledArray untouched.
        int sendOffset = 0;
        // Chunks are sent one at a time and awaited in order. With chunkSamples 320 at 16 kHz,
        // each chunk is 20 ms of audio.
        while (resampledCount - sendOffset >= chunkSamples)
        {
            await SendAudioChunk(sendOffset, chunkSamples);
            sendOffset += chunkSamples;
        }

        // Shift leftover to front only if we actually sent something.
        if (sendOffset > 0)
        {
            // Only the unsent remainder is moved to index 0. For example, 700 resampled samples
            // leave 60 after two 320-sample chunks.
            int leftover = resampledCount - sendOffset;
            if (leftover > 0)
                Array.Copy(resampledArray, sendOffset, resampledArray, 0, leftover);
            resampledCount = Math.Max(leftover, 0);
        }
    }

    /// <summary>
    /// Called when user stops recording, so we flush remaining audio,
    /// notify server PttStop, and cleanup.
    /// </summary>
    async void FlushTailAndSendPttStop()
    {
        // This shares one busy flag with TrySendUserAudio, so the tail flush and the chunk loop
        // never interleave their sends on the socket.
        if (isSendingUserAudio)
            return;

        isSendingUserAudio = true;
        try
        {
            if (resampledCount > 0)
            {
                // The tail can be shorter than a full chunk, for example a single 60-sample frame.
                // It is sent as-is and not padded.
                await SendAudioChunk(0, resampledCount);
                resampledCount = 0;
            }

            // The capture jobs ride the same web socket, in order, BEFORE the stop
            // message — awaiting them here guarantees any image that's part of this turn
            // reaches the server before the turn is packaged (up to the capture timeout).
            if (pendingTurnCaptures.Count > 0)
            {
                // The list is snapshotted and cleared before awaiting, so captures started by a
                // new press land in a fresh list and aren't swallowed by this turn's stop.
                Task[] pending = pendingTurnCaptures.ToArray();
                pendingTurnCaptures.Clear();
                try
                {
                    // WhenAll rethrows the first failure. It is swallowed so the stop still goes
                    // out.
                    await Task.WhenAll(pending);
                }
                catch (Exception)
                {
                    // Never block the stop on a capture that timed out or failed.
                }
            }

            // The stop goes out only after the tail audio and this turn's image frames have been
            // sent.
            SendTextEvent("ptt.stop");
        }
        finally
        {
            isSendingUserAudio = false;
        }
    }

    /// <summary>
    /// How many seconds of the current character reply's audio had actually played
    /// (played_ms, SDD §TIME.2). Null when no character audio client exists yet —
    /// send nothing rather than a misleading zero.
    /// </summary>
    static double? CharacterAudioTotalPlayedSeconds()
    {
        return SceneLoop.INSTANCE?.sceneData?.characterData?.characterAudioPlayer?.TotalPlayedSeconds;
    }

    async void SendTextEvent(string type, string speechId = null, long? playedMs = null)
    {
        if (ws == null || ws.State != WebSocketState.Open)
            return;

        if (type != "ping" && enableEventLogging)
            Debug.Log($"[Pipecat] <<<<<< sending text event: {type}");

        // speechId and playedMs are written only when present, so the server never sees null
        // fields.
        var obj = new JObject { ["type"] = type };
        if (speechId != null) obj["speechId"] = speechId;
        if (playedMs.HasValue) obj["playedMs"] = playedMs.Value;
        string json = obj.ToString(Newtonsoft.Json.Formatting.None);
        await ws.SendText(json);
    }

    /// <summary>
    /// Attachments for the next voice turn. While push-to-talk is held they go out right
    /// away; otherwise they are sent with the next ptt.start.
    /// </summary>
    public void QueueTurnAttachments(SubmitAttachment[] attachments)
    {
        if (attachments == null || attachments.Length == 0)
            return;

        // While the key is held, attachments go out at once. Otherwise only the latest queued set
        // is kept.
        if (isPttActive)
        {
            _ = SendAttachmentFrames(attachments);
            return;
        }

        pendingTurnAttachments = attachments;
    }

    /// <summary>
    /// Sends screenshot and image attachments over the vision channel.
    /// </summary>
    async Task SendAttachmentFrames(SubmitAttachment[] attachments)
    {
        if (attachments == null)
            return;

        foreach (SubmitAttachment att in attachments)
        {
            if (att == null)
                continue;

            // Only screenshot and image kinds are forwarded. Other kinds are skipped.
            if (att.kind != "screenshot" && att.kind != "image")
                continue;

            if (string.IsNullOrEmpty(att.dataBase64))
                continue;

            try
            {
                // Invalid base64 throws, and the catch below logs it and moves on to the next
                // attachment.
                byte[] jpegBytes = Convert.FromBase64String(att.dataBase64);
                if (jpegBytes.Length == 0)
                    continue;

                // If the socket has closed, the remaining attachments are abandoned.
                if (ws == null || ws.State != WebSocketState.Open)
                    break;

                byte[] frame = PipecatFrames.SerializeScreenshotFrame(
                    jpegBytes,
                    string.IsNullOrEmpty(att.mimeType) ? "image/jpeg" : att.mimeType,
                    null,
                    DateTime.UtcNow.ToString("O"),
                    true);
                await ws.Send(frame);

                if (enableEventLogging)
                    Debug.Log($"[Pipecat] user attachment sent ({att.kind}, {jpegBytes.Length} bytes)");
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Pipecat] failed to forward attachment: {e.Message}");
            }
        }
    }

    void ReportVisionFrameDrop(string source, string reason)
    {
        Debug.LogWarning($"[Pipecat] {source} frame NOT sent — {reason} " +
                         $"(cameraOn={CameraOn}, screenShareOn={ScreenShareOn}, " +
                         $"ws={(ws == null ? "null" : ws.State.ToString())})");
        OnVisionFrameDrop?.Invoke(source, reason);
    }

    async Task CaptureAndSendScreenshotAsync(int timeoutMs = ScreenshotCaptureTimeoutMs)
    {
        if (captureSelectedDisplay != null)
        {
            byte[] selected = null;
            try
            {
                // A null result or a thrown capture falls back to the native screenshot.
                selected = await captureSelectedDisplay();
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Pipecat] selected-display capture failed: {e.Message}");
            }

            if (selected != null)
            {
                await SendScreenshotJpeg(selected);
                return;
            }
        }

        await CaptureAndSendNativeScreenshotAsync(timeoutMs);
    }

    Task CaptureAndSendNativeScreenshotAsync(int timeoutMs)
    {
        ScreenCaptureManager mgr = ScreenCaptureManager.INSTANCE;
        if (mgr == null || !mgr.IsInitialized)
        {
            ReportVisionFrameDrop("screenshot", "capture_manager_unavailable");
            return Task.CompletedTask;
        }

        var tcs = new TaskCompletionSource<byte[]>();
        Action<byte[]> handler = null;
        // The handler removes itself after the first frame, making it one-shot.
        handler = jpeg =>
        {
            mgr.OnJpegFrameReady -= handler;
            tcs.TrySetResult(jpeg);
        };
        // Subscribing before CaptureImmediate means a frame raised during that call isn't missed.
        mgr.OnJpegFrameReady += handler;

        // Start capture only for this frame if nothing else is capturing.
        bool startedCapture = false;
        // Capture is stopped later only if this call started it.
        if (!mgr.IsCapturing)
        {
            mgr.StartCapture();
            startedCapture = true;
        }

        int rc = mgr.CaptureImmediate();
        // Any nonzero return is a failure. The handler is removed and any capture started here is
        // stopped.
        if (rc != 0)
        {
            mgr.OnJpegFrameReady -= handler;
            if (startedCapture)
                mgr.StopCapture();
            ReportVisionFrameDrop("screenshot", $"capture_immediate_failed_rc{rc}");
            return Task.CompletedTask;
        }

        return AwaitAndSendScreenshot(mgr, handler, tcs.Task, startedCapture, timeoutMs);
    }

    /// <summary>
    /// Sends one camera frame right after the camera was switched on.
    /// </summary>
    public void SendCameraFrameOnActivation()
    {
        if (!CameraOn)
            return;

        if (ws == null || ws.State != WebSocketState.Open)
            return;

        _ = CaptureAndSendCameraAsync(CameraActivationTimeoutMs);
    }

    /// <summary>
    /// Sends one screenshot right after screen sharing was switched on.
    /// </summary>
    public void SendScreenshotFrameOnActivation()
    {
        if (!ScreenShareOn)
            return;

        if (ws == null || ws.State != WebSocketState.Open)
            return;

        _ = CaptureAndSendScreenshotAsync(ScreenshotCaptureTimeoutMs);
    }

    Task CaptureAndSendCameraAsync(int timeoutMs = CameraCaptureTimeoutMs)
    {
        ScreenCaptureManager mgr = ScreenCaptureManager.INSTANCE;
        if (mgr == null || !mgr.IsInitialized)
        {
            ReportVisionFrameDrop("camera", "capture_manager_unavailable");
            return Task.CompletedTask;
        }

        var tcs = new TaskCompletionSource<byte[]>();
        Action<byte[]> handler = null;
        handler = jpeg =>
        {
            mgr.OnWebcamFrameReady -= handler;
            tcs.TrySetResult(jpeg);
        };
        mgr.OnWebcamFrameReady += handler;

        return AwaitAndSendCameraFrame(mgr, handler, tcs.Task, timeoutMs);
    }

    async Task AwaitAndSendCameraFrame(ScreenCaptureManager mgr, Action<byte[]> handler, Task<byte[]> jpegTask, int timeoutMs = CameraCaptureTimeoutMs)
    {
        try
        {
            // On timeout the handler is removed, so a late frame doesn't keep it subscribed.
            if (await Task.WhenAny(jpegTask, Task.Delay(timeoutMs)) != jpegTask)
            {
                mgr.OnWebcamFrameReady -= handler;
                ReportVisionFrameDrop("camera", $"frame_timeout_{timeoutMs}ms");
                return;
            }

            byte[] jpeg = await jpegTask;
            if (jpeg == null || jpeg.Length == 0)
            {
                ReportVisionFrameDrop("camera", "empty_frame");
                return;
            }

            if (ws == null || ws.State != WebSocketState.Open)
            {
                ReportVisionFrameDrop("camera", "socket_not_open");
                return;
            }

            if (!webcamEnabled)
            {
                if (enableEventLogging)
                    Debug.Log("[Pipecat] camera frame dropped — camera turned off mid-capture");
                return;
            }

            jpeg = DownscaleJpegIfLarger(jpeg);
            byte[] frame = PipecatFrames.SerializeCameraFrame(jpeg, "image/jpeg", null, DateTime.UtcNow.ToString("O"), true);
            await ws.Send(frame);

            if (enableEventLogging)
                Debug.Log($"[Pipecat] camera frame sent ({jpeg.Length} bytes)");
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[Pipecat] camera send failed: {e.Message}");
            ReportVisionFrameDrop("camera", "send_failed");
        }
    }

    async Task AwaitAndSendScreenshot(ScreenCaptureManager mgr, Action<byte[]> handler, Task<byte[]> jpegTask, bool stopOnDone, int timeoutMs = ScreenshotCaptureTimeoutMs)
    {
        try
        {
            if (await Task.WhenAny(jpegTask, Task.Delay(timeoutMs)) != jpegTask)
            {
                mgr.OnJpegFrameReady -= handler;
                ReportVisionFrameDrop("screenshot", $"frame_timeout_{timeoutMs}ms");
                return;
            }

            byte[] jpeg = await jpegTask;
            await SendScreenshotJpeg(jpeg);
        }
        finally
        {
            // The capture was started only for this frame; the webcam still needs it running.
            if (stopOnDone && !webcamEnabled)
                mgr.StopCapture();
        }
    }

    async Task SendScreenshotJpeg(byte[] jpeg)
    {
        try
        {
            if (jpeg == null || jpeg.Length == 0)
            {
                ReportVisionFrameDrop("screenshot", "empty_frame");
                return;
            }

            if (ws == null || ws.State != WebSocketState.Open)
            {
                ReportVisionFrameDrop("screenshot", "socket_not_open");
                return;
            }

            if (!ScreenShareOn)
            {
                if (enableEventLogging)
                    Debug.Log("[Pipecat] screenshot dropped — screen sharing turned off mid-capture");
                return;
            }

            jpeg = DownscaleJpegIfLarger(jpeg);
            byte[] frame = PipecatFrames.SerializeScreenshotFrame(jpeg, "image/jpeg", null, DateTime.UtcNow.ToString("O"), true);
            await ws.Send(frame);

            if (enableEventLogging)
                Debug.Log($"[Pipecat] screenshot sent ({jpeg.Length} bytes)");
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[Pipecat] screenshot send failed: {e.Message}");
            ReportVisionFrameDrop("screenshot", "send_failed");
        }
    }

    /// <summary>
    /// Scales a JPEG down to fit MaxSendWidth x MaxSendHeight. Smaller images, and any
    /// that fail to decode or scale, are returned unchanged.
    /// </summary>
    static byte[] DownscaleJpegIfLarger(byte[] jpeg)
    {
        if (jpeg == null || jpeg.Length == 0)
            return jpeg;

        Texture2D source = null;
        try
        {
            // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded image.
            source = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!source.LoadImage(jpeg, false))
                return jpeg;

            int width = source.width;
            int height = source.height;
            if (width <= MaxSendWidth && height <= MaxSendHeight)
                return jpeg;

            // Scale is the tighter of the two limits. 3840x2160 gives 0.5, so 1920x1080. 2560x1600
            // gives min(0.75, 0.675) = 0.675, so 1728x1080.
            float scale = Mathf.Min((float)MaxSendWidth / width, (float)MaxSendHeight / height);
            int targetWidth = Mathf.Max(1, Mathf.RoundToInt(width * scale));
            int targetHeight = Mathf.Max(1, Mathf.RoundToInt(height * scale));
            source.filterMode = FilterMode.Bilinear;

            RenderTexture rt = RenderTexture.GetTemporary(targetWidth, targetHeight, 0, RenderTextureFormat.ARGB32);
            // The active render texture is saved here and restored in finally, so other rendering
            // is unaffected.
            RenderTexture previous = RenderTexture.active;
            Texture2D scaled = null;
            try
            {
                Graphics.Blit(source, rt);
                RenderTexture.active = rt;
                // RGB24 drops alpha, which JPEG can't store anyway.
                scaled = new Texture2D(targetWidth, targetHeight, TextureFormat.RGB24, false);
                scaled.ReadPixels(new Rect(0f, 0f, targetWidth, targetHeight), 0, 0);
                scaled.Apply(false);
                return scaled.EncodeToJPG(DownscaleJpegQuality);
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(rt);
                if (scaled != null)
                    Destroy(scaled);
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[Pipecat] frame downscale failed: {e.Message}; sending original.");
            return jpeg;
        }
        finally
        {
            if (source != null)
                Destroy(source);
        }
    }

    async Task SendAudioChunk(int offset, int count)
    {
        if (ws == null || ws.State != WebSocketState.Open)
            return;

        // Scratch buffers are grown-on-demand and reused — see resampleTemp comment.
        if (pcm16Temp == null || pcm16Temp.Length < count)
            pcm16Temp = new short[count];
        if (pcmBytesTemp == null || pcmBytesTemp.Length < count * 2)
            pcmBytesTemp = new byte[count * 2];

        SimpleAudioResampler.FloatsToPcm16(pcm16Temp, 0, resampledArray, offset, count);
        // Two bytes per sample: 320 samples become 640 bytes.
        Buffer.BlockCopy(pcm16Temp, 0, pcmBytesTemp, 0, count * 2);

        // Serializes into a fresh frame byte[] — Send is async and NativeWebSocket may still
        // be referencing the array after we return, so reusing the frame buffer would race.
        byte[] frame = PipecatFrames.SerializeAudioFrame(
            pcmBytesTemp, 0, count * 2, (uint)targetSampleRate, 1);
        await ws.Send(frame);
    }

    void EnsureReconnectLoopRunning()
    {
        if (appData == null)
            return;

        // Only one reconnect loop runs at a time.
        if (reconnectCoroutine != null)
            return;

        // Can't start a coroutine on a MonoBehaviour whose object is inactive — Unity
        // logs "StartCoroutine can only be called on an active MonoBehaviour".
        if (!isActiveAndEnabled)
            return;

        reconnectCoroutine = StartCoroutine(ReconnectLoop());
    }

    void StopReconnectLoop()
    {
        if (reconnectCoroutine != null)
        {
            StopCoroutine(reconnectCoroutine);
            reconnectCoroutine = null;
        }
    }

    IEnumerator ReconnectLoop()
    {
        // appData is non-null here, because EnsureReconnectLoopRunning is the only caller and it
        // checks for null first.
        var state = appData.pipecatConnectionState;

        // The loop ends when the component is destroyed or disabled and clears its handle on the
        // way out.
        while (this != null && isActiveAndEnabled)
        {
            // While connected, the loop idles with one-second polls instead of exiting, so it is
            // already running when the next drop happens.
            if (IsConnected)
            {
                if (state.isReconnecting)
                {
                    state.isReconnecting = false;
                    state.nextReconnectAttemptUtc = null;
                }

                yield return new WaitForSeconds(1f);
                continue;
            }

            if (string.IsNullOrEmpty(authToken))
            {
                yield return new WaitForSeconds(1f);
                continue;
            }

            // Don't spend the retry budget against a session Windows says is locked.
            if (IsSessionLocked)
            {
                yield return new WaitForSeconds(1f);
                continue;
            }

            // Balance spent (402): don't reconnect into a refusal — wait for the window to
            // lift, the reset time (plus 30 s slack), Settings, or the paywall (all call RetryAfterLimit).
            if (state.limitReached)
            {
                if (state.limitResetsAtUtc is DateTime limitResetsAt
                    && DateTime.UtcNow >= limitResetsAt.AddSeconds(30))
                {
                    state.limitResetsAtUtc = null;
                    RetryAfterLimit("limit window reset");
                }
                else
                {
                    yield return new WaitForSeconds(1f);
                }
                // RetryAfterLimit clears limitReached, so the next pass of the outer loop falls
                // through to the schedule.
                continue;
            }

            if (!state.disconnectedAtUtc.HasValue)
                state.disconnectedAtUtc = DateTime.UtcNow;

            state.isReconnecting = true;

            // Walk the reconnect schedule until we're connected, the auth token is gone,
            // or the schedule is exhausted.
            while (state.currentReconnectAttempts < RECONNECT_DELAYS_SEC.Length)
            {
                if (this == null || !isActiveAndEnabled)
                    yield break;

                if (disconnectIntentional)
                    yield break;

                // Success (or auth) makes the inner wait obsolete.
                if (IsConnected || string.IsNullOrEmpty(authToken) || IsSessionLocked || state.limitReached)
                    break;

                // The rung index is the number of attempts made so far. At 0 attempts the wait is
                // 3 s; at 9 it is 45 s.
                float delaySec = RECONNECT_DELAYS_SEC[state.currentReconnectAttempts];
                state.nextReconnectAttemptUtc = DateTime.UtcNow.AddSeconds(delaySec);
                yield return new WaitForSeconds(delaySec);

                if (this == null || !isActiveAndEnabled)
                    yield break;

                if (disconnectIntentional)
                    yield break;

                if (IsConnected)
                    break;

                // Only start a new attempt once the previous one has ended. Without
                // this check, a delay shorter than the handshake's own error detection
                // would stack a second concurrent connect.
                if (!isConnecting)
                {
                    // The session may have locked (or the token or limit changed) while
                    // this delay elapsed; the outer loop handles those states.
                    if (string.IsNullOrEmpty(authToken) || IsSessionLocked || state.limitReached)
                        break;

                    state.currentReconnectAttempts++;
                    state.totalReconnectAttempts++;
                    state.lastReconnectAttemptUtc = DateTime.UtcNow;

                    Debug.Log($"[Pipecat] Reconnect attempt " +
                              $"#{state.currentReconnectAttempts}/{RECONNECT_DELAYS_SEC.Length} " +
                              $"(waited {delaySec}s, total {state.totalReconnectAttempts})");

                    // Connect's own EnsureReconnectLoopRunning is a no-op here, because
                    // reconnectCoroutine is already set.
                    Connect();
                }
            }

            // The schedule is spent and nothing brought a connection back (paused
            // states — locked, no token, limit — are handled by the outer loop). Park
            // instead of exiting silently so the UI can show it. The reconnect button
            // restarts the loop; an intentional disconnect must never trip this.
            if (!IsConnected && !IsSessionLocked && !disconnectIntentional && !state.limitReached
                && state.currentReconnectAttempts >= RECONNECT_DELAYS_SEC.Length)
            {
                state.isReconnecting = false;
                state.retriesExhausted = true;
                state.nextReconnectAttemptUtc = null;
                Debug.LogWarning($"[Pipecat] Gave up after {RECONNECT_DELAYS_SEC.Length} reconnect attempts — " +
                                 "waiting for the user (Reconnect) or a session unlock.");
                // The coroutine handle is cleared before exiting so a later
                // EnsureReconnectLoopRunning can start a new loop.
                reconnectCoroutine = null;
                yield break;
            }
        }

        reconnectCoroutine = null;
    }
}
