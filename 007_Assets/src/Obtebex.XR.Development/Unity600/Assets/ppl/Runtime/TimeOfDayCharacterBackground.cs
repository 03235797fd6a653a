using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One slot (hour) in a <see cref="TimeOfDayCharacterBackground"/> sequence. Associates a
/// start hour with a background prefab that will be shown from that hour until the next
/// slot's start hour.
/// </summary>
[Serializable]
public class TimeOfDaySlot
{
    /// <summary>
    /// Hour (0-23) at which this slot becomes active.
    /// </summary>
    [Range(0, 23)]
    public int startHour;

    /// <summary>
    /// Background prefab to show for this hour.
    /// </summary>
    public StaticCharacterBackground background;
}

/// <summary>
/// Background whose content cycles through a set of time-of-day variants based on the wall
/// clock hour. When the hour rolls over, the background of the new slot is activated and
/// crossfaded in over crossfadeDuration while the previous one fades out.
/// </summary>
public sealed class TimeOfDayCharacterBackground : CharacterBackgroundBase
{
    /// <summary>
    /// Hour-to-background-prefab mapping. The active slot is the one with the largest
    /// startHour that is less than or equal to the current hour of the day.
    /// </summary>
    public TimeOfDaySlot[] slots;

    /// <summary>
    /// Hour of the day currently used to pick the active slot.
    /// </summary>
    [Range(0, 23)]
    public int currentHour;

    /// <summary>
    /// Length of the crossfade, in seconds, applied when the hour rolls over from one
    /// slot to the next. Independent of the per-background timing structures because the
    /// crossfade happens between two already-loaded backgrounds.
    /// </summary>
    [Min(0.01f)]
    public float crossfadeDuration = 1.0f;

    /// <summary>
    /// Hours recorded per frame outside of review playback, so review playback can
    /// show the hour that was effective at the replayed frame. Entries older than the
    /// playback buffer are trimmed.
    /// </summary>
    public readonly List<HourTimestamp> hourTimestamps = new List<HourTimestamp>();

    /// <summary>
    /// Active slot index. -1 until Awake runs.
    /// </summary>
    private int activeSlotIndex = -1;

    /// <summary>
    /// When >= 0, specifies the slot index we are crossfading from. When -1, no crossfade
    /// is in progress.
    /// </summary>
    private int previousSlotIndex = -1;

    /// <summary>
    /// 0 at the moment a crossfade starts, 1 when the previous slot has fully faded out
    /// and the active slot has fully faded in.
    /// </summary>
    private float crossfadeProgress = 1f;

