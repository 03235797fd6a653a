using UnityEngine;

/// <summary>
/// Runtime orchestrator that plays an activity animation for the host character
/// based on what the user is doing: a music app or browser music → dance,
/// a YouTube video → popcorn, a news site → newspaper. Runs independently of the
/// backend connection; only a live host with a character is required.
///
/// Every trigger goes through EnterActivity / LeaveActivity, which read the host's
/// current effects each time (never cached). A character without the matching
/// effect simply stays idle.
///
/// Pipeline:  IActivityDetector.Detect()
///                   │ raw signals (music / youtube / news)
///                   ▼
///            DECISION with hysteresis and dwell floor
///                   │
///                   ▼
///            EnterActivity / LeaveActivity (Dance toggle, or host's
///            SceneEffectsController.PlayEffect)
/// </summary>
public class ActivityAnimationController : MonoBehaviour
{
    public SpotifyDanceController danceController;

    public bool debugDetectOnly;

    private const float DetectIntervalSec = 0.4f;
    private const int   ConfirmTicks      = 2;     // hysteresis: candidate must persist 2 ticks (~0.8s)
    private const float MinActivityDwellSec = 5f;  // minimum time before one activity switches to another

    private IActivityDetector detector;
    private IActivityHostState host;
    private MusicCaptureManager musicCaptureManager;
    private float nextDetectTime;
    private int currentCapturePid;

    private enum ActivityKind { Idle, Dance, Popcorn, Newspaper }
    private ActivityKind committed = ActivityKind.Idle;
    private ActivityKind pendingRaw = ActivityKind.Idle;
    private int pendingCount;
    private float lastCommitTime;   // dwell timer, set on every successful switch

    private float nextDebugLogTime;     // debugDetectOnly: ~1 Hz log throttling

    private void Awake()
    {
        if (danceController == null)
        {
            Debug.LogWarning("[Activity] danceController inspector dep missing — disabling.");
            enabled = false;
            return;
        }

        detector = ActivityPlatform.CreateDetector();
        host = ActivityPlatform.CreateHostState();

        musicCaptureManager = new MusicCaptureManager();

        danceController.Init(musicCaptureManager, () => host?.CurrentCharacter);
        danceController.danceEnabled = false;

        foreach (var a in System.Environment.GetCommandLineArgs())
            if (a == "--activity-debug") { debugDetectOnly = true; break; }

        Debug.Log(debugDetectOnly
            ? "[Activity] Initialized — debugDetectOnly sensing-only mode (logs detector context, no animation)."
            : "[Activity] Initialized — music→dance, YouTube→popcorn, news→newspaper.");
    }

    private void OnDestroy()
    {
        detector?.Dispose();
        detector = null;

        musicCaptureManager?.Dispose();
        musicCaptureManager = null;
    }

    private void Update()
    {
        if (musicCaptureManager == null) return;

        if (debugDetectOnly)
        {
            RunDebugDetect();
            return;
        }

        var characterData = host?.CurrentCharacter;

        // Gate: auth (host alive) + host has a CharacterData
        if (host == null || !host.IsLive || characterData == null)
        {
            if (committed != ActivityKind.Idle)
            {
                LeaveActivity(committed);
                committed = ActivityKind.Idle;
                pendingRaw = ActivityKind.Idle;
                pendingCount = 0;
            }
            currentCapturePid = 0;
            danceController.danceEnabled = false;
            musicCaptureManager.BpmAnalysisEnabled = false;
            musicCaptureManager.Update(false, 0, false, 0);
            return;
        }

        musicCaptureManager.Update(currentCapturePid > 0,
                                   currentCapturePid,
                                   false,
                                   0);

        if (Time.realtimeSinceStartup >= nextDetectTime)
        {
            nextDetectTime = Time.realtimeSinceStartup + DetectIntervalSec;
            DetectAndDecide(characterData);
        }
    }

    /// <summary>
    /// debugDetectOnly: sample the detector and log its context about once a
    /// second — NO decision, NO animation. Lets you drive each signal path one at
    /// a time and watch what the detector reports (music pid vs browser-audio
    /// pid, foreground flags, how the music classifier is reacting).
    /// </summary>
    private void RunDebugDetect()
    {
        var ctx = detector.Detect();

        int browserAudioPid = EligibleBrowserCapturePid(ctx.browserAudioPid);
        currentCapturePid = ctx.musicAppPid > 0 ? ctx.musicAppPid : browserAudioPid;
        musicCaptureManager.BpmAnalysisEnabled = currentCapturePid > 0;
        musicCaptureManager.Update(currentCapturePid > 0,
                                   currentCapturePid,
                                   false,
                                   0);

        if (Time.realtimeSinceStartup < nextDebugLogTime) return;
        nextDebugLogTime = Time.realtimeSinceStartup + 1f;

        Debug.Log($"[Activity][debug] musicPid={ctx.musicAppPid} browserPid={ctx.browserAudioPid} " +
                  $"fgBrowser={ctx.foregroundIsBrowser} fgYouTube={ctx.foregroundIsYouTube} fgNews={ctx.foregroundIsNews} " +
                  $"capturePid={currentCapturePid} audioActivity={musicCaptureManager.HasAudioActivity} " +
                  $"hasVerdict={musicCaptureManager.HasMusicVerdict} isMusic={musicCaptureManager.IsMusic} " +
                  $"musicConf={musicCaptureManager.MusicConfidence:F2} bpm={musicCaptureManager.CurrentBpm:F0}");
    }

