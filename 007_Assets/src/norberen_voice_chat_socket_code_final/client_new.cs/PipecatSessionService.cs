using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>Backend voice-session bootstrap (POST /api/voice/session).</summary>
public static class PipecatSessionService
{
    [Serializable]
    public class VoiceSessionResponse
    {
        public string token;
        public string wsUrl;
        public string sessionId;
    }

    /// <summary>
    /// Create a backend voice session, forwarding the analytics sessionId (when
    /// non-empty) as `posthogSessionId`. onSuccess gets the session response.
    /// </summary>
    public static IEnumerator CreateSession(string baseUrl, string authToken, string characterId,
        Action<VoiceSessionResponse> onSuccess, Action<string> onError,
        Action onUnauthorized = null, string posthogSessionId = null,
        Action onInsufficientCredits = null)
    {
        // serialized via JObject (not string interpolation) so characterId is JSON-escaped
        var bodyObj = new JObject { ["characterId"] = characterId };
        if (!string.IsNullOrEmpty(posthogSessionId))
            bodyObj["posthogSessionId"] = posthogSessionId;

        var body = JsonConvert.SerializeObject(bodyObj);

        var request = new UnityWebRequest($"{baseUrl}/api/voice/session", "POST");
        request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
        request.downloadHandler = new DownloadHandlerBuffer();
        request.SetRequestHeader("Content-Type", "application/json");
        request.SetRequestHeader("Authorization", $"Bearer {authToken}");
        LoginService.ApplyStandardHeaders(request);

        yield return request.SendWebRequest();

        if (request.responseCode == 401)
        {
            request.Dispose();
            onUnauthorized?.Invoke();
            yield break;
        }

        if (request.responseCode == 402)
        {
            request.Dispose();
            onInsufficientCredits?.Invoke();
            yield break;
        }

        if (request.result == UnityWebRequest.Result.Success)
        {
            try
            {
                var resp = JsonConvert.DeserializeObject<VoiceSessionResponse>(request.downloadHandler.text);
                if (!string.IsNullOrEmpty(resp?.token) && !string.IsNullOrEmpty(resp?.wsUrl))
                    onSuccess?.Invoke(resp);
                else
                    onError?.Invoke("Missing token or wsUrl in response");
            }
            catch (System.Exception e)
            {
                onError?.Invoke(e.Message);
            }
        }
        else
        {
            string responseBody = request.downloadHandler?.text ?? "";
            onError?.Invoke($"{request.error} | body: {responseBody}");
        }

        request.Dispose();
    }
}
