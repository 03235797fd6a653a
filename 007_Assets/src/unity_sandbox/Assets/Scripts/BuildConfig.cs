using System;

/// <summary>
/// Build settings. Each one can be set for a run with the command-line argument
/// <c>--name=value</c> or the environment variable ANIMATE_NAME (e.g. --api-url=, ANIMATE_API_URL).
/// </summary>
public static class BuildConfig
{
    /// <summary>Backend base URL, without a trailing slash; also sent as the Origin header.</summary>
    public static string ApiUrl = Setting("api-url", "http://127.0.0.1:8080");

    public static string GoogleClientId = Setting("google-client-id", "");

    /// <summary>May stay empty: the PKCE exchange works without it.</summary>
    public static string GoogleClientSecret = Setting("google-client-secret", "");

    /// <summary>PostHog host and project key for the feature flags (no key: flags are not fetched).</summary>
    public static string PostHogHost = Setting("posthog-host", "http://127.0.0.1:8000");
    public static string PostHogApiKey = Setting("posthog-api-key", "");

    /// <summary>"development" or "production".</summary>
    public static string Environment = Setting("environment", "development");

    public static bool IsProduction => Environment == "production";

    public static string Setting(string name, string fallback)
    {
        var prefix = "--" + name + "=";
        foreach (var arg in System.Environment.GetCommandLineArgs())
        {
            if (arg.StartsWith(prefix, StringComparison.Ordinal)) return arg.Substring(prefix.Length);
        }
        var variable = System.Environment.GetEnvironmentVariable("ANIMATE_" + name.Replace('-', '_').ToUpperInvariant());
        return string.IsNullOrEmpty(variable) ? fallback : variable;
    }
}
