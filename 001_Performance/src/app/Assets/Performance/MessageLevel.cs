// Severity of a captured message (mirrors Sentry's SentryLevel).
public enum MessageLevel
{
    Debug,
    Info,
    Warning,
    Error,
    Fatal,
}
