/*
 * Plays GameObject effects driven by a PlayableDirector timeline and tracks which of them are
 * still running. Play restarts an effect by deactivating it and reactivating it at the end of the
 * frame. It then records the director and, when asked, a timestamp in EffectsData for later review
 * replay. UpdateData runs from SceneEffectsController each update; it drops effects whose
 * timelines stopped and reports the active set. In review mode it instead holds the timelines and
 * scrubs them to the review playback progress, and on leaving review mode it brings them back to
 * the live moment.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Playables;

public class GameObjectEffectPlayer : MonoBehaviour, IEffectPlayer
{
    public EffectsData effectsData;
    /// <summary>
    /// Filled by SceneEffectsController.InitEffects with the effects routed to this player; Play
    /// ignores ids that are not in here.
    /// </summary>
    public Dictionary<string, GameObject> effects;
    /// <summary>
    /// Set whenever the active set changes; UpdateData reports it once and then clears it.
    /// </summary>
    bool changed;
    
    /// <summary>
    /// Maps each running effect id to its director; UpdateData removes the entry once the graph is
    /// invalid or no longer playing.
    /// </summary>
    private readonly Dictionary<string, PlayableDirector> effectPlayableDirector = new ();
    private readonly HashSet<string> activeEffects = new ();
    /// <summary>
    /// Scratch list so that entries are removed only after the loop over effectPlayableDirector,
    /// because a Dictionary cannot change while it is enumerated.
    /// </summary>
    private readonly List<string> removedEffects = new ();
    
    IEnumerator ActivateAfterDelay(GameObject effect, string effectId, bool writeForReviewMode)
    {
        // Deferring reactivation to the end of the frame separates it from the deactivation in
        // Play, so a retriggered effect gets a fresh enable.
        yield return new WaitForEndOfFrame();
        
        effect.SetActive(true);
        changed = true;

        var playableDirector = effect.GetComponent<PlayableDirector>();
        // Only directors set to play on awake are tracked as active; any other effect is logged as
        // an error and is not tracked.
        if (playableDirector != null && playableDirector.playOnAwake)
        {
            effectPlayableDirector[effectId] = playableDirector;
            activeEffects.Add(effectId);
        }
        else
        {
            Debug.LogError("GameObjectEffectPlayer: unexpected effect " + effectId);
        }

        if (writeForReviewMode)
        {
            // The frame is the newest review frame number at the moment of activation; the review
            // helpers later compare it against review progress.
            var effectTimestamp = new EffectsData.EffectTimestamp
            {
                frame = effectsData.reviewModeData.lastReviewFrameNumber,
                effectId = effectId,
                playableDirector = playableDirector
            };
            effectsData.effectTimestamps.Add(effectTimestamp);
        }
    }

    public void Play(string effectId, bool writeForReviewMode)
    {
        if (!effects.TryGetValue(effectId, out var effect))
        {
            return;
        }
        // make sure that effect has fresh start in case it was triggered before - e.g. clapping done too fast
        effect.SetActive(false);
        StartCoroutine(ActivateAfterDelay(effect, effectId, writeForReviewMode));
    }

    public void UpdateData(IEffectPlayer.EffectPlayerData data, ReviewModeData reviewModeData)
    {
        // Runs only on the update in which review mode flips. Entering review stops every recorded
        // timeline and puts it under manual update. Leaving review scrubs the timelines to the
        // live moment and resumes them.
        if (reviewModeData.reviewAnimationModeJustChanged)
        {
            if (reviewModeData.reviewAnimationMode)
            {
                StopTimelinesForReview();
            }
            else
            {
                ResumeTimelinesAfterReview(reviewModeData);
            }
        }

        if (reviewModeData.reviewAnimationMode)
        {
            var reviewProgress = reviewModeData.reviewPlaybackProgress;
            // Progress outside 0..1 or an empty review buffer leaves the timelines as they are; in
            // review mode the method returns here either way, so normal tracking is skipped.
            if (reviewProgress >= 0 && reviewProgress <= 1 && reviewModeData.reviewFramesCount > 0)
            {
                // evaluate all timelines at what was the progress of the review data when effect was triggered
                if (reviewModeData.reviewFramesCount > 0)
                {
                    EvaluateTimelines(reviewModeData, effectsData, reviewModeData.reviewPlaybackProgress);
                }
            }
            return;
        }
        
        // A director whose graph is invalid or not playing counts as finished: its id leaves the
        // active set and the change is flagged.
        foreach (var effectId_effectStartTime in effectPlayableDirector)
        {
            var effectId = effectId_effectStartTime.Key;
            var playableDirector = (effectId_effectStartTime.Value);
            if (playableDirector.playableGraph.IsValid())
            {
                if (playableDirector.playableGraph.IsPlaying())
                {
                    continue;
                }
            }
            
            activeEffects.Remove(effectId);
            removedEffects.Add(effectId);
            changed = true;
        }

        foreach (var removedEffect in removedEffects)
        {
            effectPlayableDirector.Remove(removedEffect);
        }
        removedEffects.Clear();
        
        // Hands over the live HashSet by reference, so the data object sees later changes to
        // activeEffects without another assignment.
        data.activeEffects = activeEffects;
        data.changed = changed;
        changed = false;
    }

    private void StopTimelinesForReview()
    {
        // Switches each recorded director to manual update before stopping it, so its time moves
        // only when EvaluateTimelines sets it.
        for (int i = effectsData.effectTimestamps.Count - 1; i >= 0; i--)
        {
            var timestamp = effectsData.effectTimestamps[i];
            var playableDirector = timestamp.playableDirector;
            if (playableDirector != null)
            {
                playableDirector.timeUpdateMode = DirectorUpdateMode.Manual;
                playableDirector.Stop();
            }
        }
    }

    
    private void ResumeTimelinesAfterReview(ReviewModeData reviewModeData)
    {
        // First scrubs every timeline to progress 1.0, the end of the review buffer, which is the
        // live moment.
        EvaluateTimelines(reviewModeData, effectsData, 1.0f); 
        
        // start all timelines
        for (int i = 0; i < effectsData.effectTimestamps.Count; i++)
        {
            var timestamp = effectsData.effectTimestamps[i];
            var playableDirector = timestamp.playableDirector;
            if (playableDirector != null)
            {
                playableDirector.timeUpdateMode = DirectorUpdateMode.GameTime;
                // A director is played again only when the live moment falls inside its run,
                // normalized time 0..1; one that has already ended, or has not started, stays
                // stopped.
                var timelineTime = GetCurrentNormalizedTime(reviewModeData, playableDirector, timestamp.frame, 1.0f);
                if (timelineTime >= 0 && timelineTime <= 1)
                {
                    // Play timeline
                    playableDirector.Play();
                }
            }
        }
    }

    // reviewProgress is 0..1
    private static void EvaluateTimelines(ReviewModeData reviewModeData, EffectsData effectsData, float reviewProgress)
    {
        // reset timelines state
        usedTimelines.Clear();
        timestamps.Clear();
        // First pass rewinds, to time 0, each director that has at least one recorded trigger not
        // yet reached at this progress (normalized time below 0); usedTimelines makes sure each
        // director is taken once.
        foreach (var timestamp in effectsData.effectTimestamps)
        {
            var playableDirector = timestamp.playableDirector;
            if (playableDirector != null)
            {
                var normalizedTime = GetCurrentNormalizedTime(reviewModeData, playableDirector, timestamp.frame, reviewProgress);
                if (normalizedTime < 0 && false == usedTimelines.Contains(playableDirector))
                {
                    timestamps.Add(timestamp);
                    usedTimelines.Add(playableDirector);
                }
            }
        }
            
        for (int i = timestamps.Count - 1; i >= 0; i--)
        {
            var timestamp = timestamps[i];
            var playableDirector = timestamp.playableDirector;
            playableDirector.time = 0;
            // Evaluate applies the new time at once, which is needed because these directors are
            // under manual update during review.
            playableDirector.Evaluate();
        }
        
        // start/stop activate timelines
        usedTimelines.Clear();
        timestamps.Clear();
        // Second pass runs newest first, so each director takes its most recent trigger that has
        // started at this progress. This overrides the rewind from the first pass. A trigger that
        // has already ended (above 1) still counts and is clamped below, which leaves the director
        // on its last frame.
        for (int i = effectsData.effectTimestamps.Count - 1; i >= 0; i--)
        {
            var timestamp = effectsData.effectTimestamps[i];
            var playableDirector = timestamp.playableDirector;
            if (playableDirector != null)
            {
                var normalizedTime = GetCurrentNormalizedTime(reviewModeData, playableDirector, timestamp.frame, reviewProgress);
                if (normalizedTime >= 0 && false == usedTimelines.Contains(playableDirector))
                {
                    timestamps.Add(timestamp);
                    usedTimelines.Add(playableDirector);
                }
            }
        }
            
        for (int i = timestamps.Count - 1; i >= 0; i--)
        {
            var timestamp = timestamps[i];
            var playableDirector = timestamp.playableDirector;
            var normalizedTime = GetCurrentNormalizedTime(reviewModeData, playableDirector, timestamp.frame, reviewProgress);
            // Example: a normalized time of 0.5 on a 2 s timeline sets time to 1 s, and 1.7 is
            // clamped to 1, which sets 2 s.
            var timelineTime = math.clamp(normalizedTime, 0, 1) * playableDirector.duration;
            playableDirector.time = timelineTime;
            playableDirector.Evaluate();
        }
    }

    /// <summary>
    /// Maps the trigger frame and its end frame to positions in the review buffer, where 0 is the
    /// first buffered frame and 1 is lastReviewFrameNumber. It then returns where the progress lies
    /// between the two. Example, with FPS taken as 30: lastReviewFrameNumber 1000,
    /// reviewFramesCount 200, startFrame 900 and a 2 s timeline. These give endFrame 960, p0 0.5
    /// and p1 0.8, so a progress of 0.65 returns 0.5, below 0.5 it is negative and above 0.8 it
    /// exceeds 1.
    /// </summary>
    private static double GetCurrentNormalizedTime(ReviewModeData reviewModeData, PlayableDirector playableDirector, int startFrame, float reviewPlaybackProgress)
    {
        var endFrame = (int)(startFrame + playableDirector.duration * CharacterAnimationData.FPS);
        var firstReviewFrame = reviewModeData.lastReviewFrameNumber - reviewModeData.reviewFramesCount;
        var p0 = (startFrame - firstReviewFrame) * 1f / reviewModeData.reviewFramesCount;
        var p1 = (endFrame - firstReviewFrame) * 1f / reviewModeData.reviewFramesCount;
        return (reviewPlaybackProgress - p0) / (p1 - p0);
    }


    /// <summary>
    /// Static scratch collections shared by EvaluateTimelines across all instances, and cleared at
    /// the start of each pass.
    /// </summary>
    private static readonly HashSet<PlayableDirector> usedTimelines = new ();
    private static readonly List<EffectsData.EffectTimestamp> timestamps = new ();
}
