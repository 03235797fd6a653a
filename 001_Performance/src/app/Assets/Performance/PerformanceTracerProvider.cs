using UnityEngine;

public static class PerformanceTracerProvider
{
    // Client-side Sentry SDK key (DSN): --sentry-dsn= or ANIMATE_SENTRY_DSN.
    public static string SentryDsn = BuildConfig.Setting("sentry-dsn", "<SENTRY_DSN>");

    static readonly object _gate = new object();
    static volatile IPerformanceTracer _instance;

    public static IPerformanceTracer Instance
    {
        get
        {
            if (_instance != null) return _instance;
            lock (_gate)
            {
                if (_instance == null)
                    Initialize();
                return _instance;
            }
        }
    }

    public static void Initialize()
    {
        var isDev = Application.isEditor || !BuildConfig.IsProduction;
        var tracesSampleRate = isDev ? 1.0 : 0.1;
        var environment = isDev ? "development" : "production";
        var release = $"{Application.productName}@{Application.version}";

        _instance = new WindowsSentryPerformanceTracer(
            SentryDsn,
            tracesSampleRate,
            environment,
            release
        );
    }
}
