using System;
using System.Collections;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace UI.WebUI
{
    /// <summary>
    /// Sign in with Apple in a private, framed web window. The backend's social sign-in
    /// gives the Apple authorization URL; the window watches the backend's Apple callback
    /// response for the session token and stops the redirect that follows it; the session
    /// is then handed over as (token, userId, name, email).
    /// </summary>
    public static class WebUIAppleSignIn
    {
        const string CallbackPath = "/api/auth/callback/apple";
        const string DonePath = "/apple-signin-done";

        static int run;
        static WebUIWindow window;

        public static IEnumerator Run(WebUIManager ui, WebUIWindowManager mgr, Action<string, string, string, string> onSession)
        {
            Cancel(ui);
            int thisRun = run;
            string api = LoginService.BaseUrl;

            var start = new JObject { ["provider"] = "apple", ["callbackURL"] = api + DonePath, ["disableRedirect"] = true };
            JObject started = null;
            yield return Request(api + "/api/auth/sign-in/social", "POST", start.ToString(), null, r => started = r);
            string authUrl = started?["url"]?.Value<string>();
            if (string.IsNullOrEmpty(authUrl))
            {
                Fail(mgr, "no authorization url");
                yield break;
            }

            var win = window = ui.CreateWindow(new WebUIWindowOptions
            {
                absoluteUrl = authUrl,
                title = "Sign in with Apple",
                x = 200, y = 120, width = ui.LogicalToPhysical(520), height = ui.LogicalToPhysical(680),
                framed = true, toolWindow = false, showOnReady = true, inPrivate = true,
                profileName = "apple-signin",
                watchResponsesPattern = api + CallbackPath + "*",
                cancelNavPattern = api + DonePath + "*",
            });
            if (win == null)
            {
                Fail(mgr, "window not created");
                yield break;
            }

            string token = null;
            bool finished = false;
            win.Response += (uri, status, headers) =>
            {
                string t = headers?["set-auth-token"]?.Value<string>();
                if (!string.IsNullOrEmpty(t)) token = t;
            };
            win.NavigationCancelled += uri => finished = true;
            win.Closed += () => finished = true;
            while (!finished && run == thisRun) yield return null;

            if (run != thisRun) yield break; // cancelled; Cancel closed the window
            window = null;
            ui.DestroyWindow(win);
            if (string.IsNullOrEmpty(token))
            {
                Fail(mgr, "closed without a session");
                yield break;
            }

            JObject session = null;
            yield return Request(api + "/api/auth/get-session", "GET", null, token, r => session = r);
            var user = session?["user"];
            if (user == null)
            {
                Fail(mgr, "session not readable");
                yield break;
            }
            onSession?.Invoke(token, user["id"]?.Value<string>(), user["name"]?.Value<string>(), user["email"]?.Value<string>());
        }

        public static void Cancel(WebUIManager ui)
        {
            run++;
            if (window == null) return;
            var w = window;
            window = null;
            ui.DestroyWindow(w);
        }

        // The login page learns that its Apple sign-in ended without a session.
        static void Fail(WebUIWindowManager mgr, string reason)
        {
            Debug.LogWarning($"[AppleSignIn] failed: {reason}");
            mgr.Push("apple-signin-failed", reason);
        }

        static IEnumerator Request(string url, string method, string json, string bearer, Action<JObject> done)
        {
            using (var request = new UnityWebRequest(url, method))
            {
                request.downloadHandler = new DownloadHandlerBuffer();
                if (json != null)
                {
                    request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                    request.SetRequestHeader("Content-Type", "application/json");
                }
                if (bearer != null) request.SetRequestHeader("Authorization", "Bearer " + bearer);
                LoginService.ApplyStandardHeaders(request);
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning($"[AppleSignIn] {method} {url} -> {request.responseCode}: {request.error}");
                    yield break;
                }
                try { done(JObject.Parse(request.downloadHandler.text)); }
                catch (Exception e) { Debug.LogWarning($"[AppleSignIn] unreadable reply from {url}: {e.Message}"); }
            }
        }
    }
}
