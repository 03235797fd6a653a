/*
 * Coroutines that call the server's account endpoints at LoginService.BaseUrl: they delete the
 * user, delete a character's relay memory, and read that memory's count. Each one builds a request
 * with a bearer token, adds LoginService's standard headers, and yields until the request
 * finishes. It then reports through one of its two callbacks and disposes the request. Callers run
 * them with StartCoroutine, and either callback may be null.
 */
using System;
using System.Collections;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Account management operations: delete account, reset memory, and fetch memory count.
/// </summary>
public static class AccountService
{
    public static IEnumerator DeleteAccount(
        string authToken,
        Action onSuccess,
        Action<string> onError)
    {
        // Unlike the other two calls, this request sets no timeout of its own.
        var request = UnityWebRequest.Delete(LoginService.BaseUrl + "/api/user");
        request.SetRequestHeader("Authorization", "Bearer " + authToken);
        LoginService.ApplyStandardHeaders(request);
        yield return request.SendWebRequest();

        switch (request.result)
        {
            case UnityWebRequest.Result.Success:
                onSuccess?.Invoke();
                break;

            default:
                // request.error is passed on as is and may be null or empty, whereas the other
                // methods substitute "Request failed".
                onError?.Invoke(request.error);
                break;
        }

        request.Dispose();
    }

    public static IEnumerator ResetMemory(
        string authToken,
        string characterId,
        Action onSuccess,
        Action<string> onError)
    {
        // The character id is URL-escaped so characters such as slashes stay inside one path
        // segment.
        var url = LoginService.BaseUrl + "/api/relay/" + UnityWebRequest.EscapeURL(characterId);
        var request = UnityWebRequest.Delete(url);
        request.SetRequestHeader("Authorization", "Bearer " + authToken);
        LoginService.ApplyStandardHeaders(request);
        request.timeout = 30;
        yield return request.SendWebRequest();

        switch (request.result)
        {
            case UnityWebRequest.Result.Success:
                onSuccess?.Invoke();
                break;

            default:
                onError?.Invoke(string.IsNullOrEmpty(request.error) ? "Request failed" : request.error);
                break;
        }

        request.Dispose();
    }

    public static IEnumerator FetchMemoryCount(
        string authToken,
        string characterId,
        Action<int> onSuccess,
        Action<string> onError)
    {
        var url = LoginService.BaseUrl + "/api/relay/" + UnityWebRequest.EscapeURL(characterId) + "/memory-count";
        var request = UnityWebRequest.Get(url);
        request.SetRequestHeader("Authorization", "Bearer " + authToken);
        LoginService.ApplyStandardHeaders(request);
        request.timeout = 15;
        yield return request.SendWebRequest();

        switch (request.result)
        {
            case UnityWebRequest.Result.Success:
                MemoryCountResponse response = null;
                string parseError = null;
                try
                {
                    // A parse exception or a literal "null" body leaves response null and goes to
                    // onError; a body missing "total" deserializes it as 0 and still counts as
                    // success.
                    response = JsonConvert.DeserializeObject<MemoryCountResponse>(request.downloadHandler.text);
                }
                catch (Exception e)
                {
                    parseError = e.Message;
                }
                if (response != null)
                {
                    onSuccess?.Invoke(response.total);
                }
                else
                {
                    // The exception message is preferred; "Invalid response" covers a null result
                    // that threw nothing.
                    onError?.Invoke(parseError ?? "Invalid response");
                }
                break;

            default:
                onError?.Invoke(string.IsNullOrEmpty(request.error) ? "Request failed" : request.error);
                break;
        }

        request.Dispose();
    }

    /// <summary>
    /// Only the total field is read from the JSON body; any other fields are ignored.
    /// </summary>
    [Serializable]
    private class MemoryCountResponse
    {
        public int total;
    }
}
