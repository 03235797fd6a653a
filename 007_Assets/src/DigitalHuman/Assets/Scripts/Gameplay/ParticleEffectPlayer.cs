/*
 * Plays particle-only effects and tracks which of them still have live particles. Play activates
 * the effect, caches its root particle systems on first use and restarts them. It then records a
 * start time and, when asked, a review timestamp without a director. UpdateData retires effects
 * whose systems have died. On entering review mode it stores how long each active effect had run
 * and clears every system. On leaving review mode it fast-forwards the systems by that time, so
 * they pick up where they were.
 */
using System.Collections.Generic;
using UnityEngine;

public class ParticleEffectPlayer : MonoBehaviour, IEffectPlayer
{
    public EffectsData effectsData;

    public Dictionary<string, GameObject> effects = new ();

    /// <summary>
    /// Filled for each effect id by CollectRootSystems on the first Play of that id.
    /// </summary>
    private readonly Dictionary<string, List<ParticleSystem>> effectRootSystems = new ();
    private readonly List<string> removedEffects = new ();
    private readonly HashSet<string> activeEffects = new ();
    private readonly Dictionary<string, float> effectStartTimes = new ();
    /// <summary>
    /// Filled when review mode starts and emptied when it ends.
    /// </summary>
    private readonly Dictionary<string, float> elapsedBeforeReview = new ();

    bool changed;

    public void Play(string effectId, bool writeForReviewMode)
    {
        if (!effects.TryGetValue(effectId, out var effect))
        {
            return;
        }
        
        effect.SetActive(true);

        if (!effectRootSystems.TryGetValue(effectId, out var rootSystems))
        {
            rootSystems = new List<ParticleSystem>();
            CollectRootSystems(effect.transform, rootSystems);
            effectRootSystems.Add(effectId, rootSystems);
        }

        foreach (var ps in rootSystems)
        {
            // Clearing and then playing with children restarts an effect that is still running
            // from its beginning.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ps.Play(true);
        }

        // While review mode is on, a played effect is shown but is neither tracked as active nor
        // given a start time.
        if (!effectsData.reviewModeData.reviewAnimationMode)
        {
            activeEffects.Add(effectId);
            effectStartTimes[effectId] = Time.time;
            changed = true;
        }

        if (writeForReviewMode)
        {
            var effectTimestamp = new EffectsData.EffectTimestamp
            {
                frame = effectsData.reviewModeData.lastReviewFrameNumber,
                effectId = effectId
            };
            effectsData.effectTimestamps.Add(effectTimestamp);
        }
    }

    public void UpdateData(IEffectPlayer.EffectPlayerData data, ReviewModeData reviewModeData)
    {
        if (reviewModeData.reviewAnimationModeJustChanged)
        {
            if (reviewModeData.reviewAnimationMode)
            {
                SuspendActiveEffects();
            }
            else
            {
                ResumeActiveEffects();
            }
        }

        if (reviewModeData.reviewAnimationMode)
        {
            return;
        }

        foreach (var effectId in activeEffects)
        {
            // Indexing cannot miss here, because an id enters activeEffects only after Play has
            // cached its root systems.
            var rootSystems = effectRootSystems[effectId];
            if (!IsAnySystemAlive(rootSystems))
            {
                removedEffects.Add(effectId);
            }
        }

        // Removal waits until after the first loop, because the HashSet cannot change while it is
        // enumerated.
        foreach (var effectId in removedEffects)
        {
            activeEffects.Remove(effectId);
            changed = true;
        }

        removedEffects.Clear();

        data.activeEffects = activeEffects;
        data.changed = changed;
        changed = false;
    }

    private void SuspendActiveEffects()
    {
        foreach (var effectId in activeEffects)
        {
            // Stores the elapsed run time for each effect but keeps activeEffects, so the same
            // effects resume afterwards.
            elapsedBeforeReview[effectId] = Time.time - effectStartTimes[effectId];
        }
        StopAllEffects();
    }

    private void ResumeActiveEffects()
    {
        StopAllEffects();
        foreach (var effectId in activeEffects)
        {
            var elapsed = elapsedBeforeReview[effectId];
            foreach (var ps in effectRootSystems[effectId])
            {
                // Simulate with restart set fast-forwards the system and its children from the
                // start by the elapsed time; only systems still alive after that are played on.
                ps.Simulate(elapsed, true, true);
                if (ps.IsAlive(true))
                {
                    ps.Play(true);
                }
            }
            // Back-dates the start time, so a later suspend measures elapsed time from the
            // original trigger.
            effectStartTimes[effectId] = Time.time - elapsed;
        }
        elapsedBeforeReview.Clear();
    }

    private void StopAllEffects()
    {
        foreach (var rootSystems in effectRootSystems.Values)
        {
            foreach (var ps in rootSystems)
            {
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }
    }

    /// <summary>
    /// Depth-first search that stops going down a branch at its first ParticleSystem, so nested
    /// systems are reached through Play(true) and Stop(true) on their root.
    /// </summary>
    private static void CollectRootSystems(Transform transform, List<ParticleSystem> rootSystems)
    {
        var ps = transform.GetComponent<ParticleSystem>();
        if (ps != null)
        {
            rootSystems.Add(ps);
            return;
        }

        for (var i = 0; i < transform.childCount; i++)
        {
            CollectRootSystems(transform.GetChild(i), rootSystems);
        }
    }

    private static bool IsAnySystemAlive(List<ParticleSystem> rootSystems)
    {
        foreach (var ps in rootSystems)
        {
            if (ps.IsAlive(true))
            {
                return true;
            }
        }
        return false;
    }
}
