using System;
using System.Collections.Generic;
using Sentry;

/// <summary>
/// Sentry-backed tracer: transactions and child spans by id, linked per trace group
/// (a server trace registered in RemoteTraces, else the group's first transaction).
/// </summary>
public class WindowsSentryPerformanceTracer : IPerformanceTracer
{
    const int GroupCapacity = 64;

    readonly Dictionary<string, ITransactionTracer> transactions = new Dictionary<string, ITransactionTracer>();
    readonly Dictionary<string, ISpan> spans = new Dictionary<string, ISpan>();
    readonly Dictionary<string, string> groupTraces = new Dictionary<string, string>();
    readonly Queue<string> groupOrder = new Queue<string>();
    readonly object gate = new object();

    public WindowsSentryPerformanceTracer(string dsn, double tracesSampleRate, string environment, string release)
    {
        TracesSampleRate = tracesSampleRate;

        // A DSN that is not a URL (the unset placeholder) leaves the SDK as the host set it up.
        if (!Uri.TryCreate(dsn, UriKind.Absolute, out _))
        {
            return;
        }

        SentrySdk.Init(options =>
        {
            options.Dsn = dsn;
            options.TracesSampleRate = tracesSampleRate;
            options.Environment = environment;
            options.Release = release;
        });
    }

    public double TracesSampleRate { get; }

    public bool SupportsChildSpans => true;

    public void StartLinkedTransaction(string id, string name, string operation, string traceGroupId)
    {
        lock (gate)
        {
            var header = RemoteTraces.Find(traceGroupId);
            if (header == null && traceGroupId != null)
            {
                groupTraces.TryGetValue(traceGroupId, out header);
            }

            var context = header != null
                ? SentrySdk.ContinueTrace(header, null, name, operation)
                : new TransactionContext(name, operation);
            var transaction = SentrySdk.StartTransaction(context);

            if (header == null && traceGroupId != null)
            {
                groupTraces[traceGroupId] = transaction.GetTraceHeader().ToString();
                groupOrder.Enqueue(traceGroupId);
                while (groupOrder.Count > GroupCapacity)
                {
                    groupTraces.Remove(groupOrder.Dequeue());
                }
            }

            transactions[id] = transaction;
        }
    }

    public void SetTransactionTag(string id, string key, string value)
    {
        lock (gate)
        {
            if (transactions.TryGetValue(id, out var transaction))
            {
                transaction.SetTag(key, value);
            }
        }
    }

    public void SetTransactionMeasurement(string id, string key, double value)
    {
        lock (gate)
        {
            if (transactions.TryGetValue(id, out var transaction))
            {
                transaction.SetMeasurement(key, value);
            }
        }
    }

    public void FinishTransaction(string id, SpanStatus status)
    {
        ITransactionTracer transaction;
        lock (gate)
        {
            if (!transactions.Remove(id, out transaction))
            {
                return;
            }
            DropSpansOf(transaction);
        }
        transaction.Finish(ToSentry(status));
    }

    // A cancelled transaction is dropped unsent, with its open child spans.
    public void CancelTransaction(string id)
    {
        lock (gate)
        {
            if (transactions.Remove(id, out var transaction))
            {
                DropSpansOf(transaction);
            }
        }
    }

    public void StartChildSpan(string parentId, string id, string operation, string description)
    {
        lock (gate)
        {
            ISpan parent = spans.TryGetValue(parentId, out var span) ? span
                : transactions.TryGetValue(parentId, out var transaction) ? transaction
                : null;
            if (parent != null)
            {
                spans[id] = parent.StartChild(operation, description);
            }
        }
    }

    public void SetChildSpanData(string id, string key, double value)
    {
        lock (gate)
        {
            if (id != null && spans.TryGetValue(id, out var span))
            {
                span.SetData(key, value);
            }
        }
    }

    public void FinishChildSpan(string id, SpanStatus status)
    {
        ISpan span;
        lock (gate)
        {
            if (!spans.Remove(id, out span))
            {
                return;
            }
        }
        span.Finish(ToSentry(status));
    }

    public void EmitGauge(string name, double value)
    {
        SentrySdk.Metrics.EmitGauge(name, value);
    }

    public void EmitCounter(string name, double value)
    {
        SentrySdk.Metrics.EmitCounter(name, value);
    }

    public void CaptureMessage(string message, MessageLevel level, IReadOnlyDictionary<string, string> tags, IReadOnlyDictionary<string, object> extras)
    {
        SentrySdk.CaptureMessage(message, scope =>
        {
            if (tags != null)
            {
                foreach (var tag in tags) scope.SetTag(tag.Key, tag.Value);
            }
            if (extras != null)
            {
                foreach (var extra in extras) scope.SetExtra(extra.Key, extra.Value);
            }
        }, ToSentry(level));
    }

    void DropSpansOf(ITransactionTracer transaction)
    {
        var ids = new List<string>();
        foreach (var pair in spans)
        {
            if (pair.Value.GetTransaction() == transaction) ids.Add(pair.Key);
        }
        foreach (var spanId in ids) spans.Remove(spanId);
    }

    static Sentry.SpanStatus ToSentry(SpanStatus status) =>
        status == SpanStatus.Cancelled ? Sentry.SpanStatus.Cancelled : Sentry.SpanStatus.Ok;

    static SentryLevel ToSentry(MessageLevel level) => level switch
    {
        MessageLevel.Debug => SentryLevel.Debug,
        MessageLevel.Warning => SentryLevel.Warning,
        MessageLevel.Error => SentryLevel.Error,
        MessageLevel.Fatal => SentryLevel.Fatal,
        _ => SentryLevel.Info,
    };
}
