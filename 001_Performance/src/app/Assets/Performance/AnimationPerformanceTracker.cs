using System.Collections.Generic;
using UnityEngine;

public class AnimationPerformanceTracker : MonoBehaviour
{
    [SerializeField]
    InferenceData inferenceData;

    const string Operation = "animation.generation";
    const string BatchSuffix = ":batch";
    const string FirstBatchSuffix = ":batch.first";
    const string FirstBatchAudioSuffix = ":batch.first.audio";
    const string FirstBatchTotalSuffix = ":batch.first.total";
    const string InterruptSuffix = ":interrupt";
    const string SpeakingStartSuffix = ":speaking.start";
    const string UnderrunSuffix = ":batch.underrun";
    const string DeliverySuffix = ":speech.delivery";
    const string StartSuffix = ".start";
    const string BatchName = "batch";
    const string FirstBatchName = "batch.first";
    const string FirstBatchAudioName = "batch.first.audio";
    const string FirstBatchTotalName = "batch.first.total";
    const string InterruptName = "batch.interrupt";
    const string InterruptStartName = "batch.interrupt.start";
    const string SpeakingStartName = "speaking.start";
    const string UnderrunName = "batch.underrun";
    const string DeliveryName = "speech.delivery";
    const string InterruptSpeechIdSuffix = "_interrupt";
    const string BatchSpanOperation = "animation.batch";
    const string AudioBurstOperation = "audio.burst";
    const string AudioBurstSuffix = ":audio.burst:";
    const string AudioBurstName = "burst";
    const string AudioReceiveSuffix = ":audio.receive";
    const string AudioReceiveOperation = "audio.receive";
    const string AudioReceiveName = "received audio";
    const string BatchesSuffix = ":batches";
    const string BatchesOperation = "animation.batches";
    const string BatchesName = "batches";

    const int FrameWindow = 100;
    const float SlowFrameThresholdMs = 40f;
    const float MemoryPollInterval = 5f;

    readonly SpeechDeliveryStats delivery = new SpeechDeliveryStats();
    readonly Queue<OrderedBatch> orderedBatches = new Queue<OrderedBatch>();

    string activeSpeechId;
    string activeInterruptTxId;
    bool firstBatchReceived;
    bool lastGenerationReceived;
    bool idleUnderrunActive;
    int batchesOrdered;
    string openAudioBurstId;
    bool audioReceiveOpen;
    bool batchesOpen;

    int frameCount;
    float frameDtSum;
    float maxDt;
    int slowFrameCount;
    float memoryTimer;

    float lastAnimationMs = -1f;
    float lastInBetweenMs = -1f;

    float pttReleaseTime = -1f;
    float firstByteSec = -1f;
    bool waitingForFirstByte;
    bool waitingForFirstAudio;

    bool timingEnabled;

    public bool IsTimingEnabled => inferenceData != null && inferenceData.isTimingEnabled;

    void Awake()
    {
        // Client-side trace sampling.
        timingEnabled = Random.value < PerformanceTracerProvider.Instance.TracesSampleRate;
    }

    void OnEnable()
    {
        if (!timingEnabled)
        {
            return;
        }

        if (inferenceData != null)
        {
            inferenceData.isTimingEnabled = true;
        }
    }

    void OnDisable()
    {
        if (!timingEnabled)
        {
            return;
        }

        if (inferenceData != null)
        {
            inferenceData.isTimingEnabled = false;
        }
    }

    void Update()
    {
        var tracer = PerformanceTracerProvider.Instance;

        UpdateFrameMetrics(tracer);
        UpdateMemoryMetrics(tracer);
        UpdateAnimationMetrics(tracer);
    }

