using UnityEngine;
using NativeRendering = NativeAudioRender;

/// <summary>
/// Windows render-device (speaker) hot-plug handling.
///
/// When the native device epoch changes, waits a 0.5s settle window so a
/// burst of changes resolves once, then refreshes the endpoint list and
/// re-resolves the speaker preference.
/// </summary>
public static class SpeakerRouting
{
    private const float SettleSec = 0.5f;

    private static int lastEpoch;
    private static bool primed;
    private static float settleAt = -1f;

    /// <summary>
    /// Uses the same epoch priming and 0.5s settle as MicRouting, but returns true after every
    /// completed settle, whether or not the speaker changed.
    /// </summary>
    public static bool Tick(AppData appData)
    {
        if (appData == null)
        {
            return false;
        }

        int epoch = NativeRendering.DeviceEpoch;
        if (!primed)
        {
            primed = true;
            lastEpoch = epoch;
            return false;
        }

        if (epoch != lastEpoch)
        {
            lastEpoch = epoch;
            settleAt = Time.unscaledTime + SettleSec;
            return false;
        }

        if (settleAt < 0f || Time.unscaledTime < settleAt)
        {
            return false;
        }

        settleAt = -1f;

        // Stored in appData before resolving, so the preference is matched against the same
        // snapshot that appData keeps.
        appData.availableSpeakerEndpoints = AudioEndpoints.GetRenderEndpoints();

        string resolved = SpeakerPreference.Resolve(appData.availableSpeakerEndpoints);
        // For the same speaker nothing is re-opened here, unlike MicRouting.
        if (resolved != appData.selectedSpeakerId)
        {
            Debug.Log($"[SpeakerRouting] Device change: speaker '{appData.selectedSpeakerId}' → '{resolved}'");
            appData.selectedSpeakerId = resolved;
        }
        return true;
    }
}
