using System;
using System.Globalization;
using UnityEngine;

/// <summary>
/// The runtime app language, reported by the embedding host and persisted
/// between launches. Backend calls send it as X-App-Language. DeviceLocale
/// gives the machine's culture as a fallback before the host reports one.
/// </summary>
public static class AppLanguage
{
    public const string Header = "X-App-Language";
    private const string PrefKey = "App_Language";

    private static string current;
    private static bool loaded;

    /// <summary>The app language (e.g. zh-CN), or null before the host
    /// delivers one.</summary>
    public static string Current
    {
        get
        {
            // Loaded lazily once; a stored empty string counts as no language, so Current stays
            // null.
            if (!loaded)
            {
                loaded = true;
                string stored = PlayerPrefs.GetString(PrefKey, "");
                current = string.IsNullOrEmpty(stored) ? null : stored;
            }

            return current;
        }
    }

    /// <summary>Raised on a genuine change after the seed (e.g. a Settings
    /// language switch), not for the first seed. Listener exceptions
    /// propagate to the host's delivery.</summary>
    public static event Action<string> Changed;

    /// <summary>
    /// Host report path; an empty value is ignored. Returns true if the
    /// language changed (the seed does not count as a change).
    /// </summary>
    public static bool Report(string language)
    {
        if (string.IsNullOrEmpty(language))
        {
            return false;
        }

        string previous = Current;
        // Ordinal comparison: "zh-cn" after "zh-CN" counts as a change.
        if (previous == language)
        {
            return false;
        }

        // Stored before the event fires, so listeners see the new Current, and a throwing listener
        // still leaves the change persisted.
        current = language;
        PlayerPrefs.SetString(PrefKey, language);

        // First language ever delivered: persisted and logged, but no Changed event and a false
        // return.
        if (previous == null)
        {
            Debug.Log("[AppLanguage] seeded " + language);
            return false;
        }

        Debug.Log("[AppLanguage] " + previous + " -> " + language);
        Changed?.Invoke(language);
        return true;
    }

    /// <summary>The machine's culture name (e.g. zh-CN), or en-US when it
    /// cannot be resolved; cached after the first read.</summary>
    public static string DeviceLocale
    {
        get { return deviceLocale ?? (deviceLocale = ResolveDeviceLocale()); }
    }

    private static string deviceLocale;

    private static string ResolveDeviceLocale()
    {
        foreach (CultureInfo culture in new[]
        {
            CultureInfo.CurrentUICulture,
            CultureInfo.CurrentCulture,
        })
        {
            // Neutral cultures such as "zh" are skipped, as is the invariant culture, whose Name
            // is empty; if both fail, en-US is used.
            if (culture != null && !culture.IsNeutralCulture
                && !string.IsNullOrEmpty(culture.Name))
            {
                return culture.Name;
            }
        }

        return "en-US";
    }
}