    public void OnNewSpeechStarted(string speechId)
    {
        activeSpeechId = speechId;
        firstBatchReceived = false;
        lastGenerationReceived = false;
        idleUnderrunActive = false;
        SpeechDelivery.Reset(delivery);
        orderedBatches.Clear();
        batchesOrdered = 0;
        openAudioBurstId = null;
        audioReceiveOpen = false;
        batchesOpen = false;

        var tracer = PerformanceTracerProvider.Instance;

        // Closed when the first audio has been collected.
        StartSpeechTransaction(tracer, speechId + FirstBatchAudioSuffix, FirstBatchAudioName, speechId);

        // Closed when the first batch is ready.
        StartSpeechTransaction(tracer, speechId + FirstBatchTotalSuffix, FirstBatchTotalName, speechId);

        // Closed when speaking starts.
        StartSpeechTransaction(tracer, speechId + SpeakingStartSuffix, SpeakingStartName, speechId);

        // Whole speech window.
        StartSpeechTransaction(tracer, speechId + DeliverySuffix, DeliveryName, speechId);

        if (inferenceData != null)
        {
            inferenceData.isAnimationRolloutActive = true;
        }
    }

    public void OnFirstAudioCollected(string speechId)
    {
        var tracer = PerformanceTracerProvider.Instance;
        tracer.FinishTransaction(speechId + FirstBatchAudioSuffix, SpanStatus.Ok);

        StartSpeechTransaction(tracer, speechId + FirstBatchSuffix, FirstBatchName, speechId);
    }

    public void RecordBatchOrdered(string speechId)
    {
        if (speechId != activeSpeechId)
        {
            return;
        }

        var batch = new OrderedBatch
        {
            id = speechId + BatchSuffix + ":" + batchesOrdered,
            index = batchesOrdered,
            orderedAt = Time.realtimeSinceStartup,
        };
        batchesOrdered++;
        orderedBatches.Enqueue(batch);

        var tracer = PerformanceTracerProvider.Instance;
        if (tracer.SupportsChildSpans)
        {
            if (!batchesOpen)
            {
                tracer.StartChildSpan(speechId + DeliverySuffix, speechId + BatchesSuffix, BatchesOperation, BatchesName);
                batchesOpen = true;
            }

            tracer.StartChildSpan(speechId + BatchesSuffix, batch.id, BatchSpanOperation, BatchName);
            return;
        }

        StartSpeechTransaction(tracer, batch.id, BatchName, speechId);
    }

    public void RecordAudioArrival(string speechId, float seconds)
    {
        if (speechId != activeSpeechId)
        {
            return;
        }

        var newBurst = SpeechDelivery.RecordAudio(delivery, Time.realtimeSinceStartup, seconds);

        var tracer = PerformanceTracerProvider.Instance;
        if (!tracer.SupportsChildSpans)
        {
            return;
        }

        if (newBurst)
        {
            FinishAudioBurst(tracer);

            if (!audioReceiveOpen)
            {
                tracer.StartChildSpan(speechId + DeliverySuffix, speechId + AudioReceiveSuffix, AudioReceiveOperation, AudioReceiveName);
                audioReceiveOpen = true;
            }

            openAudioBurstId = speechId + AudioBurstSuffix + (delivery.bursts - 1);
            tracer.StartChildSpan(speechId + AudioReceiveSuffix, openAudioBurstId, AudioBurstOperation, AudioBurstName);
            tracer.SetChildSpanData(openAudioBurstId, "index", delivery.bursts - 1);
            tracer.SetChildSpanData(openAudioBurstId, "lead_ms", delivery.burstLeadSec * 1000);
        }

        tracer.SetChildSpanData(openAudioBurstId, "chunks", delivery.burstChunks);
        tracer.SetChildSpanData(openAudioBurstId, "audio_ms", delivery.burstAudioSec * 1000);
    }

    public void RecordAudioDone(string speechId)
    {
        if (speechId != activeSpeechId)
        {
            return;
        }

        var tracer = PerformanceTracerProvider.Instance;
        FinishAudioBurst(tracer);
        FinishAudioReceive(tracer);
    }

    void FinishAudioReceive(IPerformanceTracer tracer)
    {
        if (!audioReceiveOpen)
        {
            return;
        }

        var id = activeSpeechId + AudioReceiveSuffix;
        tracer.SetChildSpanData(id, "bursts", delivery.bursts);
        tracer.SetChildSpanData(id, "chunks", delivery.audioChunks);
        tracer.SetChildSpanData(id, "audio_ms", delivery.audioSec * 1000);
        tracer.FinishChildSpan(id, SpanStatus.Ok);
        audioReceiveOpen = false;
    }