    /// <inheritdoc cref="MonoBehaviour"/>
    private void Awake()
    {
        // With no slots activeSlotIndex stays -1. UpdateBackground and GetSharedLightState check
        // for this.
        if (slots == null || slots.Length == 0)
        {
            Debug.LogError("TimeOfDayCharacterBackground: no slots configured.", this);
            return;
        }
        // Sorted in place so GetSlotIndexForHour can scan from the end. This reorders the
        // serialized array at runtime.
        System.Array.Sort(slots, (a, b) => a.startHour.CompareTo(b.startHour));
        currentHour = System.DateTime.Now.Hour;
        
        // Every slot is hidden first so exactly one is visible afterwards.
        for (int index = 0; index < slots.Length; index++)
        {
            if (slots[index].background != null)
            {
                slots[index].background.gameObject.SetActive(false);
            }
        }

        // With slots at 6 and 18, hour 10 picks slot 6, and hour 3 wraps to slot 18.
        activeSlotIndex = GetSlotIndexForHour(currentHour);
        crossfadeProgress = 1f;
        previousSlotIndex = -1;
        if (slots[activeSlotIndex].background != null)
        {
            slots[activeSlotIndex].background.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Returns the index of the slot whose background should be visible at the given hour.
    /// The active slot is the one with the largest <c>startHour</c> that is less than or
    /// equal to the supplied hour; if no slot matches (i.e. the hour is before the first
    /// slot), the last slot (largest startHour, e.g. a wrap-around slot covering
    /// post-midnight hours) is returned.
    /// </summary>
    private int GetSlotIndexForHour(int hour)
    {
        var slot = slots.Length - 1;
        for (var index = slots.Length - 1; index >= 0; index--)
        {
            if (slots[index].startHour <= hour)
            {
                slot = index;
                break;
            }
        }
        return slot;
    }
    
    /// <summary>
    /// The hour in effect from frame onwards, until the next entry.
    /// </summary>
    public struct HourTimestamp
    {
        public int frame;
        public int hour;
    }

    /// <inheritdoc/>
    public override void UpdateBackground(float fadeValue, float timeAlive, ReviewModeData reviewModeData)
    {
        if (slots == null || slots.Length == 0)
        {
            return;
        }
        
        if (reviewModeData.reviewAnimationMode)
        {
            // Actual date is tied to the frame of the animation file
            currentHour = HourAtReviewFrame(hourTimestamps, reviewModeData.currentReviewFrameIndex);
        }
        else
        {
            currentHour = System.DateTime.Now.Hour;
            // With last frame 1000 and capacity 300, the cutoff is 700.
            var cut = reviewModeData.lastReviewFrameNumber - CharacterAnimationData.PLAYBACK_BUFFER_FRAME_CAPACITY;
            TrackHour(hourTimestamps, currentHour, reviewModeData.lastReviewFrameNumber, cut);
        }
        
        var newActiveIndex = GetSlotIndexForHour(currentHour);
        if (newActiveIndex != activeSlotIndex)
        {
            // An hour change during a crossfade waits. It is picked up on the first frame after
            // the crossfade ends.
            if (previousSlotIndex < 0)
            {
                previousSlotIndex = activeSlotIndex;
                activeSlotIndex = newActiveIndex;
                crossfadeProgress = 0f;
                var incomingSlot = slots[activeSlotIndex];
                if (incomingSlot.background != null)
                {
                    incomingSlot.background.gameObject.SetActive(true);
                }
            }
        }

        if (previousSlotIndex >= 0)
        {
            // crossfadeDuration divides here. [Min] only limits values entered in the Inspector.
            crossfadeProgress += Time.deltaTime / crossfadeDuration;
            // The outgoing slot is hidden and the native side is notified once per crossfade.
            if (crossfadeProgress >= 1f)
            {
                crossfadeProgress = 1f;
                var outgoingSlot = slots[previousSlotIndex];
                if (outgoingSlot.background != null)
                {
                    outgoingSlot.background.gameObject.SetActive(false);
                }
                previousSlotIndex = -1;
                // Notify the native side that the background visuals changed.
                NativeApi.SendBackgroundVisualsChanged();
            }
        }

        var incomingFade = Mathf.Clamp01(crossfadeProgress);
        var activeBackground = slots[activeSlotIndex].background;
        if (activeBackground != null)
        {
            // The parent fade multiplies both sides. At fade 1 and progress 0.25, the active slot
            // gets 0.25 and the outgoing one 0.75.
            activeBackground.UpdateBackground(fadeValue * incomingFade, timeAlive, reviewModeData);
        }

        if (previousSlotIndex >= 0)
        {
            var outgoingBackground = slots[previousSlotIndex].background;
            if (outgoingBackground != null)
            {
                outgoingBackground.UpdateBackground(fadeValue * (1f - incomingFade), timeAlive, reviewModeData);
            }
        }
    }

    /// <inheritdoc/>
    public override bool IsLoaded()
    {
        // The controller treats this background as already loaded; it manages its own slot
        // visibility without going through the state machine.
        return true;
    }

    public override SharedLightState GetSharedLightState(in SharedLightState fallback)
    {
        // Guards against a failed Awake, where activeSlotIndex is -1.
        if (slots == null || activeSlotIndex < 0 || activeSlotIndex >= slots.Length)
        {
            return fallback;
        }

        var active = GetSlotLightState(activeSlotIndex, fallback);
        if (previousSlotIndex < 0)
        {
            return active;
        }

        var previous = GetSlotLightState(previousSlotIndex, fallback);
        // The light follows the same progress as the visual crossfade.
        return SceneBackgroundsSharedLight.Lerp(
            previous,
            active,
            Mathf.Clamp01(crossfadeProgress));
    }

    private static void TrackHour(
        List<HourTimestamp> timestamps,
        int hour,
        int frame,
        int cutoffFrame)
    {

        // Only hour changes are stored, one entry per change.
        if (timestamps.Count == 0 || timestamps[timestamps.Count - 1].hour != hour)
        {
            timestamps.Add(new HourTimestamp { frame = frame, hour = hour });
        }

        // Keeps the entry still in effect at the cutoff. With entries at frames 100 and 500 and
        // cutoff 700, frame 100 is dropped and frame 500 stays.
        while (timestamps.Count > 1 && timestamps[1].frame < cutoffFrame)
        {
            timestamps.RemoveAt(0);
        }
    }

    /// <summary>
    /// Gets the hour effective for reviewFrame.
    /// </summary>
    private static int HourAtReviewFrame(List<HourTimestamp> timestamps, int reviewFrame)
    {
        // Takes the latest entry at or before the frame, otherwise the earliest. The list must
        // hold at least one entry.
        for (var index = timestamps.Count - 1; index >= 0; index--)
        {
            if (timestamps[index].frame <= reviewFrame)
            {
                return timestamps[index].hour;
            }
        }
        return timestamps[0].hour;
    }

    private SharedLightState GetSlotLightState(
        int slotIndex,
        in SharedLightState fallback)
    {
        var slot = slots[slotIndex].background;
        return slot != null ? slot.GetSharedLightState(fallback) : fallback;
    }
}
