/*
 * Runs an OAuth authorization-code sign-in with PKCE from a Unity coroutine. SignIn makes a random
 * verifier and its SHA-256 challenge, finds a free loopback port, starts an HttpListener on it and
 * opens the consent URL in the default browser. A thread-pool worker waits for the one redirect,
 * reads code or error from its query string, answers with an HTML page built from cached
 * StreamingAssets images, then stops the listener. Meanwhile the coroutine polls each frame until
 * the worker finishes, the deadline passes, RequestCancel is called, or focus returns without a
 * callback. On success ExchangeCodeForIdToken posts the code and verifier to the token endpoint
 * and passes the id_token to onIdToken; failures are reported as one message through onError.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
/// <summary>
/// Google Sign-In for Unity — simple loopback server.
/// Opens browser → Google consent → redirect to localhost:PORT (data lands in our
/// HttpListener) → we serve a "signed in" page → we exchange the code for an ID token.
/// Uses PKCE (code_verifier/code_challenge).
/// </summary>
public static class GoogleSignInService
{
    const string AuthEndpoint = "https://accounts.google.com/o/oauth2/v2/auth";
    const string TokenEndpoint = "https://oauth2.googleapis.com/token";
    const string Scopes = "openid email profile";

    /// <summary>
    /// Read from BuildConfig on each access; when the secret is empty, the token request leaves out
    /// client_secret.
    /// </summary>
    public static string GoogleClientId => BuildConfig.GoogleClientId;
    public static string GoogleClientSecret => BuildConfig.GoogleClientSecret;

    /// <summary>
    /// Shared by all sign-ins because it is static: set by RequestCancel, read once per frame by
    /// the wait loop, and cleared on entry to SignIn and again after a cancel or timeout.
    /// </summary>
    static volatile bool cancelRequested;

    /// <summary>Ask the running SignIn enumerator to stop and report cancel.
    /// Safe to call even when no sign-in is in progress.</summary>
    public static void RequestCancel() { cancelRequested = true; }

    /// <summary>Run PKCE sign-in via default browser + simple loopback server.
    /// Returns the Google ID token via onIdToken, or error via onError.</summary>
    public static IEnumerator SignIn(Action<string> onIdToken, Action<string> onError)
    {
        // Reset cancel flag at start so a stale request from a prior attempt
        // doesn't immediately abort this one.
        cancelRequested = false;

        // The challenge goes into the consent URL and the verifier only into the token exchange,
        // so both calls must use this same pair.
        string verifier = GenerateCodeVerifier();
        string challenge = GenerateCodeChallenge(verifier);

        // The port, and so redirectUri, must be identical in the consent URL and the exchange,
        // trailing slash included, or the server rejects the code.
        int port = FindFreePort();
        string redirectUri = $"http://localhost:{port}/";

        // Start listener BEFORE opening the browser so Google's redirect has
        // somewhere to land.
        HttpListener listener;
        try
        {
            listener = new HttpListener();
            // HttpListener requires prefixes to end with "/", which also matches redirectUri.
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
        }
        catch (Exception ex)
        {
            // The browser has not been opened yet, so the coroutine ends without waiting for
            // anything.
            onError?.Invoke("Failed to start local server: " + ex.Message);
            yield break;
        }

        // Variable values are percent-escaped; code_challenge_method=S256 tells the server the
        // challenge is a SHA-256 hash, matching GenerateCodeChallenge.
        string authUrl = AuthEndpoint
            + "?client_id=" + Uri.EscapeDataString(GoogleClientId)
            + "&redirect_uri=" + Uri.EscapeDataString(redirectUri)
            + "&response_type=code"
            + "&scope=" + Uri.EscapeDataString(Scopes)
            + "&code_challenge=" + Uri.EscapeDataString(challenge)
            + "&code_challenge_method=S256"
            + "&access_type=offline"
            + "&prompt=consent";

        Debug.Log($"[GoogleSignIn] Opening browser for Google auth on port {port}");
        Debug.Log($"[GoogleSignIn] code_challenge={challenge}");
        Debug.Log($"[GoogleSignIn] authUrl={authUrl} (len={authUrl.Length})");
        // Opened only after listener.Start, so the redirect cannot arrive before the listener is
        // accepting.
        OpenUrlInDefaultBrowser(authUrl);

        // These locals are captured by the worker lambda and written on a pool thread; done is set
        // last, in finally, and the coroutine reads authCode and listenError only after it sees
        // done.
        string authCode = null;
        string listenError = null;
        bool done = false;

        // Track focus loss/regain so we can detect "user cancelled by switching
        // tabs". Application.focusChanged fires on the main Unity thread.
        bool appLostFocus = false;
        bool appRegainedFocus = false;
        // A focus gain counts only after a loss has been seen, so a gain with no earlier loss does
        // not arm the grace timer.
        void OnFocusChanged(bool hasFocus)
        {
            if (!hasFocus) { appLostFocus = true; return; }
            if (appLostFocus) appRegainedFocus = true;
        }
        // Subscribed only once the listener has started, and removed right after the wait loop,
        // before any onError call or token exchange.
        Application.focusChanged += OnFocusChanged;

        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                // Blocks until one request arrives; only that single request is handled before
                // finally stops the listener.
                var ctx = listener.GetContext();
                var qs = ctx.Request.QueryString;

                // An error parameter wins over any code; for example ?error=access_denied gives
                // "Google auth error: access_denied" and the failure page.
                string err = qs["error"];
                if (!string.IsNullOrEmpty(err))
                {
                    listenError = $"Google auth error: {err}";
                }
                else
                {
                    authCode = qs["code"];
                    if (string.IsNullOrEmpty(authCode))
                        listenError = "No authorization code in callback";
                }

                // The failure text is HTML-encoded because it carries a raw query value; the
                // length is set explicitly before writing the UTF-8 bytes.
                string body = string.IsNullOrEmpty(authCode)
                    ? BuildCallbackPage("Sign-in failed", WebUtility.HtmlEncode(listenError))
                    : BuildCallbackPage("You're signed in!", "You can now close this tab");
                byte[] bodyBytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.ContentType = "text/html";
                ctx.Response.ContentLength64 = bodyBytes.Length;
                ctx.Response.OutputStream.Write(bodyBytes, 0, bodyBytes.Length);
                ctx.Response.Close();
            }
            catch (Exception ex)
            {
                // Exceptions whose message contains "close" are ignored as the listener being shut
                // from the coroutine; an error already recorded is kept.
                if (listenError == null && !ex.Message.Contains("close"))
                    listenError = "Listener error: " + ex.Message;
            }
            finally
            {
                // done is set in finally so the coroutine stops waiting even when the worker
                // throws.
                try { listener.Stop(); listener.Close(); } catch { }
                done = true;
            }
        });

        const float TIMEOUT = 120f;
        // unscaledTime keeps the 120 s deadline and the grace period running even when
        // Time.timeScale is changed or zero.
        float deadline = Time.unscaledTime + TIMEOUT;

        // Cancel detection: once the user switches back to our window (focus
        // regained) after having left it (focus lost), wait 2s — if the callback
        // hasn't arrived by then, treat it as cancelled instead of waiting out
        // the 120 s timeout.
        const float FOCUS_GRACE_SECONDS = 2f;
        // Negative means the grace timer is not armed; it is armed once, at the first regain, e.g.
        // regain at t=30 gives a cancel deadline of 32.
        float cancelDeadline = -1f;

        // Each pass yields one frame; the loop ends on done, timeout, explicit cancel or grace
        // expiry.
        while (!done && Time.unscaledTime < deadline)
        {
            // Explicit cancel signal from the UI — polled once per frame.
            if (cancelRequested) break;

            if (appRegainedFocus && cancelDeadline < 0f)
                cancelDeadline = Time.unscaledTime + FOCUS_GRACE_SECONDS;
            // The !done check lets a callback that landed within the grace period still be used.
            if (cancelDeadline > 0f && Time.unscaledTime >= cancelDeadline && !done)
                break;
            yield return null;
        }

        Application.focusChanged -= OnFocusChanged;

        // The worker is still blocked in GetContext here; stopping the listener unblocks it so the
        // pool thread also ends.
        if (!done)
        {
            try { listener.Stop(); listener.Close(); } catch { }
            // Cancel (focus or explicit) and timeout get separate messages so
            // the UI can decide how loud to be.
            bool focusCancel = cancelDeadline > 0f;
            bool explicitCancel = cancelRequested;
            cancelRequested = false;
            onError?.Invoke((focusCancel || explicitCancel) ? "Sign-in cancelled" : "Sign-in timed out");
            yield break;
        }

        // done with an error covers a callback error parameter, a missing code, or a listener
        // exception.
        if (!string.IsNullOrEmpty(listenError))
        {
            onError?.Invoke(listenError);
            yield break;
        }

        Debug.Log($"[GoogleSignIn] Exchange — redirect_uri={redirectUri}");
        // Runs as a nested coroutine, so SignIn finishes only after the exchange reports.
        yield return ExchangeCodeForIdToken(authCode, redirectUri, verifier, onIdToken, onError);
    }

    static IEnumerator ExchangeCodeForIdToken(
        string code, string redirectUri, string codeVerifier,
        Action<string> onIdToken, Action<string> onError)
    {
        var sb = new StringBuilder();
        // Form-encoded body; the server checks that code_verifier hashes to the challenge sent
        // earlier.
        sb.Append("code=").Append(Uri.EscapeDataString(code));
        sb.Append("&client_id=").Append(Uri.EscapeDataString(GoogleClientId));
        sb.Append("&redirect_uri=").Append(Uri.EscapeDataString(redirectUri));
        sb.Append("&grant_type=authorization_code");
        sb.Append("&code_verifier=").Append(Uri.EscapeDataString(codeVerifier));
        // client_secret is appended only when one is configured.
        if (!string.IsNullOrEmpty(GoogleClientSecret))
            sb.Append("&client_secret=").Append(Uri.EscapeDataString(GoogleClientSecret));

        byte[] body = Encoding.UTF8.GetBytes(sb.ToString());

        var request = new UnityWebRequest(TokenEndpoint, "POST");
        request.uploadHandler = new UploadHandlerRaw(body);
        request.downloadHandler = new DownloadHandlerBuffer();
        request.SetRequestHeader("Content-Type", "application/x-www-form-urlencoded");
        yield return request.SendWebRequest();

        // The message prefers error_description, then error, then request.error; e.g. a body of
        // {"error":"invalid_grant"} yields "invalid_grant", and a non-JSON body leaves
        // request.error.
        if (request.result != UnityWebRequest.Result.Success)
        {
            string resp = request.downloadHandler?.text ?? "";
            Debug.LogError($"[GoogleSignIn] Token exchange failed: {request.error}\n{resp}");
            string userMessage = request.error;
            try
            {
                var errResp = JsonConvert.DeserializeObject<TokenErrorResponse>(resp);
                if (!string.IsNullOrEmpty(errResp?.error_description)) userMessage = errResp.error_description;
                else if (!string.IsNullOrEmpty(errResp?.error)) userMessage = errResp.error;
            }
            catch { }
            onError?.Invoke(userMessage);
            // The request is disposed on each exit path of this method.
            request.Dispose();
            yield break;
        }

        try
        {
            var tokenResp = JsonConvert.DeserializeObject<TokenResponse>(request.downloadHandler.text);
            // A successful response without id_token is treated as an error; access and refresh
            // tokens are parsed but not passed on.
            if (string.IsNullOrEmpty(tokenResp?.id_token))
            {
                onError?.Invoke("No id_token in token response");
                request.Dispose();
                yield break;
            }
            Debug.Log("[GoogleSignIn] Got ID token");
            onIdToken?.Invoke(tokenResp.id_token);
        }
        catch (Exception ex)
        {
            onError?.Invoke("Failed to parse token response: " + ex.Message);
        }
        request.Dispose();
    }

    static string GenerateCodeVerifier()
    {
        // 32 bytes encode to 44 base64 characters with one '=' pad, so the verifier is 43
        // characters after trimming.
        var bytes = new byte[32];
        using (var rng = RandomNumberGenerator.Create())
            rng.GetBytes(bytes);
        return Base64UrlEncode(bytes);
    }

    static string GenerateCodeChallenge(string verifier)
    {
        using (var sha = SHA256.Create())
        {
            // ASCII suffices because the verifier contains only base64url characters.
            byte[] hash = sha.ComputeHash(Encoding.ASCII.GetBytes(verifier));
            return Base64UrlEncode(hash);
        }
    }

    static string Base64UrlEncode(byte[] data)
    {
        // Base64url form: '+' becomes '-', '/' becomes '_', padding removed; a 32-byte hash gives
        // 43 characters.
        return Convert.ToBase64String(data)
            .Replace("+", "-")
            .Replace("/", "_")
            .TrimEnd('=');
    }

    // Launches the user's default browser executable directly; falls back to
    // Application.OpenURL if the path can't be resolved or the launch fails.
    static void OpenUrlInDefaultBrowser(string url)
    {
        try
        {
            // A null path or a file that does not exist falls through to Application.OpenURL.
            string exe = GetDefaultBrowserExePath();
            if (!string.IsNullOrEmpty(exe) && System.IO.File.Exists(exe))
            {
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = "\"" + url + "\"",
                    UseShellExecute = false,
                };
                Debug.Log($"[GoogleSignIn] Launching browser directly: {exe}");
                System.Diagnostics.Process.Start(psi);
                return;
            }
            Debug.LogWarning("[GoogleSignIn] Default browser path unresolved; falling back to Application.OpenURL");
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[GoogleSignIn] Direct browser launch failed ({ex.Message}); falling back to Application.OpenURL");
        }
        // Reached only when the direct launch was skipped or threw.
        Application.OpenURL(url);
    }

    // Reads the user's default http handler executable from the registry.
    // UserChoice → ProgId → classes\<ProgId>\shell\open\command, returns the
    // executable from the registered command line.
    static string GetDefaultBrowserExePath()
    {
        try
        {
            string progId;
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                "Software\\Microsoft\\Windows\\Shell\\Associations\\UrlAssociations\\http\\UserChoice"))
                progId = key?.GetValue("ProgId") as string;
            if (string.IsNullOrEmpty(progId)) return null;

            string command;
            using (var key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(
                progId + "\\shell\\open\\command"))
                command = key?.GetValue((string)null) as string;
            if (string.IsNullOrEmpty(command)) return null;

            // A quoted command returns the text between the first two quotes; an unquoted one
            // returns everything before the first space.
            if (command.StartsWith("\""))
            {
                int end = command.IndexOf('"', 1);
                // end > 1 rejects an empty pair of quotes, and an unmatched quote gives -1, so
                // both return null.
                return end > 1 ? command.Substring(1, end - 1) : null;
            }
            int sp = command.IndexOf(' ');
            // With no space the whole command is taken as the path.
            return sp > 0 ? command.Substring(0, sp) : command;
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[GoogleSignIn] GetDefaultBrowserExePath failed: {ex.Message}");
            return null;
        }
    }

    static int FindFreePort()
    {
        // Port 0 lets the OS choose an unused loopback port; the probe is stopped at once so
        // HttpListener can bind it.
        var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // Asset cache — loaded once on first use since the source files don't
    // change at runtime; avoids re-reading + re-encoding on every sign-in.
    static string s_cachedBgDataUrl;
    static string s_cachedLogoDataUrl;
    static readonly object s_assetLoadLock = new object();

    static void EnsureCallbackAssetsLoaded()
    {
        // Checked again inside the lock, because BuildCallbackPage runs on pool threads and
        // concurrent callers should load only once.
        if (s_cachedBgDataUrl != null) return;
        lock (s_assetLoadLock)
        {
            if (s_cachedBgDataUrl != null) return;
            string assetsDir = System.IO.Path.Combine(Application.streamingAssetsPath, "login-success");
            try
            {
                byte[] bgBytes = System.IO.File.ReadAllBytes(System.IO.Path.Combine(assetsDir, "bg-bg-tf.jpg"));
                byte[] logoBytes = System.IO.File.ReadAllBytes(System.IO.Path.Combine(assetsDir, "logo.svg"));
                s_cachedBgDataUrl = "data:image/jpeg;base64," + Convert.ToBase64String(bgBytes);
                s_cachedLogoDataUrl = "data:image/svg+xml;base64," + Convert.ToBase64String(logoBytes);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[GoogleSignIn] OAuth callback assets not found in StreamingAssets/login-success/: {ex.Message}");
                // Empty strings mark a failed load so it is not retried; the page then renders
                // with empty image URLs.
                s_cachedBgDataUrl = "";
                s_cachedLogoDataUrl = "";
            }
        }
    }

    /// <summary>
    /// headline and subtitle are inserted as-is, so callers pass fixed text or HTML-encoded text.
    /// </summary>
    static string BuildCallbackPage(string headline, string subtitle)
    {
        EnsureCallbackAssetsLoaded();
        // Full-bleed BG image, logo top-center, headline + subhead centered.
        // Assets are embedded as inline data URLs (no extra HTTP roundtrips).
        return
            "<!DOCTYPE html><html lang=\"en\"><head>" +
            "<meta charset=\"UTF-8\" />" +
            "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\" />" +
            "<title>Animates</title>" +
            "<link rel=\"preconnect\" href=\"https://fonts.googleapis.com\" />" +
            "<link rel=\"preconnect\" href=\"https://fonts.gstatic.com\" crossorigin />" +
            "<link href=\"https://fonts.googleapis.com/css2?family=Inter:wght@500&family=Zalando+Sans+SemiExpanded:wght@700&display=block\" rel=\"stylesheet\" />" +
            "<style>" +
            "*{margin:0;padding:0;box-sizing:border-box;}" +
            "html,body{height:100%;}" +
            "body{height:100vh;overflow:hidden;position:relative;" +
                "background-image:url(\"" + s_cachedBgDataUrl + "\");" +
                "background-size:cover;background-position:center;background-repeat:no-repeat;}" +
            ".logo{position:absolute;top:80px;left:50%;transform:translateX(-50%);}" +
            ".center{height:100%;display:flex;flex-direction:column;" +
                "align-items:center;justify-content:center;padding:0 80px;}" +
            ".headline{color:#FFF6F0;text-align:center;" +
                "font-family:\"Zalando Sans SemiExpanded\",sans-serif;" +
                "font-size:clamp(1.75rem,8vw,72px);font-weight:700;" +
                "line-height:1;max-width:100%;}" +
            ".subhead{color:#FFF6F0;text-align:center;" +
                "font-family:\"Inter\",sans-serif;" +
                "font-size:clamp(0.875rem,2.6vw,20px);font-weight:500;" +
                "line-height:120%;letter-spacing:-0.131px;" +
                "margin-top:16px;opacity:0.65;}" +
            "@media (max-width:480px){" +
                ".logo{top:48px;width:120px;height:auto;}" +
                ".center{padding:0 24px;}" +
            "}" +
            "</style></head><body>" +
            "<img class=\"logo\" src=\"" + s_cachedLogoDataUrl + "\" alt=\"Animates\" width=\"166\" height=\"27\" />" +
            "<main class=\"center\">" +
            $"<h1 class=\"headline\">{headline}</h1>" +
            $"<p class=\"subhead\">{subtitle}</p>" +
            "</main></body></html>";
    }

    /// <summary>
    /// Field names match the JSON keys of the token response, since Newtonsoft maps them by name.
    /// </summary>
    [Serializable]
    class TokenResponse
    {
        public string access_token;
        public string id_token;
        public string refresh_token;
        public string token_type;
        public int expires_in;
    }

    [Serializable]
    class TokenErrorResponse
    {
        public string error;
        public string error_description;
    }
}
