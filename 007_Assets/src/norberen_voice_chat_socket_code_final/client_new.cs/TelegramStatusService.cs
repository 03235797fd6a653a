using System;
using System.Collections;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Telegram Transcript Relay status. GET /api/agentic-chats/telegram/managed-bots/status
/// returns { bots: [{ botId, botUsername, characterId, status }] }.
/// </summary>
public static class TelegramStatusService
{
    [Serializable]
    public class StatusResponse
    {
        public Bot[] bots;
    }

    [Serializable]
    public class Bot
    {
        public string botId;
        public string botUsername;
        public string characterId;
        public string status;
    }

    public static IEnumerator GetBots(
        string baseUrl, string authToken,
        Action<Bot[]> onSuccess, Action<string> onError,
        Action onUnauthorized = null)
    {
        var request = UnityWebRequest.Get($"{baseUrl}/api/agentic-chats/telegram/managed-bots/status");
        request.SetRequestHeader("Authorization", $"Bearer {authToken}");
        LoginService.ApplyStandardHeaders(request);

        yield return request.SendWebRequest();

        if (request.responseCode == 401)
        {
            request.Dispose();
            onUnauthorized?.Invoke();
            yield break;
        }

        if (request.result == UnityWebRequest.Result.Success)
        {
            try
            {
                var resp = JsonConvert.DeserializeObject<StatusResponse>(request.downloadHandler.text);
                onSuccess?.Invoke(resp?.bots ?? Array.Empty<Bot>());
            }
            catch (Exception e)
            {
                onError?.Invoke(e.Message);
            }
        }
        else
        {
            string body = request.downloadHandler?.text ?? "";
            onError?.Invoke($"{request.error} | body: {body}");
        }

        request.Dispose();
    }
}
