using System;
using System.Collections.Generic;
using System.Linq;
using Sentry;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

// J32: the animation performance tracker's transactions and spans, through PerformanceTracerProvider's Sentry tracer.
public class PerformanceTracingTests
{
    const string ServerTrace = "0123456789abcdef0123456789abcdef-0123456789abcdef-1";

    static List<SentryTransaction> Traced(Action<AnimationPerformanceTracker> drive)
    {
        Player.Reset();
        RemoteTraces.Clear();
        var sent = new List<SentryTransaction>();
        using (SentrySdk.Init(o =>
        {
            o.Dsn = "http://key@127.0.0.1:9/1";
            o.TracesSampleRate = 1.0;
            o.AutoSessionTracking = false;
            o.IsGlobalModeEnabled = true;
            o.SetBeforeSendTransaction(t => { lock (sent) sent.Add(t); return null; });
        }))
        {
            drive(new GameObject("tracker").AddComponent<AnimationPerformanceTracker>());
        }
        return sent;
    }

    [Fact]
    public void SpeechDeliveryContinuesTheServerTraceWithBatchAndAudioSpans()
    {
        var sent = Traced(t =>
        {
            RemoteTraces.Register("r1", ServerTrace);
            t.OnNewSpeechStarted("r1");
            t.OnFirstAudioCollected("r1");
            t.RecordBatchOrdered("r1");
            t.RecordAudioArrival("r1", 0.5f);
            t.OnBatchReady("r1", true, true, 24, 15f, 0.3f);
            t.RecordAudioDone("r1");
            t.OnSpeakingStarted();
            t.FinishSpeechDelivery("r1", false);
        });

        Assert.Equal(new[] { "batch.first", "batch.first.audio", "batch.first.total", "speaking.start", "speech.delivery" },
            sent.Select(s => s.Name).OrderBy(n => n));
        Assert.All(sent, s => Assert.Equal("0123456789abcdef0123456789abcdef", s.Contexts.Trace.TraceId.ToString()));
        var delivery = sent.Single(s => s.Name == "speech.delivery");
        Assert.Equal("completed", delivery.Tags["outcome"]);
        Assert.Equal(new[] { "animation.batch", "animation.batches", "audio.burst", "audio.receive" },
            delivery.Spans.Select(s => s.Operation).OrderBy(o => o));
        var batch = delivery.Spans.Single(s => s.Operation == "animation.batch");
        Assert.Equal(Sentry.SpanStatus.Ok, batch.Status);
        Assert.Equal(24.0, batch.Data["generated_frames"]);
        Assert.Equal(delivery.Spans.Single(s => s.Operation == "animation.batches").SpanId, batch.ParentSpanId);
    }

    [Fact]
    public void CancelDropsOpenTransactionsAndCancelsPendingBatchSpans()
    {
        var sent = Traced(t =>
        {
            t.OnNewSpeechStarted("r2");
            t.RecordBatchOrdered("r2");
            t.Cancel();
        });

        var delivery = Assert.Single(sent);
        Assert.Equal("speech.delivery", delivery.Name);
        Assert.Equal("interrupted", delivery.Tags["outcome"]);
        Assert.Equal(Sentry.SpanStatus.Cancelled, delivery.Spans.Single(s => s.Operation == "animation.batch").Status);
    }

    [Fact]
    public void InterruptTransactionsJoinTheInterruptedSpeechTrace()
    {
        var sent = Traced(t =>
        {
            t.OnNewSpeechStarted("r3");
            t.OnInterruptRequested("r3");
            t.OnInterruptAnimationReady(10);
            t.FinishSpeechDelivery("r3", true);
        });

        var interrupt = sent.Single(s => s.Name == "batch.interrupt");
        var delivery = sent.Single(s => s.Name == "speech.delivery");
        Assert.Equal(10.0, interrupt.Measurements["generated_frames"].Value);
        Assert.Equal(delivery.Contexts.Trace.TraceId, interrupt.Contexts.Trace.TraceId);
        Assert.Equal(delivery.Contexts.Trace.TraceId, sent.Single(s => s.Name == "batch.interrupt.start").Contexts.Trace.TraceId);
    }
}