    void FinishBatches(IPerformanceTracer tracer)
    {
        if (!batchesOpen)
        {
            return;
        }

        var id = activeSpeechId + BatchesSuffix;
        tracer.SetChildSpanData(id, BatchesName, batchesOrdered);
        tracer.FinishChildSpan(id, SpanStatus.Ok);
        batchesOpen = false;
    }

    void FinishAudioBurst(IPerformanceTracer tracer)
    {
        if (openAudioBurstId == null)
        {
            return;
        }

        tracer.FinishChildSpan(openAudioBurstId, SpanStatus.Ok);
        openAudioBurstId = null;
    }

    public void OnSpeakingStarted()
    {
        var tracer = PerformanceTracerProvider.Instance;

        if (activeSpeechId != null)
        {
            tracer.FinishTransaction(activeSpeechId + SpeakingStartSuffix, SpanStatus.Ok);
        }

        if (activeInterruptTxId != null)
        {
            tracer.FinishTransaction(activeInterruptTxId + StartSuffix, SpanStatus.Ok);
        }
    }

    public void OnBatchReady(string speechId, bool isFirstGeneration, bool isLastGeneration, int generatedFrames, float avgRolloutMs, float waitBatchDurationSec, float leadSec = -1f)
    {
        var tracer = PerformanceTracerProvider.Instance;

        if (speechId.EndsWith(InterruptSpeechIdSuffix))
        {
            if (activeInterruptTxId != null && isLastGeneration)
            {
                tracer.SetTransactionMeasurement(activeInterruptTxId, "generated_frames", generatedFrames);
                tracer.FinishTransaction(activeInterruptTxId, SpanStatus.Ok);
                activeInterruptTxId = null;
            }
        }
        else
        {
            firstBatchReceived = true;
            SpeechDelivery.RecordBatch(delivery, Time.realtimeSinceStartup);

            if (isFirstGeneration)
            {
                var firstBatchTxId = speechId + FirstBatchSuffix;
                if (isLastGeneration)
                {
                    tracer.SetTransactionTag(firstBatchTxId, "is_last", "true");
                }

                tracer.SetTransactionMeasurement(firstBatchTxId, "generated_frames", generatedFrames);
                tracer.FinishTransaction(firstBatchTxId, SpanStatus.Ok);

                tracer.SetTransactionMeasurement(speechId + FirstBatchTotalSuffix, "generated_frames", generatedFrames);
                tracer.FinishTransaction(speechId + FirstBatchTotalSuffix, SpanStatus.Ok);
            }

            if (speechId == activeSpeechId && orderedBatches.Count > 0)
            {
                FinishBatch(tracer, orderedBatches.Dequeue(), generatedFrames, avgRolloutMs, leadSec, isLastGeneration);

                if (isLastGeneration && orderedBatches.Count == 0)
                {
                    FinishBatches(tracer);
                }
            }

            if (isLastGeneration)
            {
                lastGenerationReceived = true;
            }
        }

        if (inferenceData != null && avgRolloutMs > 0)
        {
            inferenceData.animationMs = avgRolloutMs;
            inferenceData.isAnimationRolloutActive = !isLastGeneration;
        }

        tracer.EmitGauge("animation.generated_frames", generatedFrames);

        if (isFirstGeneration)
        {
            tracer.EmitGauge("animation.time_to_first_batch_ms", waitBatchDurationSec * 1000.0f);
        }
    }

    static void FinishBatch(IPerformanceTracer tracer, OrderedBatch batch, int generatedFrames, float inferenceMs, float leadSec, bool isLast)
    {
        var durationMs = (Time.realtimeSinceStartup - batch.orderedAt) * 1000.0f;

        SetBatchValue(tracer, batch.id, "batch_index", batch.index);
        SetBatchValue(tracer, batch.id, "generated_frames", generatedFrames);
        SetBatchValue(tracer, batch.id, "inference_ms", inferenceMs);
        SetBatchValue(tracer, batch.id, "queue_ms", Mathf.Max(0, durationMs - inferenceMs));
        if (leadSec >= 0)
        {
            SetBatchValue(tracer, batch.id, "lead_ms", leadSec * 1000);
        }

        if (isLast)
        {
            SetBatchValue(tracer, batch.id, "is_last", 1);
        }

        if (tracer.SupportsChildSpans)
        {
            tracer.FinishChildSpan(batch.id, SpanStatus.Ok);
            return;
        }

        tracer.FinishTransaction(batch.id, SpanStatus.Ok);
    }

