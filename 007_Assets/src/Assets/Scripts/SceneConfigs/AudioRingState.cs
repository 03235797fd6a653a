/// <summary>
/// State of a looping clip used as a ring buffer. Cursors are unwrapped sample counts since the
/// ring was reset; a cursor's clip position is cursor % length.
/// </summary>
public class AudioRingState
{
    /// Ring length in samples (the clip's samples).
    public int length;
    /// Samples kept between the playhead and the first write.
    public int leadSamples;
    /// Unwrapped play position.
    public long playhead;
    /// The clip's last timeSamples, to detect wrap-around.
    public int lastTimeSamples;
    /// End of the written audio.
    public long writeEnd;
    /// End of the played region already cleared to silence.
    public long silencedEnd;
}
