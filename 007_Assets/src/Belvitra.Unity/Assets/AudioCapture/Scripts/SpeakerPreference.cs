using UnityEngine;

/// <summary>
/// Speaker counterpart of MicPreference, working on AudioEndpoint records instead of parallel ID
/// and label arrays.
/// </summary>
public static class SpeakerPreference
{
    /// <summary>Legacy pref key — written by builds before endpoint IDs.</summary>
    private const string KeyLegacyName = "Settings_Speaker";

    private const string KeyEndpointId = "Settings_SpeakerEndpointId";

    /// <summary>
    /// Resolve the persisted speaker to an endpoint ID, or the Windows
    /// default when the preference is missing or its device is gone.
    /// Returns "" when no endpoint is available at all.
    /// </summary>
    public static string Resolve(AudioEndpoint[] endpoints)
    {
        // Order: saved ID, then the legacy name (only while no ID is saved), then the Windows
        // default if listed, then the first endpoint, then "". Resolve itself never writes or
        // deletes a pref.
        string preferred = PlayerPrefs.GetString(KeyEndpointId, "");

        // Without a saved endpoint ID, map the legacy Settings_Speaker name
        // to an endpoint ID when it resolves to a single device.
        if (string.IsNullOrEmpty(preferred))
        {
            string legacyName = PlayerPrefs.GetString(KeyLegacyName, "");
            if (!string.IsNullOrEmpty(legacyName))
            {
                preferred = AudioEndpoints.ResolveLegacyName(endpoints, legacyName);
                if (string.IsNullOrEmpty(preferred))
                {
                    // Only *this* pass is uncertain — a later start re-resolves,
                    // so the old preference is kept.
                    Debug.Log($"[SpeakerPreference] Legacy speaker '{legacyName}' doesn't resolve to a single endpoint right now — using the Windows default, keeping the old pref for a later boot");
                }
            }
        }

        if (!string.IsNullOrEmpty(preferred))
        {
            if (AudioEndpoints.Contains(endpoints, preferred))
            {
                return preferred;
            }
            Debug.Log($"[SpeakerPreference] Saved endpoint '{preferred}' is not present — using the Windows default for this session");
        }

        // The default counts only when it can be read and is also in the given list; otherwise the
        // first endpoint is used.
        if (AudioEndpoints.TryGetDefaultRenderId(out string defaultId) &&
            AudioEndpoints.Contains(endpoints, defaultId))
        {
            return defaultId;
        }

        // Fall back to the first listed endpoint.
        if (endpoints != null && endpoints.Length > 0)
        {
            Debug.LogWarning($"[SpeakerPreference] No usable default render endpoint — falling back to '{endpoints[0].Label}'");
            return endpoints[0].Id;
        }
        return "";
    }

    public static void Save(string endpointId)
    {
        // Saving null or "" stores "", which Resolve treats as unsaved, so the legacy name is
        // consulted again on the next resolve.
        PlayerPrefs.SetString(KeyEndpointId, endpointId ?? "");
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Forget the saved choice — the "use the Windows default" escape hatch.
    /// Clearing the legacy key too prevents migration from quietly resurrecting
    /// the old Settings_Speaker value.
    /// </summary>
    public static void Clear()
    {
        PlayerPrefs.DeleteKey(KeyEndpointId);
        PlayerPrefs.DeleteKey(KeyLegacyName);
    }
}
