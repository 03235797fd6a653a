/*
 * Static entry point for the scene effect system. InitEffects adds one GameObjectEffectPlayer and
 * one ParticleEffectPlayer to the EffectsData object and maps each configured id to a player. That
 * player is an IEffectPlayer on the effect object itself, the particle player for particle effects
 * without a director, or the GameObject player otherwise. UpdateEffects polls every player,
 * rebuilds the active-effect lists when something changed, and then either replays recorded
 * particle triggers during review or prunes old timestamps. PlayEffect finds the player for an id
 * and can also loop or stop its timeline.
 */
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Playables;

public class SceneEffectsController
{
    public static void InitEffects(EffectsData effectsData, ReviewModeData reviewModeData = null)
    {
        // A null EffectsData is ignored here, as it is in UpdateEffects and PlayEffect.
        if (effectsData == null) return;
        
        effectsData.idToEffectPlayer = new Dictionary<string, IEffectPlayer>();

        // Both built-in players sit on the EffectsData GameObject and are given the same
        // EffectsData.
        var gameObjectEffectPlayer = effectsData.gameObject.AddComponent<GameObjectEffectPlayer>();
        gameObjectEffectPlayer.effects = new Dictionary<string, GameObject>();
        gameObjectEffectPlayer.effectsData = effectsData;
        var particleEffectPlayer = effectsData.gameObject.AddComponent<ParticleEffectPlayer>();
        particleEffectPlayer.effectsData = effectsData;

        effectsData.playerToData = new Dictionary<IEffectPlayer, IEffectPlayer.EffectPlayerData>();
        foreach (var idEffect in effectsData.effectsEntries)
        {
            var effectGameObject = idEffect.effect;
            // A player component on the effect object, such as AnimatorStateSwitcher, takes
            // precedence over the built-in routing.
            IEffectPlayer effectPlayer = effectGameObject.GetComponent<IEffectPlayer>();
            if (effectPlayer == null)
            {
                // Effects without a PlayableDirector that contain ParticleSystems are routed to
                // ParticleEffectPlayer, all others to GameObjectEffectPlayer.
                if (effectGameObject.GetComponent<PlayableDirector>() == null
                    && effectGameObject.GetComponentInChildren<ParticleSystem>(true) != null)
                {
                    particleEffectPlayer.effects.Add(idEffect.id, effectGameObject);
                    effectPlayer = particleEffectPlayer;
                }
                else
                {
                    gameObjectEffectPlayer.effects.Add(idEffect.id, effectGameObject);
                    effectPlayer = gameObjectEffectPlayer;
                }
            }

            // Several ids can share one player, but each player gets a single EffectPlayerData, so
            // UpdateData runs once per player on each update.
            if (effectsData.playerToData.ContainsKey(effectPlayer) == false)
            {
                effectsData.playerToData.Add(effectPlayer, new IEffectPlayer.EffectPlayerData());
            }
            // Dictionary.Add throws on a duplicate id, and so do the effects dictionaries above.
            effectsData.idToEffectPlayer.Add(idEffect.id, effectPlayer);
        }
        
        effectsData.reviewModeData = reviewModeData ?? new ReviewModeData();
    }

