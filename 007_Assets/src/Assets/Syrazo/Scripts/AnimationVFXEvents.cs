using System;
using UnityEngine;

/// <summary>
/// Plays named particle effects from animation events and logs each start and stop against the
/// recording frame. In review mode it rebuilds effect state from that log instead of the Animator.
/// </summary>
[RequireComponent(typeof(Animator))]
public class AnimationVFXEvents : MonoBehaviour
{
    private const int REVIEW_EVENTS_CAPACITY = 512;

    [Serializable]
    public class VFXEntry
    {
        public string name;       // Unique identifier used in animation events
        public ParticleSystem effect;  // The Unity VFX / Particle System to control

        // Internal tracking
        [NonSerialized] public int playingStateHash;  // State hash when this effect was played (for auto-stop on loop)
        [NonSerialized] public bool isPlaying;

        // Review-mode state (see ReviewEventTrack). Set when an effect is stopped for review and
        // consulted once on exit to decide whether it should be replayed.
        [NonSerialized] public bool resumeAfterReview;
        /// <summary>
        /// A value of -1 means no review simulation is active for this entry.
        /// </summary>
        [NonSerialized] public int reviewStartFrame = -1;
        [NonSerialized] public float reviewTime = -1f;
    }

    [SerializeField] private VFXEntry[] vfxEntries;
    [SerializeField] private int animatorLayerIndex = 0;
    [SerializeField] private CharacterData characterData;

    private Animator animator;

    // Recording-frame -> effect start/stop events log.
    private ReviewEventTrack reviewEvents;

    // Name -> entry lookup built once in Start
    private System.Collections.Generic.Dictionary<string, VFXEntry> entriesByName;

    void Start()
    {
        animator = GetComponent<Animator>();
        reviewEvents = ReviewEventTrackUtil.Create(REVIEW_EVENTS_CAPACITY);
        BuildEntryLookup();

        // Ensure nothing plays at the first frame regardless of Inspector preview state
        StopAll();
    }

    void Update()
    {
        if (vfxEntries == null) return;

        // During review, Simulate owns the effects, so the live auto-stop must not touch them.
        if (InReview())
        {
            return;
        }

        int currentHash = GetCurrentStateHash();

        // Auto-stop looping effects when the animator leaves the state they were played in
        for (int i = 0; i < vfxEntries.Length; i++)
        {
            VFXEntry entry = vfxEntries[i];
            if (entry == null || !entry.isPlaying || entry.effect == null) continue;

            // Only looping effects are stopped here; one-shot effects finish on their own.
            if (entry.effect.main.loop && entry.playingStateHash != currentHash)
            {
                Stop(entry);
            }
        }
    }

    void LateUpdate()
    {
        if (vfxEntries == null || characterData.animationData == null) return;

        ReviewModeData review = characterData.reviewModeData;
        // The mode switch is handled before the frame is applied, so the first review frame starts
        // from cleared effects.
        if (review.reviewAnimationModeJustChanged)
        {
            if (review.reviewAnimationMode)
            {
                EnterReview();
            }
            else
            {
                ExitReview();
            }
        }

        if (!review.reviewAnimationMode) return;

        float frame;
        if (ReviewClockUtil.TryGetPlaybackFrame(characterData.animationData.aiJobData, review.reviewPlaybackProgress, out frame))
        {
            ApplyReviewFrame(frame);
        }
    }

    void OnDisable()
    {
        StopAll();
    }

    /// <summary>Called by Animation Events to start a named effect.</summary>
    public void Play(string effectName)
    {
        // Ignoring events during review keeps RecordEvent from adding to the track while it is
        // being replayed.
        if (InReview()) return;
        Play(FindEntry(effectName));
    }

    /// <summary>Called by Animation Events to stop a named effect.</summary>
    public void Stop(string effectName)
    {
        if (InReview()) return;
        Stop(FindEntry(effectName));
    }

    private void BuildEntryLookup()
    {
        entriesByName = new System.Collections.Generic.Dictionary<string, VFXEntry>();
        if (vfxEntries == null) return;
        for (int i = 0; i < vfxEntries.Length; i++)
        {
            VFXEntry entry = vfxEntries[i];
            // Entries with a null or empty name are skipped. For duplicate names, the later entry
            // wins.
            if (entry != null && !string.IsNullOrEmpty(entry.name))
                entriesByName[entry.name] = entry;
        }
    }

    private VFXEntry FindEntry(string effectName)
    {
        if (string.IsNullOrEmpty(effectName) || entriesByName == null) return null;
        VFXEntry entry;
        if (entriesByName.TryGetValue(effectName, out entry))
            return entry;
        Debug.LogWarning("AnimationVFXEvents: effect '" + effectName + "' not found on " + gameObject.name, this);
        return null;
    }

