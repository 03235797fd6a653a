/*
 * Runs an OAuth authorization-code sign-in with PKCE against the Spotify accounts service. The
 * resulting tokens are kept in memory and in a JSON file under local application data.
 * StartAuthFlow creates the verifier and challenge, starts an HttpListener on the redirect URI and
 * opens the browser. A background task answers the first callback, exchanges its code for tokens
 * and completes the task that WaitForAuthCode awaits, so StartAuthFlow must run first.
 * RefreshAccessToken and TryLoadSavedTokens keep a session going later, and each token update goes
 * through ApplyTokenResponse and SaveTokens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class SpotifyAuth : IDisposable
{
    private readonly string clientId;
    private readonly string redirectUri;
    private readonly string tokenFilePath;
    private readonly HttpClient httpClient = new HttpClient();

    private HttpListener listener;
    /// <summary>
    /// Completed with the flow's outcome: false for a blank client id, a listener that cannot
    /// start, a callback without a code, or a failed exchange.
    /// </summary>
    private TaskCompletionSource<bool> authFlowTcs;
    private string codeVerifier;
    private string accessToken;
    private string refreshToken;
    /// <summary>
    /// Set 30 seconds short of the server's stated lifetime, so IsAuthenticated turns false a
    /// little before the token lapses.
    /// </summary>
    private DateTime accessTokenExpiryUtc = DateTime.MinValue;

    public bool IsAuthenticated => !string.IsNullOrEmpty(accessToken) && DateTime.UtcNow < accessTokenExpiryUtc;
    public string AccessToken => accessToken;

    public SpotifyAuth(string clientId, string redirectUri = "http://127.0.0.1:8888/callback/")
    {
        this.clientId = clientId;
        // The same redirectUri serves as the listener prefix, in the authorize URL and in the code
        // exchange. HttpListener prefixes must end in a slash, as the default does.
        this.redirectUri = redirectUri;

        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxtelinDemo");
        tokenFilePath = Path.Combine(folder, "spotify_tokens.json");
    }

    public void StartAuthFlow()
    {
        // With no client id the flow completes at once with false, so WaitForAuthCode returns
        // false instead of waiting.
        if (string.IsNullOrWhiteSpace(clientId))
        {
            authFlowTcs = new TaskCompletionSource<bool>();
            authFlowTcs.TrySetResult(false);
            return;
        }

        codeVerifier = CreateCodeVerifier();
        string codeChallenge = CreateCodeChallenge(codeVerifier);

        // Created before the listener starts, because StartListener captures it for the callback
        // and sets it to false if the listener cannot start.
        authFlowTcs = new TaskCompletionSource<bool>();
        StartListener();

        string scope = Uri.EscapeDataString("user-modify-playback-state user-read-playback-state user-read-currently-playing playlist-modify-public playlist-modify-private");
        string authUrl = "https://accounts.spotify.com/authorize" +
                         "?response_type=code" +
                         "&client_id=" + Uri.EscapeDataString(clientId) +
                         "&redirect_uri=" + Uri.EscapeDataString(redirectUri) +
                         "&scope=" + scope +
                         "&code_challenge_method=S256" +
                         "&code_challenge=" + Uri.EscapeDataString(codeChallenge);

        OpenBrowser(authUrl);
    }

    /// <summary>
    /// Returns false if StartAuthFlow was never called; otherwise waits, with no timeout, for the
    /// callback task to report.
    /// </summary>
    public async Task<bool> WaitForAuthCode()
    {
        if (authFlowTcs == null)
        {
            return false;
        }

        try
        {
            return await authFlowTcs.Task;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Needs both a client id and a refresh token. A non-success status or any exception while
    /// parsing or saving yields false. On success, the old refresh token is kept when the response
    /// carries none.
    /// </summary>
    public async Task<bool> RefreshAccessToken()
    {
        if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(refreshToken))
        {
            return false;
        }

        try
        {
            var form = new Dictionary<string, string>
            {
                { "grant_type", "refresh_token" },
                { "refresh_token", refreshToken },
                { "client_id", clientId }
            };

            using var request = new HttpRequestMessage(HttpMethod.Post, "https://accounts.spotify.com/api/token")
            {
                Content = new FormUrlEncodedContent(form)
            };

            using var response = await httpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            string json = await response.Content.ReadAsStringAsync();
            JObject tokenObj = JObject.Parse(json);
            ApplyTokenResponse(tokenObj, true);
            await SaveTokens();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The loaded values are put in the fields first, so if the refresh below fails they stay
    /// loaded. A token within 30 seconds of its stored expiry is refreshed. Because the stored
    /// expiry already has 30 seconds removed, that is 60 seconds before the server's stated
    /// lifetime ends.
    /// </summary>
    public async Task<bool> TryLoadSavedTokens()
    {
        try
        {
            if (!File.Exists(tokenFilePath))
            {
                return false;
            }

            string fileContent = await File.ReadAllTextAsync(tokenFilePath);
            SpotifyTokenData data = JsonConvert.DeserializeObject<SpotifyTokenData>(fileContent);
            if (data == null)
            {
                return false;
            }

            accessToken = data.access_token;
            refreshToken = data.refresh_token;
            accessTokenExpiryUtc = data.expires_at_utc;

            if (DateTime.UtcNow >= accessTokenExpiryUtc.AddSeconds(-30))
            {
                return await RefreshAccessToken();
            }

            return !string.IsNullOrEmpty(accessToken);
        }
        catch
        {
            return false;
        }
    }

    public void Dispose()
    {
        try
        {
            listener?.Stop();
            listener?.Close();
            listener = null;
        }
        catch
        {

        }

        httpClient.Dispose();
    }

    /// <summary>
    /// Memory is cleared first, so the session ends even if deleting the file fails; deletion
    /// errors are ignored.
    /// </summary>
    public async Task ClearSavedTokens()
    {
        accessToken = null;
        refreshToken = null;
        accessTokenExpiryUtc = DateTime.MinValue;

        try
        {
            if (File.Exists(tokenFilePath))
            {
                await Task.Run(() => File.Delete(tokenFilePath));
            }
        }
        catch
        {

        }
    }

    [Serializable]
    private class SpotifyTokenData
    {
        public string access_token;
        public string refresh_token;
        public DateTime expires_at_utc;
    }

    private void StartListener()
    {
        try
        {
            listener?.Stop();
            listener?.Close();
        }
        catch
        {
        }

        try
        {
            listener = new HttpListener();
            listener.Prefixes.Add(redirectUri);
            listener.Start();
        }
        catch
        {
            authFlowTcs?.TrySetResult(false);
            return;
        }

        // Local copies tie this task to this flow's listener and completion source, so a later
        // StartListener that replaces the fields gets none of this callback's result. The task
        // handles one request, then stops the listener, and clears the field only if it still
        // points here.
        HttpListener activeListener = listener;
        TaskCompletionSource<bool> activeTcs = authFlowTcs;
        _ = Task.Run(async () =>
        {
            try
            {
                HttpListenerContext context = await activeListener.GetContextAsync();

                string code = null;
                Dictionary<string, string> query = ParseQuery(context.Request.Url?.Query);
                query.TryGetValue("code", out code);

                // The exchange runs only when the query holds a non-empty code. The browser
                // receives its page before the flow's task completes.
                bool success = !string.IsNullOrEmpty(code) && await ExchangeAuthCode(code);
                WriteBrowserResponse(context.Response, success);
                activeTcs?.TrySetResult(success);
            }
            catch
            {
                activeTcs?.TrySetResult(false);
            }
            finally
            {
                try
                {
                    activeListener.Stop();
                    activeListener.Close();
                    if (listener == activeListener)
                    {
                        listener = null;
                    }
                }
                catch
                {

                }
            }
        });
    }

    /// <summary>
    /// Sends the code with the verifier from StartAuthFlow. Passing false to ApplyTokenResponse
    /// drops any earlier refresh token when this response has none.
    /// </summary>
    private async Task<bool> ExchangeAuthCode(string code)
    {
        try
        {
            var form = new Dictionary<string, string>
            {
                { "grant_type", "authorization_code" },
                { "code", code },
                { "redirect_uri", redirectUri },
                { "client_id", clientId },
                { "code_verifier", codeVerifier }
            };

            using var request = new HttpRequestMessage(HttpMethod.Post, "https://accounts.spotify.com/api/token")
            {
                Content = new FormUrlEncodedContent(form)
            };

            using var response = await httpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            string json = await response.Content.ReadAsStringAsync();
            JObject tokenObj = JObject.Parse(json);
            ApplyTokenResponse(tokenObj, false);
            await SaveTokens();
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void ApplyTokenResponse(JObject tokenObj, bool keepExistingRefreshToken)
    {
        accessToken = tokenObj.Value<string>("access_token");
        string newRefresh = tokenObj.Value<string>("refresh_token");
        if (!string.IsNullOrEmpty(newRefresh))
        {
            refreshToken = newRefresh;
        }
        else if (!keepExistingRefreshToken)
        {
            refreshToken = null;
        }

        // A missing expires_in counts as 3600 seconds, which gives an expiry 3570 seconds from
        // now.
        int expiresInSec = tokenObj.Value<int?>("expires_in") ?? 3600;

        accessTokenExpiryUtc = DateTime.UtcNow.AddSeconds(expiresInSec - 30);
    }

    /// <summary>
    /// Creates the folder on first use and replaces the file with indented JSON holding both tokens
    /// and the shortened expiry.
    /// </summary>
    private async Task SaveTokens()
    {
        string dir = Path.GetDirectoryName(tokenFilePath);
        if (!Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var data = new SpotifyTokenData
        {
            access_token = accessToken,
            refresh_token = refreshToken,
            expires_at_utc = accessTokenExpiryUtc
        };

        string json = JsonConvert.SerializeObject(data, Formatting.Indented);
        await File.WriteAllTextAsync(tokenFilePath, json);
    }

    private static void WriteBrowserResponse(HttpListenerResponse response, bool ok)
    {
        string html = ok
            ? "<html><body><h3>Spotify connected. You can close this window.</h3></body></html>"
            : "<html><body><h3>Spotify connection failed. You can close this window.</h3></body></html>";
        byte[] buffer = Encoding.UTF8.GetBytes(html);
        // The status is 200 in both cases; only the page text tells the user whether it worked.
        response.StatusCode = 200;
        response.ContentType = "text/html";
        response.ContentLength64 = buffer.Length;
        response.OutputStream.Write(buffer, 0, buffer.Length);
        response.OutputStream.Close();
    }

    /// <summary>
    /// Splits on &amp; and on the first =, unescapes both parts and matches keys regardless of
    /// case. For example, "?code=a%20b&amp;state" gives code "a b" and state "". A repeated key
    /// keeps its last value.
    /// </summary>
    private static Dictionary<string, string> ParseQuery(string query)
    {
        var parsed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(query))
        {
            return parsed;
        }

        string normalized = query[0] == '?' ? query.Substring(1) : query;
        string[] pairs = normalized.Split('&', StringSplitOptions.RemoveEmptyEntries);
        foreach (string pair in pairs)
        {
            string[] kv = pair.Split('=', 2);
            string key = Uri.UnescapeDataString(kv[0]);
            string value = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : string.Empty;
            parsed[key] = value;
        }

        return parsed;
    }

    private static void OpenBrowser(string url)
    {
        try
        {
            // Shell execution lets the system open the URL in its default handler. Failures are
            // ignored, leaving the listener waiting.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch
        {

        }
    }

    private static string CreateCodeVerifier()
    {
        // 64 random bytes encode to an 86-character verifier.
        byte[] bytes = new byte[64];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(bytes);
            return Base64UrlEncode(bytes);
        }
    }

    /// <summary>
    /// The SHA-256 of the verifier's UTF-8 bytes is 32 bytes, which encode to 43 characters.
    /// </summary>
    private static string CreateCodeChallenge(string verifier)
    {
        using (var sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(verifier));
            return Base64UrlEncode(hash);
        }
    }

    /// <summary>
    /// Base64url without padding: + becomes -, / becomes _, and trailing = are removed.
    /// </summary>
    private static string Base64UrlEncode(byte[] data)
    {
        return Convert.ToBase64String(data)
            .Replace("+", "-")
            .Replace("/", "_")
            .TrimEnd('=');
    }
}
