/// <summary>
/// Review playback state: mode flags with the previous value for change detection, a pause flag,
/// frame count, index and offset, and local and last-sent progress.
/// </summary>
public class ReviewModeData
{
    public int lastReviewFrameNumber;
    public bool reviewAnimationMode;
    public bool prevReviewAnimationMode;
    public bool reviewAnimationModeJustChanged;
    public bool reviewPlaybackPaused;
    public int reviewFramesCount;
    public int currentReviewFrameIndex;
    public int currentReviewFrameOffset;
    public float reviewPlaybackProgress;
    public float sentReviewPlaybackProgress = -1f;
}