    public static void UpdateEffects(EffectsData effectsData)
    {
        if (effectsData == null) return; // support for lo-pro mode
        
        // Player data is refreshed first, so review mode transitions are handled before any replay
        // or pruning.
        UpdateActiveEffectsList(effectsData);
        ReviewModeData reviewModeData = effectsData.reviewModeData;
        
        if (reviewModeData.reviewAnimationMode)
        {
            var reviewProgress = reviewModeData.reviewPlaybackProgress;
            if (reviewProgress >= 0 && reviewProgress <= 1 && reviewModeData.reviewFramesCount > 0)
            {
                TryPlayEffectsInReviewMode(effectsData);
            }
        }
        else
        {
            RemoveOldEffectsTimestamps(effectsData);
            // Outside review the index stays at -1, so the first review update can replay triggers
            // from the start of the 30-frame window.
            effectsData.lastPlaybackFrameIndex = -1; 
        }

        return;
        
        // start effects that are activated in between frames currently played
        void TryPlayEffectsInReviewMode(EffectsData effectsData)
        {
            var reviewModeData = effectsData.reviewModeData;
            var reviewFramesCount = reviewModeData.reviewFramesCount;
            var currentReviewFrameOffset = reviewModeData.currentReviewFrameOffset;
            // Replays only particle triggers, those without a director, and passes false so that
            // replays are not recorded again; timeline effects are scrubbed by
            // GameObjectEffectPlayer instead.
            var effectsToPlayback = FindEffectsToPlayback(effectsData, reviewFramesCount, currentReviewFrameOffset, reviewModeData.lastReviewFrameNumber);
            foreach (var effectId in effectsToPlayback)
            {
                PlayEffect(effectsData, effectId, false);
            }
            effectsData.lastPlaybackFrameIndex = currentReviewFrameOffset;
        }

        // Find effects in interval in between effectsDataData.lastPlaybackFrameIndex and currentReviewFrameIndex
        HashSet<string> FindEffectsToPlayback(EffectsData effectsDataData, int reviewFrameCount, int currentReviewFrameIndex, int lastReviewFrameNumber)
        {
            var effectsToPlayback = new HashSet<string>();
            // Only forward movement replays anything; moving backwards or staying on the same
            // offset returns an empty set, and a jump replays at most the last 30 frames.
            if (effectsDataData.lastPlaybackFrameIndex != currentReviewFrameIndex)
            {
                if (currentReviewFrameIndex > effectsDataData.lastPlaybackFrameIndex)
                {
                    // can happen when user changes playback position
                    var firstIndex = math.max(effectsDataData.lastPlaybackFrameIndex, currentReviewFrameIndex - 30);
                    var lastIndex = currentReviewFrameIndex;
                    var firstReviewFrame = lastReviewFrameNumber - reviewFrameCount;
                    var firstTimestampIndex = firstReviewFrame + firstIndex;
                    var lastTimestampIndex = firstReviewFrame + lastIndex;
                    foreach (var timestamp in effectsDataData.effectTimestamps)
                    {
                        // The lower bound is exclusive, so a trigger on the frame played last time
                        // is not replayed twice.
                        if (firstTimestampIndex < timestamp.frame && timestamp.frame <= lastTimestampIndex)
                        {
                            if (timestamp.playableDirector == null)
                            {
                                effectsToPlayback.Add(timestamp.effectId);
                            }
                        }
                    }
                }
            }

            return effectsToPlayback;
        }

        // delete frame timestamps, that were recorded for playback in review mode, but already passed, they will never apply, each PlayableDirector should take 10-15 Kb so we should periodically resove them
        void RemoveOldEffectsTimestamps(EffectsData effectsData)
        {
            var reviewModeData = effectsData.reviewModeData;
            // Timestamps older than the playback buffer can no longer be reached by review.
            var removeFramesBefore = reviewModeData.lastReviewFrameNumber - CharacterAnimationData.PLAYBACK_BUFFER_FRAME_CAPACITY;
            var effectsTimestamps = effectsData.effectTimestamps;
            usedTimelines.Clear();
            // Scans from newest to oldest and stops at the first timestamp inside the buffer,
            // which relies on timestamps being appended in frame order.
            for (var i = effectsTimestamps.Count - 1; i >= 0; i--)
            {
                var timestamp = effectsTimestamps[i];
                if (timestamp.frame >= removeFramesBefore)
                {
                    break;
                }

                var playableDirector = timestamp.playableDirector;
                if (playableDirector != null)
                {
                    // A timeline that still runs into the buffer keeps its timestamp.
                    var timelineFrameEndUpdate = timestamp.frame + playableDirector.duration * CharacterAnimationData.FPS;
                    if (timelineFrameEndUpdate >= removeFramesBefore)
                    {
                        continue;
                    }

                    // Going from newest to oldest, the first out-of-buffer timestamp seen for each
                    // director is kept and older ones for it are removed; out-of-buffer particle
                    // timestamps are removed directly.
                    var timelineActive = usedTimelines.Contains(playableDirector);
                    if (!timelineActive)
                    {
                        // the latest timestamp of a timeline continues to influence the 3D model, so leave it in the effectsTimestamps collection
                        usedTimelines.Add(playableDirector);
                        continue;
                    }
                }

                // remove outdated timestamps
                effectsTimestamps.RemoveAt(i);
            }
        }
    }