    static void SetBatchValue(IPerformanceTracer tracer, string id, string key, double value)
    {
        if (tracer.SupportsChildSpans)
        {
            tracer.SetChildSpanData(id, key, value);
            return;
        }

        tracer.SetTransactionMeasurement(id, key, value);
    }

    void CloseChildSpans(IPerformanceTracer tracer)
    {
        FinishAudioBurst(tracer);

        while (orderedBatches.Count > 0)
        {
            var id = orderedBatches.Dequeue().id;
            if (tracer.SupportsChildSpans)
            {
                tracer.FinishChildSpan(id, SpanStatus.Cancelled);
            }
            else
            {
                tracer.CancelTransaction(id);
            }
        }

        FinishAudioReceive(tracer);
        FinishBatches(tracer);
    }

    void FinishDelivery(IPerformanceTracer tracer, string speechId, string outcome)
    {
        var id = speechId + DeliverySuffix;
        tracer.SetTransactionTag(id, "outcome", outcome);
        tracer.SetTransactionMeasurement(id, "audio_s", delivery.audioSec);
        tracer.SetTransactionMeasurement(id, "audio_chunks", delivery.audioChunks);
        tracer.SetTransactionMeasurement(id, "arrival_ratio", SpeechDelivery.ArrivalRatio(delivery));
        tracer.SetTransactionMeasurement(id, "max_arrival_gap_ms", delivery.maxArrivalGapSec * 1000);
        tracer.SetTransactionMeasurement(id, "arrival_gaps_over_1s", delivery.arrivalGapsOverLong);
        tracer.SetTransactionMeasurement(id, "underruns", delivery.underruns);
        tracer.SetTransactionMeasurement(id, "underrun_ms", delivery.underrunSec * 1000);
        tracer.FinishTransaction(id, SpanStatus.Ok);
    }

    public void OnInterruptRequested(string interruptedSpeechId)
    {
        var tracer = PerformanceTracerProvider.Instance;

        // batch.interrupt spans the interrupt send to the first animation.
        // Linked to the speech it interrupts so their spans join in Sentry.
        activeInterruptTxId = interruptedSpeechId + InterruptSuffix;
        tracer.StartLinkedTransaction(activeInterruptTxId + StartSuffix, InterruptStartName, Operation, interruptedSpeechId);
        tracer.StartLinkedTransaction(activeInterruptTxId, InterruptName, Operation, interruptedSpeechId);
    }

    public void OnInterruptAnimationReady(int generatedFrames)
    {
        if (activeInterruptTxId == null)
        {
            return;
        }

        var tracer = PerformanceTracerProvider.Instance;
        tracer.FinishTransaction(activeInterruptTxId + StartSuffix, SpanStatus.Ok);
        tracer.SetTransactionMeasurement(activeInterruptTxId, "generated_frames", generatedFrames);
        tracer.FinishTransaction(activeInterruptTxId, SpanStatus.Ok);
        activeInterruptTxId = null;
    }

    public void OnInBetweenStarted()
    {
        if (inferenceData != null)
        {
            inferenceData.isInBetweenRolloutActive = true;
        }
    }

    public void OnInBetweenBatchReady(float avgRolloutMs)
    {
        if (inferenceData == null)
        {
            return;
        }

        if (avgRolloutMs > 0)
        {
            inferenceData.inBetweenMs = avgRolloutMs;
        }

        inferenceData.isInBetweenRolloutActive = false;
    }

