// Stand-in for the Animates backend (BuildConfig.ApiUrl): sign-in (anonymous, social, email) minting Bearer tokens, the character catalog, voice sessions for Pipecat, account, relay memory and Telegram relay routes — the routes and fields the client's services read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace StandInServers
{
    public sealed class BackendOptions
    {
        /// <summary>wsUrl handed out by POST /api/voice/session (the Pipecat stand-in's ws://127.0.0.1:&lt;port&gt;/ws).</summary>
        public string PipecatUrl;
        /// <summary>Catalog file: {"characters":[...]} for every model version, or {"&lt;modelVersion&gt;":{"characters":[...]}}. Null: the built-in catalog.</summary>
        public string CharactersFile;
        /// <summary>Voice sessions each user may open before POST /api/voice/session answers 402; negative: unlimited.</summary>
        public int VoiceSessionsPerUser = -1;
    }

    public static class BackendServer
    {
        const string Name = "backend";

        // The built-in catalog, per model version, in the wire shape AnimationConfigService reads.
        // "kai" has no animation block under 3.1.5, so the client asks again for 3.0 (its fallback).
        const string DefaultCatalog = @"{
  ""3.1.5"": { ""characters"": [
    { ""id"": ""yuki"", ""title"": ""Yuki"", ""assetId"": ""yuki"",
      ""animation"": { ""bodyDenoiseSteps"": 8, ""faceDenoiseSteps"": 6, ""animationStyle"": 2,
                       ""faceAnimationStyle"": [ { ""style"": 1, ""weight"": 0.75 }, { ""style"": 3, ""weight"": 0.25 } ] },
      ""bio"": { ""date_value"": ""04-12"", ""date_str"": ""April 12"" },
      ""media"": { ""music"": null },
      ""theme"": { ""id"": ""halloween"",
                   ""outfit"": { ""cloth"": ""witch"", ""defaultCloth"": ""casual"", ""hair"": ""witch_hat"", ""defaultHair"": ""ponytail"", ""background"": ""pumpkins"" },
                   ""media"": { ""music"": null } } },
    { ""id"": ""kai"", ""title"": ""Kai"", ""assetId"": ""kai"",
      ""animation"": null,
      ""bio"": { ""date_value"": ""09-30"", ""date_str"": ""September 30"" } }
  ] },
  ""3.0"": { ""characters"": [
    { ""id"": ""yuki"", ""title"": ""Yuki"", ""assetId"": ""yuki"",
      ""animation"": { ""bodyDenoiseSteps"": 10, ""faceDenoiseSteps"": 10, ""animationStyle"": 0, ""faceAnimationStyle"": 0 } },
    { ""id"": ""kai"", ""title"": ""Kai"", ""assetId"": ""kai"",
      ""animation"": { ""bodyDenoiseSteps"": 12, ""faceDenoiseSteps"": 8, ""animationStyle"": 1, ""faceAnimationStyle"": 1 } }
  ] }
}";

        public static Task<RunningServer> Start(int port, BackendOptions options)
        {
            JsonNode catalog = JsonNode.Parse(options.CharactersFile != null ? File.ReadAllText(options.CharactersFile) : DefaultCatalog);
            Accounts.BackendRunning = true;
            return Host.Start(Name, port, app => Map(app, options, catalog));
        }

        static void Map(WebApplication app, BackendOptions options, JsonNode catalog)
        {
            // LoginService.SignInAnonymous: {} -> token at the top level (AuthResponse.token) and user.
            app.MapPost("/api/auth/sign-in/anonymous", () =>
            {
                var user = NewUser("Guest", null, null);
                return Results.Json(new { token = NewToken(user), user = UserJson(user) });
            });

            // LoginService.SignInSocial: {provider, idToken:{token}}; the same provider token is the same user.
            app.MapPost("/api/auth/sign-in/social", async (HttpContext ctx) =>
            {
                JsonNode body = await ReadJson(ctx);
                string provider = (string)body?["provider"];
                string idToken = (string)body?["idToken"]?["token"];
                if (string.IsNullOrEmpty(provider) || string.IsNullOrEmpty(idToken))
                    return Error(400, "provider and idToken.token are required", "INVALID_REQUEST");
                string id = provider + "-" + Hash(provider + ":" + idToken);
                var user = Accounts.UsersById.GetOrAdd(id, _ => new Accounts.User { id = id, name = provider + " user", email = id + "@" + provider + ".example" });
                return Results.Json(new { token = NewToken(user), user = UserJson(user) });
            });

            // LoginService.SignUpEmail / SignInEmail: the token nested under session (AuthResponse.session.token / userId).
            app.MapPost("/api/auth/sign-up/email", async (HttpContext ctx) =>
            {
                JsonNode body = await ReadJson(ctx);
                string name = (string)body?["name"], email = (string)body?["email"], password = (string)body?["password"];
                if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
                    return Error(400, "email and password are required", "INVALID_REQUEST");
                if (Accounts.UsersById.Values.Any(u => string.Equals(u.email, email, StringComparison.OrdinalIgnoreCase)))
                    return Error(422, "User already exists", "USER_ALREADY_EXISTS");
                var user = NewUser(string.IsNullOrEmpty(name) ? email : name, email, password);
                return SessionResponse(user);
            });

            app.MapPost("/api/auth/sign-in/email", async (HttpContext ctx) =>
            {
                JsonNode body = await ReadJson(ctx);
                string email = (string)body?["email"], password = (string)body?["password"];
                var user = Accounts.UsersById.Values.FirstOrDefault(u => string.Equals(u.email, email, StringComparison.OrdinalIgnoreCase));
                if (user == null || user.password == null || user.password != password)
                    return Error(401, "Invalid email or password", "INVALID_EMAIL_OR_PASSWORD");
                return SessionResponse(user);
            });

            // AnimationConfigService.FetchVersion: GET /api/characters?modelVersion=<v> -> {characters:[...]}.
            app.MapGet("/api/characters", (HttpContext ctx) =>
            {
                if (Authorized(ctx) == null) return Unauthorized();
                string version = ctx.Request.Query["modelVersion"].ToString();
                JsonNode list = catalog["characters"] != null ? catalog : catalog[version];
                if (list == null)
                    return Results.Json(new { characters = Array.Empty<object>() });
                return Results.Content(list.ToJsonString(), "application/json");
            });

            // PipecatSessionService.CreateSession: {characterId, posthogSessionId?} -> {token, wsUrl, sessionId}; 402 once the user's sessions are spent.
            app.MapPost("/api/voice/session", async (HttpContext ctx) =>
            {
                var user = Authorized(ctx);
                if (user == null) return Unauthorized();
                JsonNode body = await ReadJson(ctx);
                string characterId = (string)body?["characterId"];
                if (string.IsNullOrEmpty(characterId))
                    return Error(400, "characterId is required", "INVALID_REQUEST");
                if (options.VoiceSessionsPerUser >= 0 && user.voiceSessions >= options.VoiceSessionsPerUser)
                    return Error(402, "Insufficient credits", "INSUFFICIENT_CREDITS");
                if (string.IsNullOrEmpty(options.PipecatUrl))
                    return Error(503, "No voice server configured", "VOICE_UNAVAILABLE");
                user.voiceSessions++;
                var session = new Accounts.VoiceSession
                {
                    sessionId = Accounts.NewId("vs_"),
                    token = Accounts.NewId("vt_") + Accounts.NewId(""),
                    characterId = characterId,
                    user = user,
                };
                Accounts.VoiceSessionsByToken[session.token] = session;
                string separator = options.PipecatUrl.Contains('?') ? "&" : "?";
                string wsUrl = options.PipecatUrl + separator + "session=" + session.sessionId;
                return Results.Json(new { token = session.token, wsUrl, sessionId = session.sessionId });
            });

            // AccountService.DeleteAccount: the user and every token of theirs go.
            app.MapDelete("/api/user", (HttpContext ctx) =>
            {
                var user = Authorized(ctx);
                if (user == null) return Unauthorized();
                Accounts.UsersById.TryRemove(user.id, out _);
                foreach (var pair in Accounts.UsersByToken.Where(p => p.Value == user).ToArray())
                    Accounts.UsersByToken.TryRemove(pair.Key, out _);
                foreach (var pair in Accounts.VoiceSessionsByToken.Where(p => p.Value.user == user).ToArray())
                    Accounts.VoiceSessionsByToken.TryRemove(pair.Key, out _);
                return Results.Json(new { success = true });
            });

            // AccountService.ResetMemory / FetchMemoryCount: the memories Pipecat turns left with a character.
            app.MapDelete("/api/relay/{characterId}", (HttpContext ctx, string characterId) =>
            {
                var user = Authorized(ctx);
                if (user == null) return Unauthorized();
                user.memories.TryRemove(characterId, out _);
                return Results.Json(new { success = true });
            });

            app.MapGet("/api/relay/{characterId}/memory-count", (HttpContext ctx, string characterId) =>
            {
                var user = Authorized(ctx);
                if (user == null) return Unauthorized();
                return Results.Json(new { total = user.memories.GetValueOrDefault(characterId) });
            });

            // TelegramLinkService.Init: {characterId} -> {deepLinkUrl, suggestedUsername, suggestedName, linkToken}.
            // There is no Telegram here: the bot the link would create is listed at once (status ACTIVE).
            app.MapPost("/api/agentic-chats/telegram/managed-bots/init", async (HttpContext ctx) =>
            {
                var user = Authorized(ctx);
                if (user == null) return Unauthorized();
                JsonNode body = await ReadJson(ctx);
                string characterId = (string)body?["characterId"];
                if (string.IsNullOrEmpty(characterId))
                    return Error(400, "characterId is required", "INVALID_REQUEST");
                string username = (characterId + "_" + user.id.Substring(user.id.Length - 6) + "_bot").Replace('-', '_');
                string suggestedName = characterId + " (Animates)";
                string linkToken = Accounts.NewId("lt_");
                user.telegramBots[characterId] = new Accounts.TelegramBot
                {
                    botId = Accounts.NewId("bot_"),
                    botUsername = username,
                    characterId = characterId,
                    status = "ACTIVE",
                };
                string deepLinkUrl = "https://t.me/newbot/AnimatesManagerBot/" + username + "?name=" + Uri.EscapeDataString(suggestedName);
                return Results.Json(new { deepLinkUrl, suggestedUsername = username, suggestedName, linkToken });
            });

            // TelegramStatusService.GetBots: {bots:[{botId, botUsername, characterId, status}]}.
            app.MapGet("/api/agentic-chats/telegram/managed-bots/status", (HttpContext ctx) =>
            {
                var user = Authorized(ctx);
                if (user == null) return Unauthorized();
                return Results.Json(new { bots = user.telegramBots.Values.Select(b => new { b.botId, b.botUsername, b.characterId, b.status }).ToArray() });
            });

            // WindowsUIController opens {ApiUrl}/upgrade in the browser.
            app.MapGet("/upgrade", () => Results.Content(
                "<!doctype html><title>Upgrade</title><p>Backend stand-in: no payments here.</p>", "text/html"));

            app.MapFallback((HttpContext ctx) => Error(404, $"No route {ctx.Request.Method} {ctx.Request.Path}", "NOT_FOUND"));
        }

        static Accounts.User NewUser(string name, string email, string password)
        {
            var user = new Accounts.User { id = Accounts.NewId("user_"), name = name, email = email, password = password };
            Accounts.UsersById[user.id] = user;
            return user;
        }

        static string NewToken(Accounts.User user)
        {
            string token = Accounts.NewId("tok_") + Accounts.NewId("");
            Accounts.UsersByToken[token] = user;
            return token;
        }

        static object UserJson(Accounts.User user) => new { id = user.id, email = user.email, name = user.name };

        static IResult SessionResponse(Accounts.User user)
        {
            string token = NewToken(user);
            return Results.Json(new
            {
                user = UserJson(user),
                session = new { id = Accounts.NewId("sess_"), token, userId = user.id },
            });
        }

        /// <summary>The user of the request's Bearer token; null when it is missing, unknown or its user was deleted.</summary>
        static Accounts.User Authorized(HttpContext ctx)
        {
            string token = Host.Bearer(ctx);
            if (token == null || !Accounts.UsersByToken.TryGetValue(token, out var user))
                return null;
            return Accounts.UsersById.ContainsKey(user.id) ? user : null;
        }

        static IResult Unauthorized() => Error(401, "Unauthorized", "UNAUTHORIZED");

        // Better Auth's error body, as LoginService reads it: {message, code}.
        static IResult Error(int status, string message, string code) =>
            Results.Json(new { message, code }, statusCode: status);

        static async Task<JsonNode> ReadJson(HttpContext ctx)
        {
            using var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8);
            string text = await reader.ReadToEndAsync();
            try
            {
                return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        static string Hash(string s) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).Substring(0, 16).ToLowerInvariant();
    }
}
