using System;
using System.Collections;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Telegram Transcript Relay setup. POST /api/agentic-chats/telegram/managed-bots/init
/// returns { deepLinkUrl, suggestedUsername, suggestedName, linkToken }; the client
/// opens the deep link to create the bot in Telegram.
/// </summary>
public static class TelegramLinkService
{
    [Serializable]
    public class InitResponse
    {
        public string deepLinkUrl;
        public string suggestedUsername;
        public string suggestedName;
        public string linkToken;
    }

    public static IEnumerator Init(
        string baseUrl, string authToken, string characterId,
        Action<InitResponse> onSuccess, Action<string> onError,
        Action onUnauthorized = null)
    {
        var body = JsonConvert.SerializeObject(new { characterId });
        var request = new UnityWebRequest($"{baseUrl}/api/agentic-chats/telegram/managed-bots/init", "POST");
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

        if (request.result == UnityWebRequest.Result.Success)
        {
            try
            {
                var resp = JsonConvert.DeserializeObject<InitResponse>(request.downloadHandler.text);
                if (!string.IsNullOrEmpty(resp?.deepLinkUrl))
                    onSuccess?.Invoke(resp);
                else
                    onError?.Invoke("Missing deepLinkUrl in response");
            }
            catch (Exception e)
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
