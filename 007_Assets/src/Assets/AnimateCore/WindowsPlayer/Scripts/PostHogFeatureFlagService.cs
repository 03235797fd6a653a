using System;
using System.Collections;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Polls the PostHog "subscriptions" feature flag for the signed-in user
/// (BuildConfig.PostHogHost / PostHogApiKey) and reports each answer.
/// </summary>
public static class PostHogFeatureFlagService
{
    public struct SubscriptionsFlag
    {
        public bool enabled;
        public int? approachingThresholdPercent;
    }

    const string FlagKey = "subscriptions";
    const float RefreshIntervalSec = 300f;
    const float UserCheckIntervalSec = 1f;

    public static IEnumerator Run(Func<string> getUserId, Action<SubscriptionsFlag> onFlag)
    {
        if (string.IsNullOrEmpty(BuildConfig.PostHogApiKey))
        {
            Debug.Log("[PostHog] no project key — feature flags keep their defaults.");
            yield break;
        }

        string lastUserId = null;
        float nextRefresh = 0f;
        var wait = new WaitForSecondsRealtime(UserCheckIntervalSec);
        while (true)
        {
            // Fetch when a user signs in or changes, then every RefreshIntervalSec.
            string userId = getUserId();
            if (!string.IsNullOrEmpty(userId) && (userId != lastUserId || Time.realtimeSinceStartup >= nextRefresh))
            {
                lastUserId = userId;
                nextRefresh = Time.realtimeSinceStartup + RefreshIntervalSec;
                yield return Fetch(userId, onFlag);
            }
            yield return wait;
        }
    }

    static IEnumerator Fetch(string userId, Action<SubscriptionsFlag> onFlag)
    {
        var body = new JObject { ["api_key"] = BuildConfig.PostHogApiKey, ["distinct_id"] = userId };
        using (var request = new UnityWebRequest(BuildConfig.PostHogHost.TrimEnd('/') + "/decide/?v=3", "POST"))
        {
            request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body.ToString(Newtonsoft.Json.Formatting.None)));
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                Debug.LogWarning($"[PostHog] flags request failed ({request.responseCode}): {request.error}");
                yield break;
            }

            SubscriptionsFlag flag;
            try
            {
                if (!TryParse(request.downloadHandler.text, out flag)) yield break;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[PostHog] unreadable flags response: {e.Message}");
                yield break;
            }
            onFlag?.Invoke(flag);
        }
    }

    // A flag that is absent from the answer keeps the caller's default.
    static bool TryParse(string json, out SubscriptionsFlag flag)
    {
        flag = default;
        var response = JObject.Parse(json);
        var value = response["featureFlags"]?[FlagKey];
        if (value == null || value.Type == JTokenType.Null) return false;

        // A variant name counts as enabled.
        flag.enabled = value.Type == JTokenType.Boolean ? value.Value<bool>() : value.Type == JTokenType.String;

        var payload = response["featureFlagPayloads"]?[FlagKey];
        if (payload?.Type == JTokenType.String) payload = JToken.Parse(payload.Value<string>());
        var threshold = (payload as JObject)?["approachingThresholdPercent"];
        if (threshold != null && threshold.Type == JTokenType.Integer) flag.approachingThresholdPercent = threshold.Value<int>();
        return true;
    }
}
