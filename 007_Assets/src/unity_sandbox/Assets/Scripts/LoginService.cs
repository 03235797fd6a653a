using System;
using System.Collections;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Auth client for the Animate API.
/// Uses Unity's built-in UnityWebRequest (UTF-8 encoded). No external HTTP dependency.
/// </summary>
public static class LoginService
{
    /// <summary>Sent as <c>X-Client-App</c> on every request.</summary>
    public const string ClientAppHeader = "animate-unity-v1";

    /// <summary>Base URL for the auth endpoints. Resolved from BuildConfig.</summary>
    public static string BaseUrl => BuildConfig.ApiUrl;

    /// <summary>Standard headers every app request should carry, so the back-end
    /// can attribute every request to a client app + build, platform and language.</summary>
    public static void ApplyStandardHeaders(UnityWebRequest request)
    {
        request.SetRequestHeader("X-Client-App", ClientAppHeader);
        request.SetRequestHeader("Origin", BaseUrl);
        request.SetRequestHeader("X-App-Version", Application.version);
        request.SetRequestHeader("X-Platform", "windows");
        var lang = AppLanguage.Current;
        if (!string.IsNullOrEmpty(lang))
            request.SetRequestHeader("X-App-Language", lang);
    }

    const string KeyToken = "Auth_Token";
    const string KeyUserId = "Auth_UserId";
    const string KeyUserName = "Auth_UserName";
    const string KeyUserEmail = "Auth_UserEmail";
    const string KeyOnboardingComplete = "Onboarding_Complete";
    const string KeySelectedCharacter = "Settings_SelectedCharacter";
    const string KeySelectedSceneId = "Settings_SelectedSceneId";
    #region Auth state

    /// <summary>
    /// An empty stored token counts as signed out. SaveAuth writes "" for a null token, so that
    /// also reads as signed out.
    /// </summary>
    public static bool HasStoredAuth => !string.IsNullOrEmpty(PlayerPrefs.GetString(KeyToken, ""));

    public static (string token, string userId) LoadAuth()
    {
        string token = PlayerPrefs.GetString(KeyToken, "");
        string userId = PlayerPrefs.GetString(KeyUserId, "");
        return (token, userId);
    }

    /// <summary>
    /// A null name or email keeps the stored value, while an empty string overwrites it.
    /// </summary>
    public static void SaveAuth(string token, string userId, string name = null, string email = null)
    {
        PlayerPrefs.SetString(KeyToken, token ?? "");
        PlayerPrefs.SetString(KeyUserId, userId ?? "");
        if (name != null) PlayerPrefs.SetString(KeyUserName, name);
        if (email != null) PlayerPrefs.SetString(KeyUserEmail, email);
        PlayerPrefs.Save();
    }

    public static string LoadUserName() => PlayerPrefs.GetString(KeyUserName, "");
    public static string LoadUserEmail() => PlayerPrefs.GetString(KeyUserEmail, "");
    public static string LoadSelectedCharacter() => PlayerPrefs.GetString(KeySelectedCharacter, "");
    public static string LoadSelectedSceneId() => PlayerPrefs.GetString(KeySelectedSceneId, "");

