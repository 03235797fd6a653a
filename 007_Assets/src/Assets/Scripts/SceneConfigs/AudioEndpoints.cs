using System;
using System.Collections.Generic;
using NAudio.CoreAudioApi;
using UnityEngine;

/// <summary>One WASAPI render endpoint.
/// <c>Id</c> is the MMDevice id (<c>{0.0.0.00000000}.{GUID}</c>) persisted
/// as the settings value; <c>Label</c> is the friendly name for display.</summary>
public readonly struct AudioEndpoint
{
    public readonly string Id;
    public readonly string Label;

    public AudioEndpoint(string id, string label)
    {
        Id = id;
        Label = label;
    }
}

/// <summary>Enumerates and resolves WASAPI render endpoints for the
/// output settings panel.</summary>
public static class AudioEndpoints
{
    /// <summary>Active render endpoints, ordered as WASAPI reports them.
    /// Disabled/unplugged endpoints are excluded.</summary>
    public static AudioEndpoint[] GetRenderEndpoints()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            MMDeviceCollection collection = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
            var result = new List<AudioEndpoint>(collection.Count);
            // Each device is disposed once its id and name are copied; AudioEndpoint keeps only
            // the strings.
            foreach (MMDevice device in collection)
            {
                using (device)
                {
                    result.Add(new AudioEndpoint(device.ID, device.FriendlyName));
                }
            }
            return result.ToArray();
        }
        catch (Exception e)
        {
            Debug.LogWarning("[AudioEndpoints] Enumerating render endpoints failed: " + e.Message);
            return Array.Empty<AudioEndpoint>();
        }
    }

    /// <summary>The system default render endpoint's id. False when there is
    /// no default (e.g. a headless build machine with no audio device).</summary>
    public static bool TryGetDefaultRenderId(out string id)
    {
        id = null;
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // Checked first so the no-default case returns false with a plain log instead of
            // reaching GetDefaultAudioEndpoint.
            if (!enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
            {
                Debug.Log("[AudioEndpoints] No default render endpoint");
                return false;
            }
            MMDevice device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            // The device is disposed whether or not reading its ID succeeds; the id string
            // outlives it.
            try
            {
                id = device?.ID;
                return !string.IsNullOrEmpty(id);
            }
            finally
            {
                device?.Dispose();
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("[AudioEndpoints] Querying default render endpoint failed: " + e.Message);
            return false;
        }
    }

    /// <summary>Resolves a render endpoint by id, or null when the id is empty,
    /// unknown, or the endpoint is not currently Active (e.g. pinned to a
    /// speaker that is now unplugged). Caller owns and disposes the device.</summary>
    public static MMDevice OpenRenderDevice(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }
        try
        {
            // The enumerator is disposed on return; the returned device is not, and passes to the
            // caller.
            using var enumerator = new MMDeviceEnumerator();
            MMDevice device = enumerator.GetDevice(id);
            if (device == null)
            {
                return null;
            }
            // Non-active devices are disposed here because the caller receives only null.
            if (device.State != DeviceState.Active)
            {
                Debug.Log($"[AudioEndpoints] Endpoint '{id}' is {device.State}, not Active");
                device.Dispose();
                return null;
            }
            return device;
        }
        catch (Exception e)
        {
            // An id that cannot be resolved, or any other failure, ends here as null with an info
            // log rather than a warning.
            Debug.Log("[AudioEndpoints] Endpoint '" + id + "' unavailable: " + e.Message);
            return null;
        }
    }

    /// <summary>Resolves the system default render endpoint, or null when
    /// there is none. Caller owns and disposes the device.</summary>
    public static MMDevice OpenDefaultRenderDevice()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            if (!enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
            {
                return null;
            }
            return enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[AudioEndpoints] Opening default render endpoint failed: " + e.Message);
            return null;
        }
    }

    /// <summary>True when <paramref name="id"/> matches one of
    /// <paramref name="endpoints"/> (ordinal match — MMDevice ids are exact GUIDs).</summary>
    public static bool Contains(AudioEndpoint[] endpoints, string id)
    {
        // A null array or empty id is never contained; a case difference is a mismatch.
        if (endpoints == null || string.IsNullOrEmpty(id))
        {
            return false;
        }
        for (int i = 0; i < endpoints.Length; ++i)
        {
            if (string.Equals(endpoints[i].Id, id, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Friendly names for display, parallel to
    /// <paramref name="endpoints"/>.</summary>
    public static string[] Labels(AudioEndpoint[] endpoints)
    {
        // Labels and Ids produce arrays of the same length and order, so an index chosen in one
        // picks the same endpoint in the other.
        if (endpoints == null)
        {
            return Array.Empty<string>();
        }
        var result = new string[endpoints.Length];
        for (int i = 0; i < endpoints.Length; ++i)
        {
            result[i] = endpoints[i].Label;
        }
        return result;
    }

    /// <summary>Endpoint ids carried by <see cref="AudioEndpoint"/>, parallel to
    /// the <paramref name="endpoints"/> given — i.e. the dropdown value list
    /// paired with the <see cref="Labels"/> display list.</summary>
    public static string[] Ids(AudioEndpoint[] endpoints)
    {
        if (endpoints == null)
        {
            return Array.Empty<string>();
        }
        var result = new string[endpoints.Length];
        for (int i = 0; i < endpoints.Length; ++i)
        {
            result[i] = endpoints[i].Id;
        }
        return result;
    }

    /// <summary>Resolves a persisted legacy speaker name to an endpoint id by
    /// its FriendlyName.
    /// <para>An exact (case-insensitive) name match wins. Otherwise a prefix
    /// match is accepted only when exactly one endpoint shares the prefix;
    /// several matches are ambiguous and rejected.</para>
    /// <para>Returns null when nothing matches unambiguously; the caller falls
    /// back to the default rather than guessing.</para></summary>
    public static string ResolveLegacyName(AudioEndpoint[] endpoints, string legacyName)
    {
        if (endpoints == null || endpoints.Length == 0 || string.IsNullOrEmpty(legacyName))
        {
            return null;
        }

        // Exact matches are checked over all endpoints before any prefix, so "Speakers" picks
        // "Speakers" even when "Speakers (USB)" also exists.
        for (int i = 0; i < endpoints.Length; ++i)
        {
            if (string.Equals(endpoints[i].Label, legacyName, StringComparison.OrdinalIgnoreCase))
            {
                return endpoints[i].Id;
            }
        }

        string prefixMatch = null;
        for (int i = 0; i < endpoints.Length; ++i)
        {
            string friendly = endpoints[i].Label;
            // Example: "Headphones (Rea" resolves when a single label starts with it; endpoints
            // with empty labels are never candidates.
            if (string.IsNullOrEmpty(friendly) || !friendly.StartsWith(legacyName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // A second prefix hit returns null at once rather than taking the first.
            if (prefixMatch != null)
            {
                Debug.Log($"[AudioEndpoints] Legacy speaker name '{legacyName}' is ambiguous (truncated to a prefix shared by several endpoints) — falling back to the default");
                return null;
            }
            prefixMatch = endpoints[i].Id;
        }

        if (prefixMatch != null)
        {
            Debug.Log($"[AudioEndpoints] Migrated legacy speaker name '{legacyName}' → '{prefixMatch}'");
        }
        return prefixMatch;
    }
}
