// Stand-in servers for Animates: starts the backend, Pipecat, generation and Sentry stand-ins named on the command line, on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace StandInServers
{
    public static class Program
    {
        const string Usage =
@"Servers [--backend <port>] [--pipecat <port>] [--generation <port>] [--sentry <port>] [options]
  --backend <port>            the backend (BuildConfig.ApiUrl = http://127.0.0.1:<port>)
  --pipecat <port>            the Pipecat voice server (its WebSocket is ws://127.0.0.1:<port>/ws)
  --generation <port>         the animation generation server (serverBaseUrl = ws://127.0.0.1:<port>)
  --sentry <port>             Sentry, printing each transaction (--sentry-dsn=http://key@127.0.0.1:<port>/1)
  --pipecat-url <ws url>      backend: wsUrl handed out by POST /api/voice/session (default: this process's Pipecat)
  --characters <file.json>    backend: catalog of GET /api/characters ({""characters"":[...]} or {""<modelVersion>"":{""characters"":[...]}})
  --voice-sessions <n>        backend: voice sessions allowed per user, then 402 (default: unlimited)
  --jwt <token>               generation: the only Bearer token accepted (default: any non-empty one)
  --mouth-blendshape <index>  generation: the blendshape the audio's loudness opens (default 17, jawOpen)
Port 0 picks a free port; each server prints ""<name> listening on <url>"" once it is up.";

        public static async Task<int> Main(string[] args)
        {
            var opts = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("--") || i + 1 >= args.Length)
                {
                    Console.Error.WriteLine(Usage);
                    return 2;
                }
                opts[args[i].Substring(2)] = args[++i];
            }
            string[] known = { "backend", "pipecat", "generation", "sentry", "pipecat-url", "characters", "voice-sessions", "jwt", "mouth-blendshape" };
            foreach (string key in opts.Keys)
            {
                if (Array.IndexOf(known, key) < 0)
                {
                    Console.Error.WriteLine($"unknown option --{key}\n{Usage}");
                    return 2;
                }
            }
            if (!opts.ContainsKey("backend") && !opts.ContainsKey("pipecat") && !opts.ContainsKey("generation") && !opts.ContainsKey("sentry"))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            var running = new List<RunningServer>();
            if (opts.TryGetValue("pipecat", out string pipecatPort))
                running.Add(await PipecatServer.Start(int.Parse(pipecatPort)));
            if (opts.TryGetValue("backend", out string backendPort))
            {
                var options = new BackendOptions
                {
                    PipecatUrl = opts.GetValueOrDefault("pipecat-url") ?? PipecatServer.LastUrl,
                    CharactersFile = opts.GetValueOrDefault("characters"),
                    VoiceSessionsPerUser = opts.TryGetValue("voice-sessions", out string n) ? int.Parse(n) : -1,
                };
                running.Add(await BackendServer.Start(int.Parse(backendPort), options));
            }
            if (opts.TryGetValue("generation", out string generationPort))
            {
                var options = new GenerationOptions
                {
                    Jwt = opts.GetValueOrDefault("jwt"),
                    MouthBlendshape = opts.TryGetValue("mouth-blendshape", out string m) ? int.Parse(m) : GenerationServer.JawOpen,
                };
                running.Add(await GenerationServer.Start(int.Parse(generationPort), options));
            }
            if (opts.TryGetValue("sentry", out string sentryPort))
                running.Add(await SentryServer.Start(int.Parse(sentryPort)));

            var stop = new TaskCompletionSource();
            using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, ctx => { ctx.Cancel = true; stop.TrySetResult(); });
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx => { ctx.Cancel = true; stop.TrySetResult(); });
            await stop.Task;
            foreach (RunningServer server in running)
                await server.DisposeAsync();
            return 0;
        }
    }
}