    public static void SaveSelectedCharacter(string characterId, string sceneId)
    {
        PlayerPrefs.SetString(KeySelectedCharacter, characterId ?? "");
        PlayerPrefs.SetString(KeySelectedSceneId, sceneId ?? "");
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Also wipes the selected character and scene, but keeps the onboarding flag. Only
    /// ClearOnboardingState removes that flag.
    /// </summary>
    public static void ClearAuth()
    {
        PlayerPrefs.DeleteKey(KeyToken);
        PlayerPrefs.DeleteKey(KeyUserId);
        PlayerPrefs.DeleteKey(KeyUserName);
        PlayerPrefs.DeleteKey(KeyUserEmail);
        PlayerPrefs.DeleteKey(KeySelectedCharacter);
        PlayerPrefs.DeleteKey(KeySelectedSceneId);
        PlayerPrefs.Save();
    }

    #endregion

    #region Onboarding state

    /// <summary>True once the user has reached the terminal step of the
    /// onboarding funnel. Cleared by ClearOnboardingState.</summary>
    public static bool IsOnboardingComplete => PlayerPrefs.GetInt(KeyOnboardingComplete, 0) == 1;

    /// <summary>Hard reset for the onboarding-handoff state: wipes the
    /// completion flag AND the auth state, so the next login can't auto-bypass
    /// the funnel against stale credentials.</summary>
    public static void ClearOnboardingState()
    {
        PlayerPrefs.DeleteKey(KeyOnboardingComplete);
        // ClearAuth ends with PlayerPrefs.Save, which also persists the flag deletion above.
        ClearAuth();
    }

    public static void MarkOnboardingComplete()
    {
        PlayerPrefs.SetInt(KeyOnboardingComplete, 1);
        PlayerPrefs.Save();
    }

    #endregion

    #region API — Auth (web client)

    /// <summary>POST /api/auth/sign-in/email → onSuccess(AuthResponse) or onError(message).</summary>
    public static IEnumerator SignInEmail(string email, string password,
        Action<AuthResponse> onSuccess, Action<string> onError)
    {
        string json = JsonConvert.SerializeObject(new { email, password });
        yield return PostAuth("/api/auth/sign-in/email", json, onSuccess, onError);
    }

    /// <summary>POST /api/auth/sign-up/email with name, email, password → onSuccess(AuthResponse) or onError(message).</summary>
    public static IEnumerator SignUpEmail(string name, string email, string password,
        Action<AuthResponse> onSuccess, Action<string> onError)
    {
        string json = JsonConvert.SerializeObject(new { name, email, password });
        yield return PostAuth("/api/auth/sign-up/email", json, onSuccess, onError);
    }

    /// <summary>POST /api/auth/sign-in/anonymous with an empty JSON body.
    /// Returns a session tied to an anonymous user.</summary>
    public static IEnumerator SignInAnonymous(Action<AuthResponse> onSuccess, Action<string> onError)
    {
        // Sent as "{}" rather than empty, so the body is still valid JSON under the
        // application/json header.
        yield return PostAuth("/api/auth/sign-in/anonymous", "{}", onSuccess, onError);
    }

    public static IEnumerator SignInSocial(string provider, string idToken,
        Action<AuthResponse> onSuccess, Action<string> onError)
    {
        // Body shape: {"provider":provider,"idToken":{"token":idToken}}.
        string json = JsonConvert.SerializeObject(new { provider, idToken = new { token = idToken } });
        yield return PostAuth("/api/auth/sign-in/social", json, onSuccess, onError);
    }

    static IEnumerator PostAuth(string path, string jsonBody, Action<AuthResponse> onSuccess, Action<string> onError)
    {
        string url = BaseUrl + path;
        var request = new UnityWebRequest(url, "POST");
        request.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(jsonBody));
        request.downloadHandler = new DownloadHandlerBuffer();
        request.SetRequestHeader("Content-Type", "application/json");
        ApplyStandardHeaders(request);

        yield return request.SendWebRequest();

        if (request.result == UnityWebRequest.Result.Success)
        {
            try
            {
                var data = JsonConvert.DeserializeObject<AuthResponse>(request.downloadHandler.text);
                // Token may be top-level (anonymous) or nested under session (email).
                string token = data.token ?? data.session?.token;
                // userId comes from user.id, else session.userId. A null value is saved as "".
                string userId = data.user?.id ?? data.session?.userId;
                // A success status with no token is reported as an error, and nothing is saved.
                if (!string.IsNullOrEmpty(token))
                {
                    // Auth is stored before onSuccess so the callback already sees HasStoredAuth
                    // as true.
                    SaveAuth(token, userId ?? "", data.user?.name, data.user?.email);
                    onSuccess?.Invoke(data);
                }
                else
                    onError?.Invoke("No token in response");
            }
            catch (Exception e)
            {
                // An empty body deserializes to null, so reading data.token throws and its message
                // goes to onError.
                onError?.Invoke(e.Message);
            }
        }
        else
        {
            // Better Auth wraps errors as { "message": "...", "code": "..." } in the body.
            // Surface the actual message instead of UnityWebRequest's generic HTTP reason.
            string serverMsg = request.error;
            string body = request.downloadHandler?.text;
            try
            {
                if (!string.IsNullOrEmpty(body))
                {
                    var err = JsonConvert.DeserializeObject<AuthErrorBody>(body);
                    if (!string.IsNullOrEmpty(err?.message)) serverMsg = err.message;
                }
            }
            catch { /* body wasn't JSON — fall back to HTTP error string */ }
            // Log the raw body too — UnityWebRequest's `request.error` is sometimes
            // generic and hides the server's real error message.
            if (!string.IsNullOrEmpty(body))
                Debug.LogWarning($"[LoginService] {path} → {request.responseCode}, body: {body}");
            onError?.Invoke(serverMsg);
        }
        // Every path through the success and error branches reaches this single Dispose.
        request.Dispose();
    }

    /// <summary>
    /// Only message is read from error bodies. Any other fields are ignored.
    /// </summary>
    [Serializable]
    private class AuthErrorBody
    {
        public string message;
    }

    /// <summary>
    /// Either token or session.token carries the session token depending on the endpoint. PostAuth
    /// takes the top-level one first.
    /// </summary>
    [Serializable]
    public class AuthResponse
    {
        public string token;              // top-level (anonymous)
        public AuthUser user;
        public AuthSession session;
    }

    [Serializable]
    public class AuthUser
    {
        public string id;
        public string email;
        public string name;
    }

    [Serializable]
    public class AuthSession
    {
        public string id;
        public string token;
        public string userId;
    }

    #endregion
}
