using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;

/// <summary>
/// Windows capture-device (mic) hot-plug handling.
///
/// When the native device epoch changes, waits a 0.5s settle window (so an
/// unplug burst resolves once), then re-resolves the mic preference against
/// the current endpoints:
///   - a different endpoint gets the selection re-pointed,
///   - the same endpoint while the stream is down gets a re-open,
///   - the same endpoint while the stream is up gets nothing.
/// </summary>
public static class MicRouting
{
    private const float SettleSec = 0.5f;

    private static int lastEpoch;
    private static bool primed;
    private static float settleAt = -1f;

    /// <summary>
    /// Call once per frame. Returns true only on the frame a re-resolve completed. The first call
    /// only records the epoch, so startup never counts as a device change.
    /// </summary>
    public static bool Tick(AppData appData)
    {
        if (appData?.micData == null)
        {
            return false;
        }

        // The mic router watches the render plugin's epoch counter; both wrappers load the same
        // AudioCapture library.
        int epoch = NativeAudioRender.DeviceEpoch;
        if (!primed)
        {
            primed = true;
            lastEpoch = epoch;
            return false;
        }

        if (epoch != lastEpoch)
        {
            lastEpoch = epoch;
            // (Re)start the coalescing window: each topology change pushes
            // the re-resolve 0.5s out, so an unplug storm resolves once.
            settleAt = Time.unscaledTime + SettleSec;
            return false;
        }

        // A settleAt below zero means no change is pending.
        if (settleAt < 0f || Time.unscaledTime < settleAt)
        {
            return false;
        }

        // The pending settle is consumed before enumeration, so after a failed TryGetEndpoints
        // nothing happens until the next epoch change.
        settleAt = -1f;

        if (!NativeAudioMic.TryGetEndpoints(out string[] ids, out string[] labels))
        {
            return false;
        }

        appData.availableMicrophoneIds = ids;
        appData.availableMicrophones = labels;

        string resolved = MicPreference.Resolve(ids, labels);
        if (resolved != appData.micData.selectedMicEndpointId)
        {
            // Re-point: either the saved mic came back or the selection
            // falls back through the order saved → current Windows default
            // → first available.
            Debug.Log($"[MicRouting] Device change: mic '{appData.micData.selectedMicEndpointId}' → '{resolved}'");
            appData.micData.selectedMicEndpointId = resolved;
            appData.micData.selectedMicrophone = MicPreference.LabelFor(ids, labels, resolved);
        }
        else if (NativeAudioMic.WasDeviceLost || !NativeAudioMic.IsCapturing)
        {
            Debug.Log($"[MicRouting] Same mic endpoint but the stream is down ('{resolved}') — re-opening");
            // The selection stays the same; clearing the last-opened ID is how the re-open is
            // requested.
            appData.micData.lastMicEndpointId = null;
        }
        // Same endpoint with the stream up: nothing to do.

        return true;
    }
}