    private static void UpdateActiveEffectsList(EffectsData effectsData)
    {
        // Starts from false and ORs in the changed flag of each player.
        effectsData.activeEffectsChanged = false;
        ReviewModeData reviewModeData = effectsData.reviewModeData;
        foreach (var playerData in effectsData.playerToData)
        {
            var player = playerData.Key;
            var data = playerData.Value;
            player.UpdateData(data, reviewModeData);
            effectsData.activeEffectsChanged = effectsData.activeEffectsChanged || data.changed;
        }

        if (reviewModeData.reviewAnimationMode)
        {
            effectsData.activeEffectsChanged = false; // during review mode we only need to control effects that are active during the update, because we replay all timelines update anyway
        }
        else
        {
            if (reviewModeData.reviewAnimationModeJustChanged)
            {
                effectsData.activeEffectsChanged = true; // force update when mode changed
            }
        }

        var activeEffectsChanged = effectsData.activeEffectsChanged;
        if (activeEffectsChanged)
        {
            effectsData.activeAnimatorEffects.Clear();
            effectsData.otherActiveEffects.Clear();
            // Rebuilt only on change: ids from AnimatorStateSwitcher go to activeAnimatorEffects
            // and all others go to otherActiveEffects.
            foreach (var playerData in effectsData.playerToData)
            {
                var player = playerData.Key;
                var data = playerData.Value;
                if (player is AnimatorStateSwitcher)
                {
                    effectsData.activeAnimatorEffects.AddRange(data.activeEffects);
                }
                else
                {
                    effectsData.otherActiveEffects.AddRange(data.activeEffects);
                }
            }
        }
    }

    public static bool HasEffect(EffectsData effectsData, string id)
    {
        return effectsData != null && effectsData.idToEffectPlayer != null && effectsData.idToEffectPlayer.ContainsKey(id);
    }

    public static void PlayEffect(EffectsData effectsData, string id, bool writeForReviewMode = true, bool loop = false, bool isCharacterEffect = false)
    {
        if (effectsData == null) return;
        // An unknown id only logs a warning.
        if (effectsData.idToEffectPlayer.TryGetValue(id, out var activatorScript))
        {
            activatorScript.Play(id, writeForReviewMode);
            if (loop)
            {
                // a looped effect plays until its stop_<id> trigger is played
                bool isStop = id.StartsWith("stop_");
                // For a stop_ id the prefix is stripped to find the original entry, so stop_x
                // stops the director of x, while a plain id sets its director to loop. With no
                // matching entry, Find returns a default struct whose effect is null.
                var looped = effectsData.effectsEntries.Find(e => e.id == (isStop ? id.Substring(5) : id)).effect;
                var director = looped != null ? looped.GetComponent<PlayableDirector>() : null;
                if (director != null)
                {
                    if (isStop) director.Stop();
                    else director.extrapolationMode = DirectorWrapMode.Loop;
                }
            }
        }
        else
        {
            Debug.LogWarning($"PlayEffect: effect '{id}' not found");
        }
    }
    
    /// <summary>
    /// Plays the intro effect named on the SceneData object's IntroCharacterEffect, recording it
    /// for review through the default arguments.
    /// </summary>
    public static void StartIntro(SceneData sceneData)
    {
        var introCharacterEffect = sceneData.GetComponent<IntroCharacterEffect>();
        if (introCharacterEffect != null)
        {
            if (!string.IsNullOrEmpty(introCharacterEffect.effectId))
            {
                PlayEffect(sceneData.effectsData, introCharacterEffect.effectId);
            }
            else
            {
                Debug.LogWarning("StartIntro: effectId is not set on IntroCharacterEffect.");
            }
        }
    }

    /// <summary>
    /// Scratch set for RemoveOldEffectsTimestamps, separate from the set used by
    /// GameObjectEffectPlayer.
    /// </summary>
    private static readonly HashSet<PlayableDirector> usedTimelines = new ();
}
