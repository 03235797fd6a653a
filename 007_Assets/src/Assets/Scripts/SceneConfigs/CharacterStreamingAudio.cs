using System;
using NAudio.Dsp;
using Unity.Collections;
using UnityEngine;

/// <summary>
/// A looping silent AudioClip whose samples are rewritten with incoming AI
/// speech while it plays. The clip has 8 s of capacity and timeSamples wraps
/// at it, so writes go into a ring that follows the playhead with a 50 ms
/// lead. PCM that does not fit yet is queued as pending and written on later
/// ticks; played-out regions are cleared back to silence.
/// </summary>
public class CharacterStreamingAudio
{
    private const float RingSec = 8f;
    private const float LeadSec = 0.05f;

    private readonly AudioRingState ring = new AudioRingState();

    private AudioSource audioSource;
    private AudioClip clip;
    private int sampleRate;

    private float[] silence;
    private float[] pending = new float[0];
    private int pendingCount;
    private bool playing;

    public void InitAndPlay(AudioSource audioSource, NativeArray<float> audioSamples, int sampleRate)
    {
        Debug.Log($"Unity: CharacterStreamingAudio init sampleRate {sampleRate}, audioSamplesLength: {audioSamples.Length}");
        this.audioSource = audioSource;

        audioSource.Stop(); // So render thread finishes reading this sample data.
        PrepareSilentClip(sampleRate);

        // The ring spans the whole clip with a 50 ms lead on the playhead.
        AudioRing.Reset(ring, clip.samples, (int)(sampleRate * LeadSec));
        // Any PCM still pending from the previous utterance is discarded.
        pendingCount = 0;

        Write(audioSamples.AsReadOnlySpan());
        audioSource.clip = clip;
        audioSource.loop = true;
        audioSource.Play();
        playing = true;
    }

    /// <summary>Queues generated PCM for playback, dropping it while not playing.</summary>
    public void AppendSamples(NativeArray<float> audioSamples)
    {
        if (!playing) return;
        // The playhead is tracked before writing so capacity reflects what has already played.
        AudioRing.TrackPlayhead(ring, audioSource.timeSamples);
        Write(audioSamples.AsReadOnlySpan());
    }

    public void Tick()
    {
        if (!playing) return;
        AudioRing.TrackPlayhead(ring, audioSource.timeSamples);
        WritePending();

        // Keep the remainder of the ring cleared.
        AudioRing.SilenceRange(ring, out long cursor, out int remaining);
        // A zero or negative remainder means nothing is left to clear this tick.
        if (remaining <= 0) return;
        WriteToClip(cursor, silence.AsSpan(0, remaining));
        AudioRing.CommitSilence(ring, cursor, remaining);
    }

    public void Stop()
    {
        playing = false;
        pendingCount = 0;
        AudioRing.DropUnplayed(ring);
        if (audioSource != null)
        {
            audioSource.Stop();
        }
    }

    /// <summary>True once nothing is queued or written ahead of the playhead.</summary>
    public bool IsFinished()
    {
        return pendingCount == 0 && AudioRing.UnplayedSamples(ring) == 0;
    }

    /// <summary>Estimated seconds of audio remaining ahead in the ring.</summary>
    public float RemainingSec => sampleRate > 0
        ? (float)(AudioRing.UnplayedSamples(ring) + pendingCount) / sampleRate
        : 0f;

    /// <summary>Caches the silent looping clip, recreated only on sample rate change.</summary>
    private void PrepareSilentClip(int sampleRate)
    {
        if (clip == null || this.sampleRate != sampleRate)
        {
            if (clip != null)
            {
                UnityEngine.Object.Destroy(clip);
            }

            this.sampleRate = sampleRate;
            // Mono; silence spans the whole clip and also serves as the source for Tick's
            // clearing.
            int samples = (int)(sampleRate * RingSec);
            clip = AudioClip.Create("AISpeech", samples, 1, sampleRate, false);
            silence = new float[samples];
        }

        // Runs on every init, so a reused clip starts fully silent as well.
        clip.SetData(silence, 0);
    }

    private void Write(ReadOnlySpan<float> samples)
    {
        // Once anything is pending, new samples queue behind it so playback order is kept.
        if (pendingCount > 0)
        {
            AddPending(samples);
            WritePending();
            return;
        }

        int capacity = AudioRing.Capacity(ring);
        int written = Math.Min(samples.Length, capacity);
        WriteNext(samples.Slice(0, written));
        AddPending(samples.Slice(written));
    }

    private void WritePending()
    {
        if (pendingCount == 0)
        {
            return;
        }
        int capacity = AudioRing.Capacity(ring);
        int written = Math.Min(pendingCount, capacity);
        if (written == 0)
        {
            return; // Ring still full of unplayed audio.
        }

        WriteNext(pending.AsSpan(0, written));
        // The unwritten tail moves to the front of pending, which is always contiguous from index
        // 0.
        Array.Copy(pending, written, pending, 0, pendingCount - written);
        pendingCount -= written;
    }

    private void AddPending(ReadOnlySpan<float> samples)
    {
        if (samples.Length == 0)
        {
            return;
        }
        if (pendingCount + samples.Length > pending.Length)
        {
            // Grows to at least double and never shrinks.
            Array.Resize(ref pending, Math.Max(pendingCount + samples.Length, pending.Length * 2));
        }
        samples.CopyTo(pending.AsSpan(pendingCount));
        pendingCount += samples.Length;
    }

    /// <summary>Writes up to one ring's worth of samples at the write cursor.</summary>
    private void WriteNext(ReadOnlySpan<float> samples)
    {
        if (samples.Length == 0)
        {
            return;
        }

        long cursor = AudioRing.WriteStart(ring);
        WriteToClip(cursor, samples);
        AudioRing.CommitWrite(ring, cursor, samples.Length);
    }

    /// <summary>
    /// Copies samples into the clip at a cursor, splitting the copy at the
    /// ring boundary.
    /// </summary>
    private void WriteToClip(long start, ReadOnlySpan<float> samples)
    {
        // Cursors are absolute sample positions; e.g. length 192000 and cursor 380000 give offset
        // 188000, so a 6000-sample write puts 4000 there and 2000 at 0.
        int offset = (int)(start % ring.length);
        int first = Math.Min(samples.Length, ring.length - offset);
        clip.SetData(samples.Slice(0, first), offset);
        if (first < samples.Length)
        {
            clip.SetData(samples.Slice(first), 0);
        }
    }
}