    private void DetectAndDecide(CharacterData characterData)
    {
        var ctx = detector.Detect();

        // feature flag off → force the idle decision; committed hits the
        // downward-transition branch below → LeaveActivity cleanup.
        bool flagOn = FeatureFlags.ActivityAnimationsEnabled;

        int browserAudioPid = flagOn ? EligibleBrowserCapturePid(ctx.browserAudioPid) : 0;
        currentCapturePid = !flagOn
            ? 0
            : ctx.musicAppPid > 0
                ? ctx.musicAppPid
                : browserAudioPid;

        bool verdictKnown = musicCaptureManager.HasMusicVerdict;
        bool isMusic = verdictKnown && musicCaptureManager.IsMusic;
        bool notMusic = verdictKnown && !musicCaptureManager.IsMusic;

        // BPM analysis runs for a native music app, for browser audio already
        // classified as music, and while Dance stays committed.
        musicCaptureManager.BpmAnalysisEnabled = flagOn && (
            ctx.musicAppPid > 0
            || (browserAudioPid > 0 && isMusic)
            || committed == ActivityKind.Dance);

        ActivityKind raw;
        if (!flagOn)
            raw = ActivityKind.Idle;
        else if (ctx.musicAppPid > 0)
            raw = ActivityKind.Dance; // native music client active → dance
        else if (ctx.foregroundIsNews)
            raw = ActivityKind.Newspaper; // news domain wins over audio-state disagreements
        else if (browserAudioPid > 0 && isMusic)
            raw = ActivityKind.Dance;
        else if (ctx.foregroundIsYouTube && browserAudioPid > 0 && notMusic)
            raw = ActivityKind.Popcorn;
        else
            raw = ActivityKind.Idle;

        // hysteresis: commit a candidate only after it persists ConfirmTicks
        if (raw == pendingRaw)
            pendingCount++;
        else
        {
            pendingRaw = raw;
            pendingCount = 1;
        }

        if (pendingRaw != committed && pendingCount >= ConfirmTicks)
        {
            // Dwell floor: a switch from one non-idle activity to another is
            // suppressed until MinActivityDwellSec since the last commit.
            // Switches to or from idle are never suppressed; pendingRaw stays so
            // the switch is re-evaluated on the next tick.
            if (committed != ActivityKind.Idle && pendingRaw != ActivityKind.Idle
                && Time.realtimeSinceStartup - lastCommitTime < MinActivityDwellSec)
                return;

            Debug.Log($"[Activity] {committed} → {pendingRaw} " +
                      $"(musicConf={musicCaptureManager.MusicConfidence:F2} " +
                      $"yt={ctx.foregroundIsYouTube} news={ctx.foregroundIsNews} " +
                      $"musicPid={ctx.musicAppPid} browserPid={ctx.browserAudioPid})");
            ApplyDecision(pendingRaw);
            lastCommitTime = Time.realtimeSinceStartup;
        }
    }

    /// <summary>0 when no browser process was detected.</summary>
    private int EligibleBrowserCapturePid(int browserPid)
    {
        if (browserPid <= 0) return 0;
        return browserPid;
    }

    // ── Routing ── popcorn/newspaper → host effects (PlayEffect);
    //    dance → SpotifyDanceController.danceEnabled.

    private void ApplyDecision(ActivityKind next)
    {
        LeaveActivity(committed);
        committed = next;
        EnterActivity(next);
    }

    private void LeaveActivity(ActivityKind kind)
    {
        switch (kind)
        {
            case ActivityKind.Dance:
                danceController.danceEnabled = false;
                break;
            case ActivityKind.Popcorn:
            case ActivityKind.Newspaper:
                // only the stop trigger has to exist
                var effects = host?.CurrentEffects;
                var stopId = $"stop_{EffectId(kind)}";
                if (SceneEffectsController.HasEffect(effects, stopId))
                    SceneEffectsController.PlayEffect(effects, stopId, loop: true);
                break;
        }
    }

    private void EnterActivity(ActivityKind kind)
    {
        switch (kind)
        {
            case ActivityKind.Dance:
                danceController.danceEnabled = true;
                break;
            case ActivityKind.Popcorn:
            case ActivityKind.Newspaper:
                // gate on THIS host's effects
                var effects = host?.CurrentEffects;
                var id = EffectId(kind);
                // entry requires BOTH the play and the matching stop trigger;
                // otherwise nothing is played.
                if (!SceneEffectsController.HasEffect(effects, id)
                    || !SceneEffectsController.HasEffect(effects, $"stop_{id}"))
                {
                    Debug.Log($"[Activity] {kind} decided but character has no '{id}' effect — staying idle.");
                    break;
                }
                SceneEffectsController.PlayEffect(effects, id, loop: true);
                break;
        }
    }

    private static string EffectId(ActivityKind kind) =>
        kind == ActivityKind.Popcorn ? "popcorn"
        : kind == ActivityKind.Newspaper ? "newspaper"
        : null;
}
