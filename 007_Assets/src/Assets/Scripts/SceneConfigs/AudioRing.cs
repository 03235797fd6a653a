using System;

/// <summary>
/// Cursor arithmetic of a ring buffer played by a looping clip: writes follow the playhead with a lead,
/// never overrun unplayed audio, and played regions are cleared back to silence.
/// </summary>
public static class AudioRing
{
    public static void Reset(AudioRingState s, int length, int leadSamples)
    {
        s.length = length;
        s.leadSamples = leadSamples;
        s.playhead = 0;
        s.lastTimeSamples = 0;
        s.writeEnd = 0;
        s.silencedEnd = 0;
    }

    /// <summary>Advances the unwrapped playhead to the clip's timeSamples, counting a wrap when it went back.</summary>
    public static void TrackPlayhead(AudioRingState s, int timeSamples)
    {
        int delta = timeSamples - s.lastTimeSamples;
        if (delta < 0)
        {
            delta += s.length;
        }
        s.playhead += delta;
        s.lastTimeSamples = timeSamples;
    }

    /// <summary>The played region not yet cleared, without touching cells that hold unplayed audio.</summary>
    public static void SilenceRange(AudioRingState s, out long cursor, out int count)
    {
        cursor = Math.Max(s.silencedEnd, Math.Max(s.writeEnd, s.playhead) - s.length);
        count = (int)Math.Max(0, s.playhead - cursor);
    }

    public static void CommitSilence(AudioRingState s, long cursor, int count)
    {
        s.silencedEnd = Math.Max(s.silencedEnd, cursor + count);
    }

    /// <summary>Forgets the audio written ahead of the playhead.</summary>
    public static void DropUnplayed(AudioRingState s)
    {
        s.writeEnd = Math.Min(s.writeEnd, s.playhead);
    }

    public static int UnplayedSamples(AudioRingState s)
    {
        return (int)Math.Max(0, s.writeEnd - s.playhead);
    }

    /// <summary>Samples that can be written from <see cref="WriteStart"/> before unplayed audio is overrun.</summary>
    public static int Capacity(AudioRingState s)
    {
        return (int)Math.Max(0, s.playhead + s.length - WriteStart(s));
    }

    public static long WriteStart(AudioRingState s)
    {
        return Math.Max(s.writeEnd, s.playhead + s.leadSamples);
    }

    public static void CommitWrite(AudioRingState s, long cursor, int count)
    {
        s.writeEnd = cursor + count;
    }
}
