using System.Collections.Generic;

public interface IPerformanceTracer
{
    double TracesSampleRate { get; }
    void StartLinkedTransaction(string id, string name, string operation, string traceGroupId);
    void SetTransactionTag(string id, string key, string value);
    void SetTransactionMeasurement(string id, string key, double value);
    void FinishTransaction(string id, SpanStatus status);
    void CancelTransaction(string id);

    bool SupportsChildSpans { get; }
    void StartChildSpan(string parentId, string id, string operation, string description);
    void SetChildSpanData(string id, string key, double value);
    void FinishChildSpan(string id, SpanStatus status);

    void EmitGauge(string name, double value);
    void EmitCounter(string name, double value);
    void CaptureMessage(string message, MessageLevel level, IReadOnlyDictionary<string, string> tags, IReadOnlyDictionary<string, object> extras);
}