    private void Play(VFXEntry entry)
    {
        if (entry == null || entry.effect == null) return;

        entry.playingStateHash = GetCurrentStateHash();
        entry.isPlaying = true;
        // Clearing first makes a retrigger restart from zero rather than add to particles that are
        // already alive.
        entry.effect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        entry.effect.Play(true);
        RecordEvent(entry, start: true);
    }

    private void Stop(VFXEntry entry)
    {
        if (entry == null || entry.effect == null) return;

        // Only real stops are logged, so StopAll in Start and OnDisable adds no stray stop events.
        bool wasPlaying = entry.isPlaying;
        entry.isPlaying = false;
        entry.playingStateHash = 0;
        entry.effect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        if (wasPlaying)
        {
            RecordEvent(entry, start: false);
        }
    }

    private int GetCurrentStateHash()
    {
        return animator.GetCurrentAnimatorStateInfo(animatorLayerIndex).fullPathHash;
    }

    // ---------------------------------------------------------------
    // Review mode: deterministic playback
    //
    // In review mode (see ReviewModeData) this component bypasses the live Animator/Update path
    // entirely. ApplyReviewFrame() reads only the recorded event track and Simulate()s the
    // effects deterministically. On exit live playback resumes from the current Animator state.
    // ---------------------------------------------------------------

    private void StopAll()
    {
        if (vfxEntries == null) return;
        for (int i = 0; i < vfxEntries.Length; i++)
        {
            if (vfxEntries[i] != null) Stop(vfxEntries[i]);
        }
    }

    private bool InReview()
    {
        return characterData.reviewModeData.reviewAnimationMode;
    }

    private void RecordEvent(VFXEntry entry, bool start)
    {
        if (reviewEvents == null || characterData.animationData == null) return;
        int recordFrame;
        if (!ReviewClockUtil.TryGetRecordFrame(characterData.animationData.aiJobData, out recordFrame)) return;
        // Events are keyed by array index, the same i ApplyReviewFrame uses. Reordering vfxEntries
        // therefore remaps events that were already recorded.
        ReviewEventTrackUtil.Record(reviewEvents, recordFrame, Array.IndexOf(vfxEntries, entry), start);
    }

    private void EnterReview()
    {
        for (int i = 0; i < vfxEntries.Length; i++)
        {
            VFXEntry entry = vfxEntries[i];
            if (entry == null || entry.effect == null) continue;
            // Only looping effects are resumed on exit; one-shot effects are not replayed.
            entry.resumeAfterReview = entry.isPlaying && entry.effect.main.loop;
            entry.isPlaying = false;
            entry.playingStateHash = 0;
            entry.effect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            entry.reviewStartFrame = -1;
            entry.reviewTime = -1f;
        }
    }

    private void ExitReview()
    {
        for (int i = 0; i < vfxEntries.Length; i++)
        {
            VFXEntry entry = vfxEntries[i];
            if (entry == null || entry.effect == null) continue;
            entry.effect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            entry.reviewStartFrame = -1;
            entry.reviewTime = -1f;
            if (entry.resumeAfterReview)
            {
                entry.resumeAfterReview = false;
                // The resumed effect takes the current state, so Update stops it once the Animator
                // leaves that state.
                entry.playingStateHash = GetCurrentStateHash();
                entry.isPlaying = true;
                entry.effect.Play(true);
            }
        }
    }

    private void ApplyReviewFrame(float frame)
    {
        for (int i = 0; i < vfxEntries.Length; i++)
        {
            VFXEntry entry = vfxEntries[i];
            if (entry == null || entry.effect == null) continue;
            int startFrame = ReviewEventTrackUtil.FindActiveStart(reviewEvents, frame, i);
            if (startFrame == -1)
            {
                if (entry.reviewStartFrame != -1)
                {
                    entry.effect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    entry.reviewStartFrame = -1;
                    entry.reviewTime = -1f;
                }
                continue;
            }

            // For example, frame 90 with startFrame 60 at 30 FPS gives 1 second.
            float time = (frame - startFrame) / CharacterAnimationData.FPS;
            // Advance in place when the effect is already active (moving forward in time)
            // and the cache entry is from the same event. Restart from 0 otherwise.
            if (entry.reviewStartFrame == startFrame && time >= entry.reviewTime)
            {
                entry.effect.Simulate(time - entry.reviewTime, true, restart: false);
            }
            else
            {
                // Scrubbing backwards or reaching a different start event re-simulates from zero.
                entry.effect.Simulate(time, true, restart: true);
            }
            // The cached start and time let the next frame advance by the difference only.
            entry.reviewStartFrame = startFrame;
            entry.reviewTime = time;
        }
    }

}
