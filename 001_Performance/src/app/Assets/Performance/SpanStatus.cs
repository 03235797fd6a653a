// Outcome of a transaction or span (mirrors Sentry's SpanStatus).
public enum SpanStatus
{
    Ok,
    Cancelled,
}
