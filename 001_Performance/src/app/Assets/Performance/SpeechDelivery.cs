/// <summary>
/// Pure bookkeeping for local speech delivery. Kept free of Sentry and
/// UnityEngine.Time so it can be covered by plain PlayMode tests.
/// </summary>
public class SpeechDeliveryStats
{
    public float audioSec;
    public int audioChunks;
    public float maxArrivalGapSec;
    public int arrivalGapsOverLong;
    public int bursts;
    public int burstChunks;
    public float burstAudioSec;
    public float burstLeadSec;
    public int batches;
    public int underruns;
    public float underrunSec;
    public float firstArrival = -1f;
    public float lastArrival = -1f;
    public float firstBatchTime = -1f;
    public float underrunStart = -1f;
}

public static class SpeechDelivery
{
    public const float LongGapSec = 1f;

    // A Unity tick longer than this on the motion queue is a main-thread
    // stall and explains the gap itself.
    public const float MainThreadStallSec = 0.25f;

    // Chunks arriving on the wire only a few ms apart are one network burst.
    public const float BurstGapSec = 0.05f;

    // Underrun reasons, ordered as the classifier tests them.
    public const string ReasonStartGap = "start_gap";
    public const string ReasonMainThreadStall = "main_thread_stall";
    public const string ReasonAudioStarved = "audio_starved";
    public const string ReasonInferenceBound = "inference_bound";

    public static void Reset(SpeechDeliveryStats stats)
    {
        stats.firstArrival = -1f;
        stats.lastArrival = -1f;
        stats.audioSec = 0f;
        stats.audioChunks = 0;
        stats.maxArrivalGapSec = 0f;
        stats.arrivalGapsOverLong = 0;
        stats.bursts = 0;
        stats.burstChunks = 0;
        stats.burstAudioSec = 0f;
        stats.burstLeadSec = 0f;
        stats.batches = 0;
        stats.firstBatchTime = -1f;
        stats.underruns = 0;
        stats.underrunSec = 0f;
        stats.underrunStart = -1f;
    }

    /// <summary>Returns true when this chunk starts a new network burst.</summary>
    public static bool RecordAudio(SpeechDeliveryStats stats, float now, float seconds)
    {
        var newBurst = stats.audioChunks == 0 || now - stats.lastArrival > BurstGapSec;

        if (stats.audioChunks == 0)
        {
            stats.firstArrival = now;
        }
        else
        {
            var gap = now - stats.lastArrival;
            if (gap > stats.maxArrivalGapSec) stats.maxArrivalGapSec = gap;
            if (gap >= LongGapSec) stats.arrivalGapsOverLong++;
        }

        if (newBurst)
        {
            stats.bursts++;
            stats.burstChunks = 0;
            stats.burstAudioSec = 0f;
            stats.burstLeadSec = stats.audioSec - (now - stats.firstArrival);
        }

        stats.burstChunks++;
        stats.burstAudioSec += seconds;
        stats.lastArrival = now;
        stats.audioSec += seconds;
        stats.audioChunks++;
        return newBurst;
    }

    public static void RecordBatch(SpeechDeliveryStats stats, float now)
    {
        if (stats.batches == 0)
        {
            stats.firstBatchTime = now;
        }
        stats.batches++;
    }

    public static void StartUnderrun(SpeechDeliveryStats stats, float now)
    {
        stats.underruns++;
        stats.underrunStart = now;
    }

    public static void EndUnderrun(SpeechDeliveryStats stats, float now)
    {
        if (stats.underrunStart < 0f)
        {
            return;
        }
        stats.underrunSec += now - stats.underrunStart;
        stats.underrunStart = -1f;
    }

    public static string ClassifyUnderrun(int batches, float tickSec, float audioMissingSec, bool serverAudioDone)
    {
        if (batches <= 1)
        {
            return ReasonStartGap;
        }
        if (tickSec >= MainThreadStallSec)
        {
            return ReasonMainThreadStall;
        }
        if (audioMissingSec > 0f && !serverAudioDone)
        {
            return ReasonAudioStarved;
        }
        return ReasonInferenceBound;
    }

    /// <summary>
    /// Share of the local arrival span carrying audio.
    /// </summary>
    public static float ArrivalRatio(SpeechDeliveryStats stats)
    {
        var span = stats.lastArrival - stats.firstArrival;
        if (stats.audioChunks < 2 || span <= 0f)
        {
            return 0f;
        }
        return stats.audioSec / span;
    }
}
