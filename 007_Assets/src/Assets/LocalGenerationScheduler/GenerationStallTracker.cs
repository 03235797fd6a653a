/// <summary>
/// Tracks playback stalls of the generation pipeline: a stall starts when the playback buffer
/// runs low and nothing could be ordered, and is logged as one entry once the buffer recovers.
/// </summary>
public class GenerationStallTracker {
    public enum Cause {
        None,
        // no audio batch is waiting to be generated
        WaitingForAudio,
        // batches wait, but none is in flight: their generation context is not ready
        WaitingForContext,
        // batches are in flight; inference is slower than playback
        WaitingForInference
    }

    public Cause Current { get; private set; }

    private string speechId;
    private float startTime;
    private int maxNotDispatched;
    private int maxOrdered;
    private int minFramesAhead;
    private float maxDeficitSec;
    private bool speechAudioDone;

    public void Reset() {
        Current = Cause.None;
        speechId = null;
    }

    public static Cause Classify(bool ordered, int notDispatchedCount, int orderedCount) {
        if (ordered)
            return Cause.None;
        if (notDispatchedCount == 0)
            return Cause.WaitingForAudio;
        return orderedCount > 0 ? Cause.WaitingForInference : Cause.WaitingForContext;
    }

    public static void Track(GenerationStallTracker t, Cause c, string speechId, int notDispatched, int ordered,
        int framesAhead, bool speechAudioDone, float deficitSec, float now) {
        if (c == Cause.None) {
            if (t.Current != Cause.None) {
                UnityInferenceLogger.Log($"GenerationStall speechId:{t.speechId} cause:{t.Current} durationSec:{now - t.startTime:F3} " +
                                         $"minFramesAhead:{t.minFramesAhead} maxAudioBatchesQueued:{t.maxNotDispatched} " +
                                         $"maxBeingGenerated:{t.maxOrdered} maxDeficitSec:{t.maxDeficitSec:F3} audioDone:{t.speechAudioDone}");
                t.Reset();
            }
            return;
        }

        if (t.Current == Cause.None || t.speechId != speechId) {
            t.speechId = speechId;
            t.startTime = now;
            t.maxNotDispatched = notDispatched;
            t.maxOrdered = ordered;
            t.minFramesAhead = framesAhead;
            t.maxDeficitSec = deficitSec;
        } else {
            t.maxNotDispatched = System.Math.Max(t.maxNotDispatched, notDispatched);
            t.maxOrdered = System.Math.Max(t.maxOrdered, ordered);
            t.minFramesAhead = System.Math.Min(t.minFramesAhead, framesAhead);
            t.maxDeficitSec = System.Math.Max(t.maxDeficitSec, deficitSec);
        }
        // the latest cause is the one the recovery resolves
        t.Current = c;
        t.speechAudioDone = speechAudioDone;
    }
}
