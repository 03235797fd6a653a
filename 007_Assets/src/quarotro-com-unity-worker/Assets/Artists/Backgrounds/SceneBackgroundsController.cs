/*
 * Runs a character's scene backgrounds: it switches which background is shown, cross-fades between
 * them every frame, and replays those fades when the review frames are scrubbed. Background
 * records carry an id, a component, a fade value, the time alive and a time scale. A record moves
 * from the pending "loading next" slot to active, then to the unloading list, and dynamic ones may
 * then wait in a destroy list. Each fade start and end is logged as a per-id timestamp stamped
 * with a review frame number. UpdateBackgrounds drives everything: default mode advances the fades
 * in real time, and review mode rebuilds each background's state from the logged timestamps.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Every member is static and keeps all state in the SceneBackgroundsData passed in, so each scene
/// instance carries its own independent state.
/// </summary>
public static class SceneBackgroundsController
{
    public static void Init(SceneBackgroundsData backgroundsData)
    {
        // The id-to-asset storage is built only when a collection is assigned;
        // LoadAndPutOnBackground reads it later.
        if (backgroundsData.backgroundCollection != null)
        {
            backgroundsData.assetStorage = new IdToAssetStorage();
            IdToAssetStorage.Fill(backgroundsData.assetStorage, backgroundsData.backgroundCollection.backgrounds, backgroundsData.backgroundCollection.backgroundIds);
        }

        backgroundsData.timestamps = new BackgroundsTimestamps();

        // Backgrounds that already live in the scene are hidden here and shown only when they
        // become active. Entries whose object is not in a scene are prefab assets and are left
        // alone, because each use spawns a copy of them.
        foreach (CharacterBackgroundBase background in backgroundsData.backgrounds)
        {
            if (background == null || NeedToBeInstantiated(background))
            {
                continue;
            }

            background.gameObject.SetActive(false);
        }

        SceneBackgroundsSharedLight.Init(backgroundsData);

        // Index 0 is the starting background. Because nothing is active yet, the switch completes
        // at once if its component reports it is loaded, and the lines below then force it to full
        // opacity.
        ChangeActiveBackground(backgroundsData, 0);
        SceneBackgroundsData.BackgroundData tempBackground = backgroundsData.activeBackground;
        tempBackground.fadeValue = 1f;
        // A large time alive with full fade makes the first background appear already settled
        // rather than fading in from nothing.
        tempBackground.timeAlive = 100;
        tempBackground.component.UpdateBackground(tempBackground.fadeValue, tempBackground.timeAlive, backgroundsData.reviewModeData);
        backgroundsData.activeBackground = tempBackground;
        // Logs the fully shown state so review playback has a starting entry for this id.
        backgroundsData.timestamps.TryUpdateLastTimestamp(tempBackground.id, tempBackground.fadeValue, tempBackground.timeAlive);

        StartMode(backgroundsData, SceneBackgroundsData.Mode.Default, 0);
    }

    /// <summary>
    /// There is no active background while the active record has no component, for example before
    /// the first switch has finished loading.
    /// </summary>
    public static bool TryGetActiveBackgroundID(SceneBackgroundsData backgrounds, out SceneBackgroundsData.BackgroundID id)
    {
        SceneBackgroundsData.BackgroundData activeBackground = backgrounds.activeBackground;
        if (activeBackground.component == null)
        {
            id = default;

            return false;
        }

        id = activeBackground.id;

        return true;
    }

    /// <summary>
    /// Appends to the caller's list without clearing it. The active background comes first, then
    /// the backgrounds still fading out.
    /// </summary>
    public static void GetAllVisibleBackgrounds(SceneBackgroundsData backgrounds, List<SceneBackgroundsData.BackgroundData> results)
    {
        if (backgrounds.activeBackground.component != null)
        {
            results.Add(backgrounds.activeBackground);
        }

        foreach (var unloadingBackground in backgrounds.unloadingBackgrounds)
        {
            if (unloadingBackground.component != null)
            {
                results.Add(unloadingBackground);
            }
        }
    }

    /// <summary>
    /// The active record's time scale multiplies its fade speed. It is copied along when the record
    /// moves to the unloading list, so a value set before a switch also speeds up the fade-out.
    /// TickDefault resets it to 1 once a fade-in finishes.
    /// </summary>
    public static void SetActiveBackgroundTimeScale(SceneBackgroundsData backgrounds, float timeScale)
    {
        backgrounds.activeBackground.timeScale = timeScale;
    }

    /// <summary>
    /// The live container is shown only in default mode and the review container only in review
    /// mode, so just one set of instances renders at a time.
    /// </summary>
    private static void StartMode(SceneBackgroundsData backgrounds, SceneBackgroundsData.Mode newMode, int lastReviewFrame)
    {
        backgrounds.backgroundContainer.gameObject.SetActive(newMode == SceneBackgroundsData.Mode.Default);
        backgrounds.reviewBackgroundContainer.gameObject.SetActive(newMode == SceneBackgroundsData.Mode.Review);

        if (newMode == SceneBackgroundsData.Mode.Review)
        {
            OnEnteredReviewMode(backgrounds, lastReviewFrame);
        }
        else
        {
            OnEnteredDefaultMode(backgrounds);
        }
    }

    /// <summary>
    /// Builds one review object for each id that has timestamps. Before that, it logs the current
    /// in-flight state at the last review frame so that every history ends at what is on screen
    /// now.
    /// </summary>
    private static void OnEnteredReviewMode(SceneBackgroundsData backgrounds, int lastReviewFrame)
    {
        SceneBackgroundsData.BackgroundData activeBackground = backgrounds.activeBackground;

        // A background that is fully faded in already logged its end state in TickDefault; only
        // one still fading in needs a closing entry.
        if (activeBackground.fadeValue < 1)
        {
            backgrounds.timestamps.AddTimestamp(activeBackground.id, activeBackground.fadeValue, activeBackground.timeAlive, true, lastReviewFrame);
        }

        foreach (SceneBackgroundsData.BackgroundData currentBackground in backgrounds.unloadingBackgrounds)
        {
            backgrounds.timestamps.AddTimestamp(currentBackground.id, currentBackground.fadeValue, currentBackground.timeAlive, false, lastReviewFrame);
        }

        foreach (SceneBackgroundsData.BackgroundID id in backgrounds.timestamps.idToTimestamps.Keys)
        {
            if (id.IsDynamic)
            {
                // A dynamic background can be cloned only if its live record still exists as the
                // active background, in the unloading list or in the destroy list. Otherwise it
                // gets no review object, and TickReview skips it.
                if (TryFindLoadedInstance(backgrounds, id, out SceneBackgroundsData.BackgroundData loadedBackground)
                    && loadedBackground.component is DynamicCharacterBackground dynamicBackground)
                {
                    DynamicCharacterBackground dynamicClone = GameObject.Instantiate(backgrounds.dynamicBackgroundPrefab, backgrounds.reviewBackgroundContainer);
                    dynamicClone.gameObject.SetActive(true);
                    SceneBackgroundsSharedLight.DisableOwnDirectionals(backgrounds, dynamicClone);
                    dynamicClone.LoadFromOther(dynamicBackground);
                    backgrounds.reviewBackgrounds.Add(id,
                        dynamicClone);
                }
            }
            else if (NeedToBeInstantiated(backgrounds, id))
            {
                CharacterBackgroundBase clone = GameObject.Instantiate(backgrounds.idToPrefab[id], backgrounds.reviewBackgroundContainer);
                SceneBackgroundsSharedLight.DisableOwnDirectionals(backgrounds, clone);
                backgrounds.reviewBackgrounds.Add(id,
                    clone);
            }
            else
            {
                // A background that lives in the scene is reused directly rather than cloned,
                // which is why OnEnteredDefaultMode does not destroy it and instead restores its
                // state.
                backgrounds.reviewBackgrounds.Add(id,
                    backgrounds.idToPrefab[id]);
            }
        }
    }

    /// <summary>
    /// Searches in priority order: active, then unloading, then waiting for destruction. The
    /// destroy list keeps faded-out dynamic backgrounds reachable so review mode and
    /// TryLoadOldDynamicBackground can still copy them.
    /// </summary>
    private static bool TryFindLoadedInstance(SceneBackgroundsData backgrounds, SceneBackgroundsData.BackgroundID id, out SceneBackgroundsData.BackgroundData backgroundData)
    {
        if (backgrounds.activeBackground.id.Equals(id))
        {
            backgroundData = backgrounds.activeBackground;

            return true;
        }

        foreach (SceneBackgroundsData.BackgroundData unloadingBackground in backgrounds.unloadingBackgrounds)
        {
            SceneBackgroundsData.BackgroundData candidate = unloadingBackground;

            if (candidate.id.Equals(id))
            {
                backgroundData = candidate;

                return true;
            }
        }

        foreach (SceneBackgroundsData.BackgroundData backgroundToDestroy in backgrounds.backgroundsToDestroy)
        {
            SceneBackgroundsData.BackgroundData candidate = backgroundToDestroy;

            if (candidate.id.Equals(id))
            {
                backgroundData = candidate;

                return true;
            }
        }

        backgroundData = default;

        return false;
    }

    /// <summary>
    /// Leaving review mode throws away the review objects and brings the live scene-resident
    /// backgrounds back to their default-mode state, because review playback changed their
    /// visibility and fade.
    /// </summary>
    private static void OnEnteredDefaultMode(SceneBackgroundsData backgrounds)
    {
        void ClearReviewBackgrounds(SceneBackgroundsData g)
        {
            foreach ((SceneBackgroundsData.BackgroundID id, CharacterBackgroundBase background) in g.reviewBackgrounds)
            {
                // Only objects created for review are destroyed. A scene-resident background
                // stored in the map is the live object itself and must survive.
                if (id.IsDynamic || NeedToBeInstantiated(g, id))
                {
                    UnityEngine.Object.Destroy(background.gameObject);
                }
            }

            g.reviewBackgrounds.Clear();
        }

        void RestoreNonInstantiatedBackgrounds(SceneBackgroundsData h)
        {
            foreach ((_, CharacterBackgroundBase background) in h.idToPrefab)
            {
                // All scene-resident backgrounds are hidden first. Then only those that are still
                // active or fading out are shown again with their stored fade.
                if (!NeedToBeInstantiated(background))
                {
                    background.gameObject.SetActive(false);
                }
            }

            ActiveBackgroudnStaff(h.activeBackground, h);

            foreach (SceneBackgroundsData.BackgroundData unloadingBackground in h.unloadingBackgrounds)
            {
                ActiveBackgroudnStaff(unloadingBackground, h);
            }
        }

        ClearReviewBackgrounds(backgrounds);

        RestoreNonInstantiatedBackgrounds(backgrounds);
    }

    /// <summary>
    /// Per-frame entry point. A mode change that was flagged this frame is applied before ticking,
    /// so the first tick already runs against the right set of objects.
    /// </summary>
    public static void UpdateBackgrounds(SceneBackgroundsData backgrounds)
    {
        if (backgrounds == null) { return; }

        ReviewModeData reviewModeData = backgrounds.reviewModeData;

        if (reviewModeData.reviewAnimationModeJustChanged)
        {
            StartMode(backgrounds,
                reviewModeData.reviewAnimationMode ? SceneBackgroundsData.Mode.Review : SceneBackgroundsData.Mode.Default,
                reviewModeData.lastReviewFrameNumber);
        }

        if (reviewModeData.reviewAnimationMode)
        {
            TickReview(backgrounds, reviewModeData.reviewFramesCount, reviewModeData.currentReviewFrameIndex);
        }
        else
        {
            TickDefault(backgrounds, reviewModeData.lastReviewFrameNumber);
        }
    }

    /// <summary>
    /// Any timing mode other than NORMAL or QUICK throws, which stops the tick.
    /// </summary>
    private static CharacterBackgroundTimings GetTimings(SceneBackgroundsData backgrounds)
    {
        return backgrounds.timingMode switch
        {
            CharacterBackgroundTimingMode.NORMAL => backgrounds.normalTimings,
            CharacterBackgroundTimingMode.QUICK => backgrounds.quickTimings,
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    /// <summary>
    /// Real-time step: promote a pending background once it has loaded, advance the active fade-in,
    /// advance every fade-out, then prune timestamps older than the review buffer.
    /// </summary>
    private static void TickDefault(SceneBackgroundsData backgrounds, int lastReviewFrame)
    {
        CheckIfNextIsLoaded(backgrounds, lastReviewFrame);

        CharacterBackgroundTimings timings = GetTimings(backgrounds);

        SceneBackgroundsData.BackgroundData tempBackground = backgrounds.activeBackground;
        // The record is copied into a local, changed, and written back below, because background
        // records are value types held in fields and lists.
        tempBackground.timeAlive += Time.deltaTime;
        if (tempBackground.fadeValue < 1)
        {
            // The fade-in rate is frame time divided by duration, times the time scale. For
            // example, with deltaTime 0.02, fadeInDuration 0.5 and timeScale 1, each frame adds
            // 0.04, so the fade finishes in 25 frames; a timeScale of 2 halves that.
            tempBackground.fadeValue += Time.deltaTime / timings.fadeInDuration * tempBackground.timeScale;
            if (tempBackground.fadeValue >= 1)
            {
                // The completion is logged with exactly 1 rather than the overshooting value, so
                // review interpolation ends at full opacity.
                backgrounds.timestamps.AddTimestamp(tempBackground.id, 1, tempBackground.timeAlive, true, lastReviewFrame);
                tempBackground.timeScale = 1;
            }
        }

        tempBackground.fadeValue = Mathf.Clamp01(tempBackground.fadeValue);
        tempBackground.component.UpdateBackground(tempBackground.fadeValue, tempBackground.timeAlive, backgrounds.reviewModeData);
        backgrounds.activeBackground = tempBackground;

        // The list is walked backwards so that RemoveAt on a finished entry does not shift entries
        // that have not been visited yet.
        for (int i = backgrounds.unloadingBackgrounds.Count - 1; i >= 0; i--)
        {
            SceneBackgroundsData.BackgroundData backgroundData = backgrounds.unloadingBackgrounds[i];
            backgroundData.timeAlive += Time.deltaTime;
            backgroundData.fadeValue -= Time.deltaTime / timings.fadeOutDuration * backgroundData.timeScale;

            if (backgroundData.fadeValue <= 0)
            {
                // One last update at 0 before deactivating leaves the component in its fully
                // hidden state.
                backgroundData.component.UpdateBackground(0f, backgroundData.timeAlive, backgrounds.reviewModeData);
                backgroundData.component.gameObject.SetActive(false);
                backgroundData.timeScale = 1;

                if (backgroundData.isInstantiated)
                {
                    // Dynamic instances are parked instead of destroyed so their content can still
                    // be cloned for review or restored. ClearObsoleteData destroys them once their
                    // history drops out of the buffer.
                    if (backgroundData.id.IsDynamic)
                    {
                        backgrounds.backgroundsToDestroy.Add(backgroundData);
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(backgroundData.component.gameObject);
                    }
                }

                backgrounds.unloadingBackgrounds.RemoveAt(i);
                // This entry, with fade 0 and not fading in, is the closing state that
                // ClearObsoleteData later looks for to drop the id.
                backgrounds.timestamps.AddTimestamp(backgroundData.id, 0, backgroundData.timeAlive, false, lastReviewFrame);
            }
            else
            {
                backgroundData.component.UpdateBackground(backgroundData.fadeValue, backgroundData.timeAlive, backgrounds.reviewModeData);
                backgrounds.unloadingBackgrounds[i] = backgroundData;
            }
        }

        SceneBackgroundsSharedLight.Tick(backgrounds);

        ClearObsoleteData(lastReviewFrame, backgrounds.timestamps);

        return;

        void ClearObsoleteData(int lastFrame, BackgroundsTimestamps data)
        {
            NativeList<SceneBackgroundsData.BackgroundID> idsToRemove = new NativeList<SceneBackgroundsData.BackgroundID>(Allocator.Temp);
            // Frames older than the playback buffer cannot be reviewed. For example, with
            // lastFrame 500 and a capacity of 300, the cutoff is frame 200.
            int firstKeptFrame = lastFrame - CharacterAnimationData.PLAYBACK_BUFFER_FRAME_CAPACITY;

            foreach ((SceneBackgroundsData.BackgroundID id, List<BackgroundsTimestamps.StateTimestamp> timestamps) in data.idToTimestamps)
            {
                int obsoleteCount = 0;
                // Counting starts at index 1 and stops at the first entry at or after the cutoff,
                // so the last entry before the cutoff is kept as the starting point for
                // interpolation. For example, frames 150, 180, 250 with cutoff 200 remove only
                // 150.
                for (int i = 1; i < timestamps.Count; i++)
                {
                    if (timestamps[i].frame >= firstKeptFrame)
                    {
                        break;
                    }

                    obsoleteCount++;
                }

                if (obsoleteCount > 0)
                {
                    timestamps.RemoveRange(0, obsoleteCount);
                }

                // An id whose only remaining entry is a finished fade-out has nothing left to
                // replay. Ids are gathered first and removed after the loop, because the
                // dictionary cannot change while it is being enumerated.
                if (timestamps.Count == 1)
                {
                    BackgroundsTimestamps.StateTimestamp lastState = timestamps[0];
                    if (Mathf.Approximately(lastState.fadeProgress, 0f) && !lastState.fadeIn)
                    {
                        idsToRemove.Add(id);
                    }
                }
            }

            foreach (SceneBackgroundsData.BackgroundID id in idsToRemove)
            {
                data.RemoveID(id);
                for (int i = 0; i < backgrounds.backgroundsToDestroy.Count; i++)
                {
                    SceneBackgroundsData.BackgroundData backgroundToDestroy = backgrounds.backgroundsToDestroy[i];
                    if (backgroundToDestroy.id.Equals(id))
                    {
                        UnityEngine.Object.Destroy(backgroundToDestroy.component.gameObject);
                        backgrounds.backgroundsToDestroy.RemoveAt(i);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds each review object's fade and time alive for the scrubbed frame from its
    /// timestamps. Ids without a review object are skipped.
    /// </summary>
    private static void TickReview(SceneBackgroundsData backgrounds, int reviewFramesCount, int reviewFrameIndex)
    {
        if (reviewFramesCount == 0)
        {
            return;
        }

        foreach ((SceneBackgroundsData.BackgroundID id, List<BackgroundsTimestamps.StateTimestamp> timestamps) in backgrounds.timestamps.idToTimestamps)
        {
            if (!backgrounds.reviewBackgrounds.TryGetValue(id, out CharacterBackgroundBase instance))
            {
                continue;
            }

            // If no timestamp is at or after the frame, the last one is used. With a single
            // timestamp, that one is used as-is.
            int currentStageIndex = timestamps.Count - 1;

            if (timestamps.Count >= 2)
            {
                for (int i = 0; i < timestamps.Count; i++)
                {
                    if (timestamps[i].frame >= reviewFrameIndex)
                    {
                        currentStageIndex = i;
                        break;
                    }
                }
            }

            float fadeValue;
            float timeAlive;

            BackgroundsTimestamps.StateTimestamp currentState = timestamps[currentStageIndex];
            if (currentStageIndex == 0)
            {
                fadeValue = currentState.fadeProgress;
                timeAlive = currentState.timeAlive;
            }
            else
            {
                BackgroundsTimestamps.StateTimestamp previousState = timestamps[currentStageIndex - 1];
                // Interpolates between the surrounding entries. For example, previous frame 10
                // with fade 0 and current frame 20 with fade 1, at frame 15, gives f 0.5 and fade
                // 0.5. Entries on the same frame give f 0, which keeps the previous values. Past
                // the last entry, InverseLerp clamps f to 1.
                float f = previousState.frame == currentState.frame ? 0 : Mathf.InverseLerp(previousState.frame, currentState.frame, reviewFrameIndex);
                fadeValue = Mathf.Lerp(previousState.fadeProgress, currentState.fadeProgress, f);
                timeAlive = Mathf.Lerp(previousState.timeAlive, currentState.timeAlive, f);
            }

            // A review object is visible only while its reconstructed fade is above zero.
            instance.gameObject.SetActive(fadeValue > 0);
            instance.UpdateBackground(fadeValue, timeAlive, backgrounds.reviewModeData);
        }
    }

    /// <summary>
    /// Promotes the pending background once its component reports loaded; until then it stays
    /// pending and is checked again on the next default tick. The switch is also tried at once when
    /// a background is queued.
    /// </summary>
    private static void CheckIfNextIsLoaded(SceneBackgroundsData backgrounds, int lastReviewFrame)
    {
        if (backgrounds.loadingNextBackground == null)
        {
            return;
        }
        if (backgrounds.loadingNextBackground.Value.component.IsLoaded() == false)
        {
            return;
        }

        bool immediate = backgrounds.loadingNextIsImmediate;

        {
            SceneBackgroundsData.BackgroundData curr = backgrounds.activeBackground;

            if (curr.component != null)
            {
                // An immediate switch hides the outgoing background at once. Otherwise it joins
                // the fade-out list, and its fade-out start is logged at its current fade value.
                if (immediate)
                {
                    SnapOutBackground(backgrounds, curr, lastReviewFrame);
                }
                else
                {
                    backgrounds.unloadingBackgrounds.Add(curr);
                    backgrounds.timestamps.AddTimestamp(curr.id, curr.fadeValue, curr.timeAlive, false, lastReviewFrame);
                }
            }
        }

        if (immediate)
        {
            // An immediate switch also cuts off every background that is still fading out, so only
            // the new one remains visible.
            foreach (var background in backgrounds.unloadingBackgrounds)
            {
                SnapOutBackground(backgrounds, background, lastReviewFrame);
            }
            backgrounds.unloadingBackgrounds.Clear();
        }

        {
            SceneBackgroundsData.BackgroundData current = backgrounds.loadingNextBackground.Value;

            if (immediate)
            {
                // An immediate switch shows the new background at full opacity. Otherwise it keeps
                // its stored fade, 0 for new records or the partial value of a reused record, and
                // TickDefault fades it in.
                current.fadeValue = 1;
            }

            current.component.gameObject.SetActive(true);
            // The shared-light blend is started before the active record is replaced.
            SceneBackgroundsSharedLight.StartBlendFromCurrentState(backgrounds);
            backgrounds.activeBackground = current;
        }

        backgrounds.timestamps.AddTimestamp(backgrounds.activeBackground.id, backgrounds.activeBackground.fadeValue,
             backgrounds.activeBackground.timeAlive, true, lastReviewFrame);

        backgrounds.loadingNextBackground = null;
    }

    /// <summary>
    /// Works on a copy of the record and does not remove it from any list; callers handle list
    /// removal. The logged fade-0 entry lets timestamp pruning release the id later.
    /// </summary>
    private static void SnapOutBackground(SceneBackgroundsData backgrounds, SceneBackgroundsData.BackgroundData background, int lastReviewFrame)
    {
        background.component.gameObject.SetActive(false);
        if (background.isInstantiated)
        {
            if (background.id.IsDynamic)
            {
                backgrounds.backgroundsToDestroy.Add(background);
            }
            else
            {
                UnityEngine.Object.Destroy(background.component.gameObject);
            }
        }

        backgrounds.timestamps.AddTimestamp(background.id, 0, background.timeAlive, false, lastReviewFrame);
    }

    /// <summary>
    /// Dynamic ids are taken from a counter that decreases with each call, while GetID takes static
    /// ids from a counter that increases, so each load gets a new id.
    /// </summary>
    public static SceneBackgroundsData.BackgroundID GetNextDynamicId(SceneBackgroundsData backgrounds)
    {
        return new SceneBackgroundsData.BackgroundID(backgrounds.dynamicIdCounter--);
    }

    /// <summary>
    /// Assigns each distinct prefab one stable static id on first use and records it in both
    /// directions, so the same prefab always maps to the same id.
    /// </summary>
    public static SceneBackgroundsData.BackgroundID GetID(SceneBackgroundsData backgrounds, CharacterBackgroundBase prefab)
    {
        if (backgrounds.prefabToId.TryGetValue(prefab, out SceneBackgroundsData.BackgroundID id))
        {
            return id;
        }
        else
        {
            id = new SceneBackgroundsData.BackgroundID(backgrounds.staticIdCounter++);
            backgrounds.prefabToId.Add(prefab, id);
            backgrounds.idToPrefab.Add(id, prefab);
            return id;
        }
    }

    /// <summary>
    /// Switches by position in the background list. It does nothing if that background is already
    /// active or already pending.
    /// </summary>
    public static void ChangeActiveBackground(SceneBackgroundsData backgroundsData, int index, bool immediate = false)
    {
        if (backgroundsData == null)
        {
            return;
        }
        if (index < 0 || index >= backgroundsData.backgrounds.Count)
        {
            Debug.LogError($"ChangeActiveBackground: index out of range: {index}.");
            
            return;
        }

        SceneBackgroundsData.BackgroundID id = GetID(backgroundsData, backgroundsData.backgrounds[index]);

        if (backgroundsData.activeBackground.id.Equals(id)
            || backgroundsData.loadingNextBackground is SceneBackgroundsData.BackgroundData backgroundData && backgroundData.id.Equals(id))
        {
            return;
        }

        // A background that is still fading out is pulled back and reused with its current fade
        // value, so it fades in from where it was. For example, a record at 0.3 resumes from 0.3
        // rather than 0.
        for (int i = 0; i < backgroundsData.unloadingBackgrounds.Count; i++)
        {
            if (backgroundsData.unloadingBackgrounds[i].id.Equals(id))
            {
                SceneBackgroundsData.BackgroundData reusedBackground = backgroundsData.unloadingBackgrounds[i];
                backgroundsData.unloadingBackgrounds.RemoveAt(i);
                ChangeActiveBackground(backgroundsData, reusedBackground, immediate);
                return;
            }
        }

        CharacterBackgroundBase prefab = backgroundsData.backgrounds[index];
        if (prefab == null)
        {
            throw new ArgumentException("Background at " + index + " is null.");
        }

        // Prefab assets get a new instance under the live container; scene-resident backgrounds
        // are switched to directly.
        bool isInstantiated = NeedToBeInstantiated(backgroundsData, id);
        if (isInstantiated)
        {
            prefab = CreateBackgroundInstance(backgroundsData, prefab);
        }

        ChangeActiveBackground(backgroundsData, new SceneBackgroundsData.BackgroundData
        {
            component = prefab,
            fadeValue = 0,
            isInstantiated = isInstantiated,
            id = id,
            timeScale = 1f
        }, immediate);
    }

    private static bool NeedToBeInstantiated(SceneBackgroundsData backgrounds, SceneBackgroundsData.BackgroundID id)
    {
        return NeedToBeInstantiated(
            backgrounds.idToPrefab[id]);
    }

    /// <summary>
    /// A prefab asset's GameObject belongs to no loaded scene, so an invalid scene marks an object
    /// that must be instantiated before use.
    /// </summary>
    private static bool NeedToBeInstantiated(CharacterBackgroundBase background)
    {
        return !background.gameObject.scene.IsValid();
    }

    /// <summary>
    /// Always spawns a new instance of the prefab, with no check against the active or pending
    /// background, and returns the prefab's stable id.
    /// </summary>
    public static SceneBackgroundsData.BackgroundID? ChangeActiveBackground(SceneBackgroundsData backgroundsData, CharacterBackgroundBase prefab, bool immediate = false)
    {
        if (backgroundsData == null)
        {
            return null;
        }

        SceneBackgroundsData.BackgroundID id = GetID(backgroundsData, prefab);

        CharacterBackgroundBase instance = CreateBackgroundInstance(backgroundsData, prefab);

        ChangeActiveBackground(backgroundsData,
            new SceneBackgroundsData.BackgroundData(instance, true, id),
            immediate);

        return id;
    }

    public static void ChangeActiveBackground(SceneBackgroundsData backgroundsData, SceneBackgroundsData.BackgroundData backgroundData, bool immediate = false)
    {
        if (backgroundsData == null)
        {
            return;
        }
        // Any background still waiting to load is destroyed and replaced by the new one, so at
        // most one switch is pending at a time.
        StopLoading(backgroundsData);
        backgroundsData.loadingNextBackground = backgroundData;
        backgroundsData.loadingNextIsImmediate = immediate;
        // Checks right away so a component that is already loaded switches in during this call,
        // stamped with the last review frame.
        CheckIfNextIsLoaded(backgroundsData, backgroundsData.reviewModeData.lastReviewFrameNumber);
    }

    public static void StopLoading(SceneBackgroundsData backgrounds)
    {
        if (backgrounds.loadingNextBackground != null)
        {
            UnityEngine.Object.Destroy(backgrounds.loadingNextBackground.Value.component.gameObject);
            backgrounds.loadingNextBackground = null;
        }
    }

    /// <summary>
    /// Spawned backgrounds go under the live container and have their own directional lights turned
    /// off.
    /// </summary>
    public static CharacterBackgroundBase CreateBackgroundInstance(SceneBackgroundsData backgrounds, CharacterBackgroundBase prefab)
    {
        CharacterBackgroundBase newInstance = UnityEngine.Object.Instantiate(prefab, backgrounds.backgroundContainer);
        SceneBackgroundsSharedLight.DisableOwnDirectionals(backgrounds, newInstance);

        return newInstance;
    }

    /// <summary>
    /// When depth is ignored, a null depth address is passed. The background stays pending until
    /// its component reports loaded.
    /// </summary>
    public static void LoadDynamicBackground(SceneBackgroundsData backgrounds, string albedoUrl, string depthUrl, Color tint, float extrusionPower, bool immediate = false)
    {
        if (backgrounds == null)
        {
            return;
        }

        DynamicCharacterBackground background = UnityEngine.Object.Instantiate(backgrounds.dynamicBackgroundPrefab, backgrounds.backgroundContainer);

        SceneBackgroundsSharedLight.DisableOwnDirectionals(backgrounds, background);
        background.Load(albedoUrl, backgrounds.ignoreDepth ? null : depthUrl, tint, extrusionPower);
        ChangeActiveBackground(backgrounds,
            new SceneBackgroundsData.BackgroundData
            {
                component = background,
                fadeValue = 0,
                isInstantiated = true,
                id = GetNextDynamicId(backgrounds),
                timeScale = 1f
            }, immediate);
    }

    //Restore old dynamic backdrop.
    public static bool TryLoadOldDynamicBackground(SceneBackgroundsData backgrounds, SceneBackgroundsData.BackgroundID id)
    {
        if (TryFindLoadedInstance(backgrounds, id, out SceneBackgroundsData.BackgroundData backgroundData)
            && backgroundData.component is DynamicCharacterBackground dynamicBackground)
        {
            DynamicCharacterBackground newInstance = UnityEngine.Object.Instantiate(backgrounds.dynamicBackgroundPrefab, backgrounds.backgroundContainer);

            SceneBackgroundsSharedLight.DisableOwnDirectionals(backgrounds, newInstance);

            newInstance.gameObject.SetActive(true);
            newInstance.CopyFromOther(dynamicBackground);

            ChangeActiveBackground(backgrounds, new SceneBackgroundsData.BackgroundData
            {
                component = newInstance,
                fadeValue = 0,
                isInstantiated = true,
                id = new SceneBackgroundsData.BackgroundID(backgrounds.dynamicIdCounter--),
                timeScale = 1f
            }, false);

            return true;
        }
        return false;
    }

    public static void SetTimingMode(SceneBackgroundsData backgrounds, CharacterBackgroundTimingMode timingMode)
    {
        if (backgrounds == null)
        {
            return;
        }
        backgrounds.timingMode = timingMode;
    }

    public static bool IsActiveBackground(SceneBackgroundsData backgrounds, SceneBackgroundsData.BackgroundID backgroundID)
    {
        if (backgrounds == null)
        {
            return false;
        }

        return TryGetActiveBackgroundID(backgrounds, out SceneBackgroundsData.BackgroundID id) && id.Equals(backgroundID);
    }

    /// <summary>
    /// Cancels any pending switch, then fades the current background out toward index 0 at the
    /// given speed and pushes its id so RestoreBackground can bring it back. A static id with value
    /// 0 is left showing and is not pushed.
    /// </summary>
    public static void HideBackground(SceneBackgroundsData backgrounds, float hideSpeed)
    {
        if (backgrounds == null)
        {
            return;
        }

        StopLoading(backgrounds);

        if (!TryGetActiveBackgroundID(backgrounds, out SceneBackgroundsData.BackgroundID id))
        {
            return;
        }

        if (id.IsDynamic || id.Value != 0)
        {
            // The speed is set before switching so the outgoing record carries it into the
            // fade-out. For example, hideSpeed 2 makes the fade-out take half of fadeOutDuration.
            SetActiveBackgroundTimeScale(backgrounds, hideSpeed);
            ChangeActiveBackground(backgrounds, 0);

            backgrounds.hiddenBackgroundIDs.Push(id);
        }
    }

    /// <summary>
    /// Pops the most recently hidden id. If that id is already active, the id is discarded and
    /// nothing changes.
    /// </summary>
    public static void RestoreBackground(SceneBackgroundsData backgrounds, float speed)
    {
        if (backgrounds == null)
        {
            return;
        }

        if (!backgrounds.hiddenBackgroundIDs.TryPop(out SceneBackgroundsData.BackgroundID id))
        {
            return;
        }

        if (IsActiveBackground(backgrounds, id))
        {
            return;
        }

        bool successful;

        if (id.IsDynamic)
        {
            successful = TryLoadOldDynamicBackground(backgrounds, id);
        }
        else
        {
            // A static id is shown by its list index when the prefab is in the list; otherwise a
            // new instance of the prefab is spawned.
            int index = backgrounds.backgrounds.IndexOf(backgrounds.idToPrefab[id]);
            if (index >= 0)
            {
                ChangeActiveBackground(backgrounds, index);
            }
            else
            {
                ChangeActiveBackground(backgrounds, backgrounds.idToPrefab[id]);
            }
            successful = true;
        }

        if (successful)
        {
            SetActiveBackgroundTimeScale(backgrounds, speed);
        }
    }

    /// <summary>
    /// Loads an outfit background by id asynchronously, then puts it on and reports success or
    /// failure to the native side. An empty id is reported as a failure immediately.
    /// </summary>
    public static async Task LoadAndPutOnBackground(string id, SceneBackgroundsData backgroundsData, bool immediate = false)
    {
        if (string.IsNullOrEmpty(id))
        {
            Debug.LogError("Unity: background with empty id");
            WardrobeNativeApi.SendOutfitBackgroundLoadingFailed(id);
            return;
        }

        IdToAssetStorage storage = backgroundsData.assetStorage;

        // The scene is captured before the await so the code can tell afterwards whether the
        // owning scene has gone. In that case the result is dropped without any report.
        Scene scene = backgroundsData.gameObject.scene;

        OutfitBackground background = await IdToAssetStorage.LoadAsset<OutfitBackground>(id, storage);

        if (!scene.IsValid())
        {
            return;
        }

        if (background != null)
        {
            PutOnBackground(backgroundsData, background, immediate);
            WardrobeNativeApi.SendOutfitBackgroundChanged(id);
        }
        else
        {
            WardrobeNativeApi.SendOutfitBackgroundLoadingFailed(id);
        }
    }

    /// <summary>
    /// A null background leaves whatever is worn unchanged. Otherwise the previously worn one is
    /// taken off first, and the id of the new instance is kept so TakeOffBackground can tell
    /// whether it is still showing.
    /// </summary>
    public static void PutOnBackground(SceneBackgroundsData backgroundsData, OutfitBackground outfitBackground, bool immediate = false)
    {
        if (outfitBackground.background == null)
        {
            return;
        }

        DressedOutfitBackground dressedBackground = backgroundsData.dressedOutfitBackground;
        if (dressedBackground != null)
        {
            TakeOffBackground(backgroundsData);
        }

        dressedBackground = new DressedOutfitBackground(outfitBackground);

        if (outfitBackground.background)
        {
            dressedBackground.backgroundID = ChangeActiveBackground(backgroundsData, outfitBackground.background, immediate);
        }

        backgroundsData.dressedOutfitBackground = dressedBackground;
    }

    /// <summary>
    /// Switches back to index 0 only if the worn background is still the active one. Either way the
    /// worn record is forgotten.
    /// </summary>
    public static void TakeOffBackground(SceneBackgroundsData backgroundsData)
    {
        DressedOutfitBackground clothItem = backgroundsData.dressedOutfitBackground;

        if (backgroundsData != null && clothItem != null && clothItem.backgroundID is { } backgroundID
            && TryGetActiveBackgroundID(backgroundsData, out SceneBackgroundsData.BackgroundID id)
            && id.Equals(backgroundID))
        {
            ChangeActiveBackground(backgroundsData, 0);
        }

        backgroundsData.dressedOutfitBackground = null;
    }

    /// <summary>
    /// Refreshes and re-enables only scene-resident static backgrounds; dynamic and prefab-spawned
    /// ones are left as they are. The record is passed with `in` to avoid copying it.
    /// </summary>
    internal static void ActiveBackgroudnStaff(in SceneBackgroundsData.BackgroundData backgroundData, SceneBackgroundsData backgrounds)
    {
        if (!backgroundData.id.IsDynamic 
            && !NeedToBeInstantiated(backgrounds, backgroundData.id))
        {
            backgroundData.component.UpdateBackground(backgroundData.fadeValue, backgroundData.timeAlive, backgrounds.reviewModeData);
            backgroundData.component.gameObject.SetActive(true);
        }
    }
}