    public void Cancel()
    {
        var tracer = PerformanceTracerProvider.Instance;

        if (activeInterruptTxId != null)
        {
            tracer.CancelTransaction(activeInterruptTxId);
            tracer.CancelTransaction(activeInterruptTxId + StartSuffix);
            activeInterruptTxId = null;
        }

        if (activeSpeechId != null)
        {
            tracer.CancelTransaction(activeSpeechId + FirstBatchAudioSuffix);
            tracer.CancelTransaction(activeSpeechId + FirstBatchSuffix);
            tracer.CancelTransaction(activeSpeechId + FirstBatchTotalSuffix);
            tracer.CancelTransaction(activeSpeechId + SpeakingStartSuffix);
            CloseChildSpans(tracer);

            if (idleUnderrunActive)
            {
                SpeechDelivery.EndUnderrun(delivery, Time.realtimeSinceStartup);
            }
            CancelIdleUnderrun(tracer);

            FinishDelivery(tracer, activeSpeechId, "interrupted");
            activeSpeechId = null;
        }

        firstBatchReceived = false;
        lastGenerationReceived = false;
    }

    public void OnBodyAnimationReturnedToIdle(float tickSec, float audioMissingSec, bool serverAudioDone)
    {
        if (activeSpeechId == null || !firstBatchReceived || lastGenerationReceived || idleUnderrunActive)
        {
            return;
        }

        var tracer = PerformanceTracerProvider.Instance;
        var now = Time.realtimeSinceStartup;
        var underrunTxId = activeSpeechId + UnderrunSuffix;
        StartSpeechTransaction(tracer, underrunTxId, UnderrunName, activeSpeechId);
        tracer.SetTransactionTag(underrunTxId, "reason",
            SpeechDelivery.ClassifyUnderrun(delivery.batches, tickSec, audioMissingSec, serverAudioDone));
        tracer.SetTransactionMeasurement(underrunTxId, "batch_index", delivery.batches);
        tracer.SetTransactionMeasurement(underrunTxId, "tick_ms", tickSec * 1000);
        tracer.SetTransactionMeasurement(underrunTxId, "audio_missing_ms", audioMissingSec * 1000);
        if (delivery.audioChunks > 0)
        {
            tracer.SetTransactionMeasurement(underrunTxId, "offset_ms", (now - delivery.firstArrival) * 1000);
            tracer.SetTransactionMeasurement(underrunTxId, "since_last_audio_ms", (now - delivery.lastArrival) * 1000);
        }
        tracer.EmitCounter("animation.underrun", 1);

        SpeechDelivery.StartUnderrun(delivery, now);
        idleUnderrunActive = true;
    }

    public void FinishSpeechDelivery(string speechId, bool interrupted)
    {
        if (speechId == null || speechId != activeSpeechId)
        {
            return;
        }

        var tracer = PerformanceTracerProvider.Instance;
        // The speech ended with the motion queue still idle: mark the
        // underrun span as closed by the end of the turn.
        if (idleUnderrunActive)
        {
            tracer.SetTransactionTag(speechId + UnderrunSuffix, "closed_by", "turn_end");
        }
        FinishIdleUnderrun(tracer);
        CloseChildSpans(tracer);
        FinishDelivery(tracer, speechId, interrupted ? "interrupted" : "completed");
    }

    public void OnBodyAnimationResumed()
    {
        FinishIdleUnderrun(PerformanceTracerProvider.Instance);
    }

    void FinishIdleUnderrun(IPerformanceTracer tracer)
    {
        if (!idleUnderrunActive || activeSpeechId == null)
        {
            return;
        }

        tracer.FinishTransaction(activeSpeechId + UnderrunSuffix, SpanStatus.Ok);
        SpeechDelivery.EndUnderrun(delivery, Time.realtimeSinceStartup);
        idleUnderrunActive = false;
    }

    void CancelIdleUnderrun(IPerformanceTracer tracer)
    {
        if (!idleUnderrunActive || activeSpeechId == null)
        {
            return;
        }

        tracer.CancelTransaction(activeSpeechId + UnderrunSuffix);
        idleUnderrunActive = false;
    }

