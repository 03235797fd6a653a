using System.Collections.Generic;

public class MobilePerformanceTracer : IPerformanceTracer
{
    public double TracesSampleRate => 1.0;
    public void StartLinkedTransaction(string id, string name, string operation, string traceGroupId) { }
    public void SetTransactionTag(string id, string key, string value) { }
    public void SetTransactionMeasurement(string id, string key, double value) { }
    public void FinishTransaction(string id, SpanStatus status) { }
    public void CancelTransaction(string id) { }

    public bool SupportsChildSpans => false;
    public void StartChildSpan(string parentId, string id, string operation, string description) { }
    public void SetChildSpanData(string id, string key, double value) { }
    public void FinishChildSpan(string id, SpanStatus status) { }

    public void EmitGauge(string name, double value) { }
    public void EmitCounter(string name, double value) { }
    public void CaptureMessage(string message, MessageLevel level, IReadOnlyDictionary<string, string> tags, IReadOnlyDictionary<string, object> extras) { }
}
