// Stand-in servers, shared parts: a Kestrel host on 127.0.0.1, the console log, whole-message WebSocket reads, and the accounts the backend and Pipecat share in one process.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace StandInServers
{
    /// <summary>A started server: its base URL and how to stop it.</summary>
    public sealed class RunningServer : IAsyncDisposable
    {
        readonly WebApplication app;
        public string Name { get; }
        /// <summary>http://127.0.0.1:&lt;port&gt; (the port Kestrel bound, also when 0 was asked).</summary>
        public string Url { get; }
        public int Port => new Uri(Url).Port;

        internal RunningServer(string name, WebApplication app, string url)
        {
            Name = name;
            this.app = app;
            Url = url;
        }

        public async ValueTask DisposeAsync()
        {
            await app.StopAsync();
            await app.DisposeAsync();
        }
    }

    static class Host
    {
        public static async Task<RunningServer> Start(string name, int port, Action<WebApplication> map)
        {
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = Array.Empty<string>() });
            builder.Logging.ClearProviders();
            builder.Services.AddSingleton<IHostLifetime, NoSignals>(); // stopped by its owner (Program, a test, the host example), not by Ctrl+C
            builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
            WebApplication app = builder.Build();
            app.UseWebSockets();
            app.Use(async (ctx, next) =>
            {
                await next();
                if (!ctx.WebSockets.IsWebSocketRequest)
                    Log.Write(name, $"{ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} -> {ctx.Response.StatusCode}");
            });
            map(app);
            await app.StartAsync();
            string url = app.Urls.First();
            Log.Write(name, $"listening on {url}");
            return new RunningServer(name, app, url);
        }

        sealed class NoSignals : IHostLifetime
        {
            public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
            public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        }

        /// <summary>The Bearer token of the request, or null.</summary>
        public static string Bearer(HttpContext ctx)
        {
            string header = ctx.Request.Headers.Authorization.ToString();
            const string prefix = "Bearer ";
            if (!header.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return null;
            string token = header.Substring(prefix.Length).Trim();
            return token.Length == 0 ? null : token;
        }
    }

    static class Log
    {
        static readonly object Gate = new object();

        public static void Write(string server, string line)
        {
            lock (Gate)
                Console.WriteLine($"[{server}] {line}");
        }
    }

    static class WebSocketMessages
    {
        /// <summary>One whole message (all its fragments); null once the peer closes.</summary>
        public static async Task<(WebSocketMessageType type, byte[] data)?> Receive(WebSocket ws, CancellationToken ct)
        {
            var buffer = new byte[16384];
            using var message = new MemoryStream();
            while (true)
            {
                WebSocketReceiveResult result;
                try
                {
                    result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                }
                catch (Exception e) when (e is WebSocketException or OperationCanceledException)
                {
                    return null;
                }
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    if (ws.State == WebSocketState.CloseReceived)
                    {
                        try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None); }
                        catch (WebSocketException) { }
                    }
                    return null;
                }
                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                    return (result.MessageType, message.ToArray());
            }
        }
    }

    /// <summary>Users, tokens, voice sessions and per-character memories. The backend writes them;
    /// the Pipecat stand-in reads the voice tokens and adds a memory per user turn when both run in one process.</summary>
    static class Accounts
    {
        public sealed class User
        {
            public string id;
            public string name;
            public string email;
            public string password;
            public int voiceSessions;
            public readonly ConcurrentDictionary<string, int> memories = new ConcurrentDictionary<string, int>();
            public readonly ConcurrentDictionary<string, TelegramBot> telegramBots = new ConcurrentDictionary<string, TelegramBot>();
        }

        public sealed class TelegramBot
        {
            public string botId;
            public string botUsername;
            public string characterId;
            public string status;
        }

        public sealed class VoiceSession
        {
            public string sessionId;
            public string token;
            public string characterId;
            public User user;
        }

        /// <summary>True while a backend runs in this process: Pipecat then takes only the voice tokens it minted.</summary>
        public static volatile bool BackendRunning;

        public static readonly ConcurrentDictionary<string, User> UsersById = new ConcurrentDictionary<string, User>();
        public static readonly ConcurrentDictionary<string, User> UsersByToken = new ConcurrentDictionary<string, User>();
        public static readonly ConcurrentDictionary<string, VoiceSession> VoiceSessionsByToken = new ConcurrentDictionary<string, VoiceSession>();

        public static string NewId(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 16);
    }
}
