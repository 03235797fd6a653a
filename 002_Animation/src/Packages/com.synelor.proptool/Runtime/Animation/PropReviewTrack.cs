/*
 * Records per-frame poses of a set of prop transforms into a fixed-capacity ring buffer of
 * half-precision values, and reads them back with interpolation at fractional frames. Record
 * routes each sample. Inactive frames write a zeroed header. The first active sample fixes
 * per-transform constant positions and scales. A later sample that moves away from those constants
 * switches that channel on and triggers Relayout, which rewrites the buffer with a wider stride.
 * SlotForFrame picks the slot, either appending or overwriting the newest, and WriteSample packs
 * values at offsets computed by Layout. Sample binary-searches for the frame, ReadSample unpacks
 * it, and InterpolateTowards blends toward the next active sample.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using Unity.Mathematics;
using System;

// Per-frame capture of prop transforms. Positions and scales that never
// diverge from their first recorded value are kept as constants and omitted
// from the sample payload.

/// <summary>
/// Per-frame prop transform values.
/// </summary>
public class PropReviewSample
{
    /// <summary>
    /// When false, ReadSample leaves alpha and the arrays untouched, so they keep whatever the
    /// previous read wrote.
    /// </summary>
    public bool active;
    public float alpha;
    public Vector3[] positions;
    public Quaternion[] rotations;
    public Vector3[] scales;

    /// <summary>
    /// Arrays are indexed by transform and need at least the track's transformCount entries,
    /// because Record and Sample index them up to that count.
    /// </summary>
    public PropReviewSample(int transformCount)
    {
        positions = new Vector3[transformCount];
        rotations = new Quaternion[transformCount];
        scales = new Vector3[transformCount];
    }
}

/// <summary>
/// Ring buffer storing active header, alpha, and per-transform rotation
/// plus optional position/scale channels.
/// </summary>
public class PropReviewTrack
{
    // Per-sample layout:
    // [0] active header (0 or 1)
    // [1] alpha; ignored when inactive
    // then per transform: qx, qy, qz, qw
    // followed, if that transform's position is tracked, by px, py, pz
    // followed, if that transform's scale is tracked, by sx, sy, sz

    public int capacity;
    public int transformCount;
    /// <summary>
    /// Number of half values per sample, set by Layout as 2 plus 4 per transform plus 3 for each
    /// tracked position or scale.
    /// </summary>
    public int stride;
    public half[] samples;

    // Ring-buffer storage: samples[slot * stride ...], frames[slot] holds the frame.
    public int[] frames;
    /// <summary>
    /// Number of valid samples, capped at capacity; logical index 0 is the oldest and sits count
    /// slots behind head.
    /// </summary>
    public int count;
    public int head; // next slot to write

    /// <summary>
    /// Set by the first active sample recorded; until then no channel can become tracked.
    /// </summary>
    public bool hasConstants;
    /// <summary>
    /// Tracking only ever turns on. Once set, that channel is stored per sample instead of being
    /// read from the constant arrays.
    /// </summary>
    public bool[] positionTracked;
    public bool[] scaleTracked;
    public Vector3[] constantPositions;
    public Vector3[] constantScales;
    /// <summary>
    /// Offsets are relative to a sample's start. A -1 in positionOffsets or scaleOffsets marks the
    /// channel untracked, and ReadSample substitutes the constant.
    /// </summary>
    public int[] rotationOffsets;
    public int[] positionOffsets;
    public int[] scaleOffsets;
}

/// <summary>Prop track construction and per-frame sampling.</summary>
public static class PropReviewTrackUtil
{
    public const int HEADER_LENGTH = 2; // active header + alpha
    public const int ROTATION_LENGTH = 4;
    public const int VECTOR_LENGTH = 3;

    // Position/scale splitting compares against this capture epsilon.
    const float CHANNEL_EPSILON = 1e-5f;

    /// <summary>
    /// Capacity must be positive because every slot computation takes a modulo by it. No channel is
    /// tracked yet, so the initial stride is 2 + 4 * transformCount, for example 14 for three
    /// transforms.
    /// </summary>
    public static PropReviewTrack Create(int transformCount, int capacity)
    {
        var track = new PropReviewTrack
        {
            capacity = capacity,
            transformCount = transformCount,
            frames = new int[capacity],
            positionTracked = new bool[transformCount],
            scaleTracked = new bool[transformCount],
            constantPositions = new Vector3[transformCount],
            constantScales = new Vector3[transformCount],
            rotationOffsets = new int[transformCount],
            positionOffsets = new int[transformCount],
            scaleOffsets = new int[transformCount],
        };
        // Layout sets the stride, which the samples allocation below depends on.
        Layout(track);
        track.samples = new half[capacity * track.stride];
        return track;
    }

    /// <summary>
    /// A frame at or before the newest recorded frame overwrites the newest sample in place instead
    /// of appending.
    /// </summary>
    public static void Record(PropReviewTrack track, int frame, PropReviewSample sample)
    {
        if (!sample.active)
        {
            // Inactive frames only store a zero header.
            RecordHidden(track, frame);
            return;
        }

        // The first active sample only fixes the constants; with every channel untracked, its
        // positions and scales are reproduced from those constants on read.
        if (!track.hasConstants)
        {
            CaptureConstants(track, sample);
        }
        else
        {
            // Any relayout happens before the slot is chosen, so the current sample is written
            // with the widened stride.
            TrackChangedChannels(track, sample);
        }

        int slot = SlotForFrame(track, frame);
        WriteSample(track, slot, sample);
    }

    /// <summary>
    /// Returns false when nothing is recorded or the frame precedes the oldest kept sample. Frames
    /// past the newest return that sample unchanged.
    /// </summary>
    public static bool Sample(PropReviewTrack track, float frame, PropReviewSample result)
    {
        if (track == null || track.count == 0)
        {
            return false;
        }

        int firstSlot = Slot(track, 0);
        if (frame < track.frames[firstSlot])
        {
            return false;
        }

        int leftIndex = FindLastIndexAtOrBefore(track, frame);
        int leftSlot = Slot(track, leftIndex);
        ReadSample(track, leftSlot, result);

        // Hidden samples must not interpolate towards their stored values, or
        // channels are revealed before the header becomes active.
        if (!result.active || leftIndex + 1 >= track.count)
        {
            return true;
        }

        int nextSlot = Slot(track, leftIndex + 1);
        // An active sample followed by a hidden one holds its pose until the hidden frame rather
        // than blending toward it.
        if (!ReadActive(track, nextSlot))
        {
            return true;
        }

        int frameLeft = track.frames[leftSlot];
        int frameRight = track.frames[nextSlot];
        // Guards the division below against a zero or negative frame span.
        if (frameRight <= frameLeft)
        {
            return true;
        }

        // frame is a float, so this is float division; for example left 10, right 14 and query
        // 11.0 give t = 0.25.
        float t = Mathf.Clamp01((frame - frameLeft) / (frameRight - frameLeft));
        if (t <= 0f)
        {
            return true;
        }

        InterpolateTowards(track, nextSlot, t, result);
        return true;
    }

    /// <summary>
    /// Consecutive hidden frames collapse into one entry at the first hidden frame. Only the header
    /// and alpha are written; the rest of the slot keeps its earlier values, which ReadSample skips
    /// because the header is zero.
    /// </summary>
    static void RecordHidden(PropReviewTrack track, int frame)
    {
        if (track.count > 0)
        {
            int lastSlot = Slot(track, track.count - 1);
            if (!ReadActive(track, lastSlot))
            {
                // Already in the hidden block; the slot is already zeroed.
                return;
            }
        }

        // If the newest sample is active and at or after this frame, SlotForFrame returns its
        // slot, and that sample is turned hidden in place.
        int slot = SlotForFrame(track, frame);
        int sampleStart = slot * track.stride;
        track.samples[sampleStart] = half.zero;
        track.samples[sampleStart + 1] = half.zero;
    }

    static void CaptureConstants(PropReviewTrack track, PropReviewSample sample)
    {
        for (int i = 0; i < track.transformCount; i++)
        {
            track.constantPositions[i] = sample.positions[i];
            track.constantScales[i] = sample.scales[i];
        }
        track.hasConstants = true;
    }

    /// <summary>
    /// Compares the float input against the first active sample's values per component, before half
    /// rounding. For example, a y of 1.00002 against 1.0 differs by 2e-5 and starts tracking.
    /// </summary>
    static void TrackChangedChannels(PropReviewTrack track, PropReviewSample sample)
    {
        bool changed = false;
        for (int i = 0; i < track.transformCount; i++)
        {
            if (!track.positionTracked[i] && Differs(sample.positions[i], track.constantPositions[i]))
            {
                track.positionTracked[i] = true;
                changed = true;
            }
            if (!track.scaleTracked[i] && Differs(sample.scales[i], track.constantScales[i]))
            {
                track.scaleTracked[i] = true;
                changed = true;
            }
        }
        // One relayout covers every channel that switched on in this sample.
        if (changed)
        {
            Relayout(track);
        }
    }

    static bool Differs(Vector3 a, Vector3 b)
    {
        return Mathf.Abs(a.x - b.x) > CHANNEL_EPSILON
            || Mathf.Abs(a.y - b.y) > CHANNEL_EPSILON
            || Mathf.Abs(a.z - b.z) > CHANNEL_EPSILON;
    }

    /// <summary>
    /// Each transform gets 4 rotation values, then 3 position values if tracked, then 3 scale
    /// values if tracked. With two transforms where only the second position is tracked, rotation
    /// offsets are 2 and 6, position offsets -1 and 10, scale offsets both -1, and stride is 13.
    /// </summary>
    static void Layout(PropReviewTrack track)
    {
        int offset = HEADER_LENGTH;
        for (int i = 0; i < track.transformCount; i++)
        {
            track.rotationOffsets[i] = offset;
            offset += ROTATION_LENGTH;
            if (track.positionTracked[i])
            {
                track.positionOffsets[i] = offset;
                offset += VECTOR_LENGTH;
            }
            else
            {
                track.positionOffsets[i] = -1;
            }
            if (track.scaleTracked[i])
            {
                track.scaleOffsets[i] = offset;
                offset += VECTOR_LENGTH;
            }
            else
            {
                track.scaleOffsets[i] = -1;
            }
        }
        track.stride = offset;
    }

    /// <summary>
    /// Offset arrays are cloned because Layout overwrites them in place, while the old samples and
    /// frames arrays are held by reference and replaced at the end. Samples are copied oldest first
    /// into slots 0 to count-1, which unwraps the ring.
    /// </summary>
    static void Relayout(PropReviewTrack track)
    {
        var oldSamples = track.samples;
        int oldStride = track.stride;
        var oldFrames = track.frames;
        var oldRotationOffsets = (int[])track.rotationOffsets.Clone();
        var oldPositionOffsets = (int[])track.positionOffsets.Clone();
        var oldScaleOffsets = (int[])track.scaleOffsets.Clone();
        int oldHead = track.head;
        int oldCount = track.count;

        Layout(track);
        var newSamples = new half[track.capacity * track.stride];
        var newFrames = new int[track.capacity];

        for (int i = 0; i < oldCount; i++)
        {
            // Same mapping as Slot, using the saved head and count.
            int oldSlot = (oldHead - oldCount + i + track.capacity) % track.capacity;
            int oldBase = oldSlot * oldStride;
            int newBase = i * track.stride;
            newFrames[i] = oldFrames[oldSlot];

            // Header and alpha keep positions 0 and 1 in every layout.
            newSamples[newBase] = oldSamples[oldBase];
            newSamples[newBase + 1] = oldSamples[oldBase + 1];

            for (int t = 0; t < track.transformCount; t++)
            {
                for (int r = 0; r < ROTATION_LENGTH; r++)
                {
                    newSamples[newBase + track.rotationOffsets[t] + r] = oldSamples[oldBase + oldRotationOffsets[t] + r];
                }

                // A newly tracked channel has no stored history, so earlier samples, hidden ones
                // included, are filled with the constant they matched.
                CopyOrFillVector(oldSamples, oldBase + oldPositionOffsets[t], oldPositionOffsets[t] >= 0,
                    newSamples, newBase + track.positionOffsets[t], track.positionOffsets[t] >= 0,
                    track.constantPositions[t]);

                CopyOrFillVector(oldSamples, oldBase + oldScaleOffsets[t], oldScaleOffsets[t] >= 0,
                    newSamples, newBase + track.scaleOffsets[t], track.scaleOffsets[t] >= 0,
                    track.constantScales[t]);
            }
        }

        track.samples = newSamples;
        track.frames = newFrames;
        // When the buffer was full, count equals capacity and head wraps to 0, so the next append
        // overwrites the oldest sample.
        track.head = oldCount % track.capacity;
    }

    /// <summary>
    /// An untracked destination has no room in the new layout, so nothing is written. srcIndex is
    /// read only when the source was tracked, since its offset is -1 otherwise.
    /// </summary>
    static void CopyOrFillVector(
        half[] src, int srcIndex, bool srcTracked,
        half[] dst, int dstIndex, bool dstTracked,
        Vector3 constant)
    {
        if (!dstTracked) return;
        if (srcTracked)
        {
            dst[dstIndex] = src[srcIndex];
            dst[dstIndex + 1] = src[srcIndex + 1];
            dst[dstIndex + 2] = src[srcIndex + 2];
        }
        else
        {
            WriteVector(dst, dstIndex, constant);
        }
    }

    /// <summary>
    /// Index 0 is the oldest sample; with capacity 8, head 2 and count 5, index 0 maps to slot 5
    /// and index 4 to slot 1. Adding capacity keeps the operand non-negative before the modulo.
    /// </summary>
    static int Slot(PropReviewTrack track, int index)
    {
        return (track.head - track.count + index + track.capacity) % track.capacity;
    }

    /// <summary>
    /// Appends at head only for a frame later than the newest, overwriting the oldest sample once
    /// count reaches capacity. When the newest slot is reused, its stored frame number is left as
    /// it was.
    /// </summary>
    static int SlotForFrame(PropReviewTrack track, int frame)
    {
        if (track.count > 0)
        {
            int lastSlot = Slot(track, track.count - 1);
            if (track.frames[lastSlot] >= frame)
            {
                return lastSlot;
            }
        }

        int slot = track.head;
        track.frames[slot] = frame;
        track.head = (track.head + 1) % track.capacity;
        if (track.count < track.capacity)
        {
            track.count++;
        }
        return slot;
    }

    /// <summary>
    /// Binary search over logical indices, along which frames ascend. mid rounds up so that lo =
    /// mid always narrows the range. It assumes count &gt; 0 and returns 0 when no frame is at or
    /// before the query, a case Sample excludes beforehand.
    /// </summary>
    static int FindLastIndexAtOrBefore(PropReviewTrack track, float frame)
    {
        int lo = 0;
        int hi = track.count - 1;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            int slot = Slot(track, mid);
            if (track.frames[slot] <= frame)
            {
                lo = mid;
            }
            else
            {
                hi = mid - 1;
            }
        }
        return lo;
    }

    /// <summary>
    /// The header is stored as exactly 0 or 1, so 0.5 separates them.
    /// </summary>
    static bool ReadActive(PropReviewTrack track, int slot)
    {
        return track.samples[slot * track.stride] > 0.5f;
    }

    /// <summary>
    /// Writes only the channels present in the current layout; untracked positions and scales come
    /// back from the constants. Values are stored as half, which keeps about three significant
    /// decimal digits.
    /// </summary>
    static void WriteSample(PropReviewTrack track, int slot, PropReviewSample sample)
    {
        int sampleStart = slot * track.stride;
        var samples = track.samples;
        samples[sampleStart] = (half)1f;
        samples[sampleStart + 1] = (half)sample.alpha;

        for (int i = 0; i < track.transformCount; i++)
        {
            Quaternion rotation = sample.rotations[i];
            int rotationIndex = sampleStart + track.rotationOffsets[i];
            samples[rotationIndex] = (half)rotation.x;
            samples[rotationIndex + 1] = (half)rotation.y;
            samples[rotationIndex + 2] = (half)rotation.z;
            samples[rotationIndex + 3] = (half)rotation.w;

            if (track.positionOffsets[i] >= 0)
            {
                WriteVector(samples, sampleStart + track.positionOffsets[i], sample.positions[i]);
            }
            if (track.scaleOffsets[i] >= 0)
            {
                WriteVector(samples, sampleStart + track.scaleOffsets[i], sample.scales[i]);
            }
        }
    }

    /// <summary>
    /// For a hidden sample only active is set; alpha and the arrays keep their previous contents.
    /// </summary>
    static void ReadSample(PropReviewTrack track, int slot, PropReviewSample result)
    {
        int sampleStart = slot * track.stride;
        var samples = track.samples;
        result.active = (float)samples[sampleStart] > 0.5f;
        if (!result.active)
        {
            return;
        }

        result.alpha = (float)samples[sampleStart + 1];
        for (int i = 0; i < track.transformCount; i++)
        {
            result.rotations[i] = ReadRotation(samples, sampleStart + track.rotationOffsets[i]);
            result.positions[i] = track.positionOffsets[i] >= 0
                ? ReadVector(samples, sampleStart + track.positionOffsets[i])
                : track.constantPositions[i];
            result.scales[i] = track.scaleOffsets[i] >= 0
                ? ReadVector(samples, sampleStart + track.scaleOffsets[i])
                : track.constantScales[i];
        }
    }

    /// <summary>
    /// Expects result to already hold the left sample from ReadSample. Untracked positions and
    /// scales keep their constants, since both ends share them.
    /// </summary>
    static void InterpolateTowards(PropReviewTrack track, int nextSlot, float t, PropReviewSample result)
    {
        int nextStart = nextSlot * track.stride;
        var samples = track.samples;
        result.alpha = Mathf.Lerp(result.alpha, (float)samples[nextStart + 1], t);

        for (int i = 0; i < track.transformCount; i++)
        {
            Quaternion nextRotation = ReadRotation(samples, nextStart + track.rotationOffsets[i]);
            result.rotations[i] = Quaternion.Slerp(result.rotations[i], nextRotation, t);

            if (track.positionOffsets[i] >= 0)
            {
                Vector3 nextPosition = ReadVector(samples, nextStart + track.positionOffsets[i]);
                result.positions[i] = Vector3.Lerp(result.positions[i], nextPosition, t);
            }
            if (track.scaleOffsets[i] >= 0)
            {
                Vector3 nextScale = ReadVector(samples, nextStart + track.scaleOffsets[i]);
                result.scales[i] = Vector3.Lerp(result.scales[i], nextScale, t);
            }
        }
    }

    static void WriteVector(half[] samples, int index, Vector3 v)
    {
        samples[index] = (half)v.x;
        samples[index + 1] = (half)v.y;
        samples[index + 2] = (half)v.z;
    }

    static Vector3 ReadVector(half[] samples, int index)
    {
        return new Vector3((float)samples[index], (float)samples[index + 1], (float)samples[index + 2]);
    }

    /// <summary>
    /// Normalizing restores the unit length lost when the components were rounded to half.
    /// </summary>
    static Quaternion ReadRotation(half[] samples, int index)
    {
        var q = new Quaternion((float)samples[index], (float)samples[index + 1], (float)samples[index + 2], (float)samples[index + 3]);
        return Quaternion.Normalize(q);
    }
}
