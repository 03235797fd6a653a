using UnityEngine;

/// <summary>
/// Persists the chosen capture endpoint in PlayerPrefs and maps it back onto the live endpoint
/// list, where ids and labels are parallel arrays.
/// </summary>
public static class MicPreference
{
    private const string KeyLegacyName = "Settings_Mic";

    private const string KeyEndpointId = "Settings_MicEndpointId";

    /// <summary>
    /// Order: saved endpoint ID, then the legacy name (only while no ID is saved), then the current
    /// Windows default if it is listed, then the first ID, then "". Resolve never writes or deletes
    /// a pref.
    /// </summary>
    public static string Resolve(string[] ids, string[] labels)
    {
        string preferred = PlayerPrefs.GetString(KeyEndpointId, "");
        if (string.IsNullOrEmpty(preferred))
        {
            string legacyName = PlayerPrefs.GetString(KeyLegacyName, "");
            if (!string.IsNullOrEmpty(legacyName))
            {
                preferred = ResolveLegacyName(ids, labels, legacyName);
                if (string.IsNullOrEmpty(preferred))
                {
                    // Only *this* pass is uncertain — a later start re-resolves,
                    // so the old preference is kept.
                    Debug.Log($"[MicPreference] Legacy mic '{legacyName}' doesn't resolve to a single endpoint right now — using the Windows default, keeping the old pref for a later boot");
                }
            }
        }

        if (!string.IsNullOrEmpty(preferred))
        {
            if (Contains(ids, preferred))
            {
                return preferred;
            }
            Debug.Log($"[MicPreference] Saved mic endpoint '{preferred}' is not present — using the Windows default for this session");
        }

        string defaultId = NativeAudioMic.DefaultEndpointId;
        if (!string.IsNullOrEmpty(defaultId) && Contains(ids, defaultId))
        {
            return defaultId;
        }

        // Also reached when ids is null or empty, in which case the result is "".
        if (ids != null && ids.Length > 0)
        {
            Debug.LogWarning($"[MicPreference] No usable default capture endpoint — falling back to '{(labels != null && labels.Length > 0 ? labels[0] : ids[0])}'");
            return ids[0];
        }
        return "";
    }

    /// <summary>
    /// Legacy Settings_Mic value → endpoint ID. Matches by case-insensitive
    /// containment in either direction. Unique match only — anything ambiguous
    /// returns "" and Resolve falls back to the Windows default.
    /// </summary>
    public static string ResolveLegacyName(string[] ids, string[] labels, string legacyName)
    {
        if (ids == null || labels == null || string.IsNullOrEmpty(legacyName)) return "";

        string match = "";
        int matchCount = 0;
        int count = Mathf.Min(ids.Length, labels.Length);
        for (int i = 0; i < count; i++)
        {
            string label = labels[i] ?? "";
            // An empty label would match every name, because IndexOf("") is 0 in both directions.
            if (label.Length == 0) continue;
            // Example: legacy "USB Mic" matches the label "USB Mic (2- Device)". If two labels
            // contain it, the count is 2 and the result is "".
            if (label.IndexOf(legacyName, System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                legacyName.IndexOf(label, System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                matchCount++;
                match = ids[i];
            }
        }
        return matchCount == 1 ? match : "";
    }

    public static bool Contains(string[] ids, string id)
    {
        if (ids == null || string.IsNullOrEmpty(id)) return false;
        for (int i = 0; i < ids.Length; i++)
        {
            // Ordinal and case-sensitive, so endpoint IDs must match exactly.
            if (string.Equals(ids[i], id, System.StringComparison.Ordinal)) return true;
        }
        return false;
    }

    public static string LabelFor(string[] ids, string[] labels, string id)
    {
        if (ids == null || labels == null || string.IsNullOrEmpty(id)) return "";
        int count = Mathf.Min(ids.Length, labels.Length);
        for (int i = 0; i < count; i++)
        {
            if (string.Equals(ids[i], id, System.StringComparison.Ordinal))
            {
                // A known ID with a blank label shows the ID itself; an unknown ID gives "".
                return string.IsNullOrEmpty(labels[i]) ? id : labels[i];
            }
        }
        return "";
    }

    public static void Save(string endpointId)
    {
        // Saving null or "" stores "", which Resolve treats as no saved ID, so the legacy name is
        // consulted again.
        PlayerPrefs.SetString(KeyEndpointId, endpointId ?? "");
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Forget the saved choice — the "use the Windows default" escape hatch.
    /// Clears the legacy name key too, so an explicit default does not snap
    /// straight back to the old name.
    /// </summary>
    public static void Clear()
    {
        PlayerPrefs.DeleteKey(KeyEndpointId);
        PlayerPrefs.DeleteKey(KeyLegacyName);
    }
}