    static void StartSpeechTransaction(IPerformanceTracer tracer, string id, string name, string speechId)
    {
        tracer.StartLinkedTransaction(id, name, Operation, speechId);
        tracer.SetTransactionTag(id, "response_id", speechId);
    }

    // --- Service metrics ---

    public void OnPttReleased()
    {
        pttReleaseTime = Time.realtimeSinceStartup;
        waitingForFirstByte = true;
        waitingForFirstAudio = true;
        firstByteSec = -1f;
    }

    public void OnFirstByteReceived()
    {
        if (!waitingForFirstByte || pttReleaseTime < 0)
        {
            return;
        }

        waitingForFirstByte = false;
        firstByteSec = Time.realtimeSinceStartup - pttReleaseTime;
        PerformanceTracerProvider.Instance.EmitGauge("time_to_first_byte", firstByteSec);
    }

    public void OnFirstAudioPlayed()
    {
        if (!waitingForFirstAudio || pttReleaseTime < 0)
        {
            return;
        }

        waitingForFirstAudio = false;
        var firstAudioSec = Time.realtimeSinceStartup - pttReleaseTime;
        var tracer = PerformanceTracerProvider.Instance;
        tracer.EmitGauge("time_to_first_audio", firstAudioSec);

        if (firstByteSec < 0)
        {
            return;
        }

        var delaySec = firstAudioSec - firstByteSec;
        tracer.EmitGauge("byte_to_audio_delay", delaySec);
    }

    public void OnReconnect()
    {
        PerformanceTracerProvider.Instance.EmitCounter("pipecat.reconnects", 1);
    }

    float sceneLoadStartTime = -1f;

    public void OnSceneLoadStarted()
    {
        sceneLoadStartTime = Time.realtimeSinceStartup;
    }

    public void OnSceneLoadCompleted()
    {
        if (sceneLoadStartTime < 0)
        {
            return;
        }

        var durationMs = (Time.realtimeSinceStartup - sceneLoadStartTime) * 1000.0f;
        PerformanceTracerProvider.Instance.EmitGauge("app.scene_load_ms", durationMs);
        sceneLoadStartTime = -1f;
    }

    void UpdateFrameMetrics(IPerformanceTracer tracer)
    {
        var dt = Time.unscaledDeltaTime;
        var ms = dt * 1000.0f;

        frameDtSum += dt;
        if (dt > maxDt) maxDt = dt;

        if (ms > SlowFrameThresholdMs)
        {
            slowFrameCount++;
        }

        frameCount++;

        if (frameCount >= FrameWindow)
        {
            var avgFps = frameCount / frameDtSum;
            var worstFps = 1.0f / maxDt;

            tracer.EmitGauge("fps.avg", avgFps);
            tracer.EmitGauge("fps.1_percent_low", worstFps);
            tracer.EmitGauge("slow_frames", slowFrameCount);

            frameCount = 0;
            frameDtSum = 0;
            maxDt = 0;
            slowFrameCount = 0;
        }
    }

    void UpdateMemoryMetrics(IPerformanceTracer tracer)
    {
        memoryTimer += Time.unscaledDeltaTime;
        if (memoryTimer < MemoryPollInterval)
        {
            return;
        }
        memoryTimer = 0f;

        const float bytesPerMegabyte = 1048576f;
        var totalAllocatedMb = UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong() / bytesPerMegabyte;

        tracer.EmitGauge("memory.total_mb", totalAllocatedMb);
    }

    void UpdateAnimationMetrics(IPerformanceTracer tracer)
    {
        if (inferenceData == null)
        {
            return;
        }

        if (inferenceData.animationMs > 0 && inferenceData.animationMs != lastAnimationMs)
        {
            lastAnimationMs = inferenceData.animationMs;
            tracer.EmitGauge("animation.rollout_ms", lastAnimationMs);
        }

        if (inferenceData.inBetweenMs > 0 && inferenceData.inBetweenMs != lastInBetweenMs)
        {
            lastInBetweenMs = inferenceData.inBetweenMs;
            tracer.EmitGauge("animation.inbetween_ms", lastInBetweenMs);
        }
    }

    class OrderedBatch
    {
        public string id;
        public int index;
        public float orderedAt;
    }
}
