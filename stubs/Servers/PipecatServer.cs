// Stand-in for the Pipecat voice server: a WebSocket at ws://127.0.0.1:<port>/ws taking the voice token of POST /api/voice/session; it reads the client's protobuf frames (audio, RTVI message, screenshot, camera) and JSON events (ping, ptt.start/stop, character.speech.stop/done, typing.*), and answers each user turn (a typed one starting `effect:<id>` first with effect.start {id}) with response.start, 24 kHz PCM16 bot audio made from the turn (the user's audio echoed, or a tone as long as the typed text), transcripts and response.done. No speech recognition, no AI.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandInServers
{
    public static class PipecatServer
    {
        const string Name = "pipecat";

        /// <summary>The WebSocket URL of the last Pipecat stand-in started in this process (the backend's default wsUrl).</summary>
        public static string LastUrl { get; private set; }

        public static async Task<RunningServer> Start(int port)
        {
            RunningServer server = await Host.Start(Name, port, app => app.Map("/ws", Accept));
            LastUrl = "ws" + server.Url.Substring("http".Length) + "/ws";
            return server;
        }

        // PipecatConversationController.ConnectWebSocket: wsUrl (+ stt_mode=ptt unless continuous), header Authorization: Bearer <voice token>.
        static async Task Accept(HttpContext ctx)
        {
            if (!ctx.WebSockets.IsWebSocketRequest)
            {
                ctx.Response.StatusCode = 400;
                return;
            }
            string token = Host.Bearer(ctx);
            Accounts.VoiceSession session = null;
            if (token == null || (Accounts.BackendRunning && !Accounts.VoiceSessionsByToken.TryGetValue(token, out session)))
            {
                Log.Write(Name, $"socket refused (401): {(token == null ? "no Bearer token" : "unknown voice token")}");
                ctx.Response.StatusCode = 401;
                return;
            }
            string sttMode = ctx.Request.Query["stt_mode"].ToString();
            bool ptt = sttMode == "ptt"; // "vad" or no stt_mode (continuous mode sends none): the server finds the turns
            WebSocket ws = await ctx.WebSockets.AcceptWebSocketAsync();
            var connection = new Connection(ws, session, ptt);
            Log.Write(Name, $"socket open: session={session?.sessionId ?? ctx.Request.Query["session"].ToString()} character={session?.characterId ?? "?"} mode={(ptt ? "ptt" : "vad")}");
            await connection.Run(ctx.RequestAborted);
            Log.Write(Name, "socket closed");
        }

        sealed class Response
        {
            public string id;
            public readonly CancellationTokenSource cancel = new CancellationTokenSource();
            public Task task;
        }

        sealed class Connection
        {
            const int BotSampleRate = 24000;       // ACC.OnRealtimeAudioDelta takes 24 kHz speech
            const int BotChunkSamples = 480;       // 20 ms frames
            const double LeadMs = 1000;            // audio is sent at most this far ahead of real time (TTS runs ahead of playback)
            const float VadThreshold = 0.02f;      // continuous mode: RMS above this is speech
            const double VadSilenceMs = 700;       // ... and this much below it ends the turn

            readonly WebSocket ws;
            readonly Accounts.VoiceSession session;
            readonly bool ptt;
            readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
            readonly object gate = new object();

            readonly List<short> turn = new List<short>();
            int turnSampleRate = 16000;
            bool pttActive;
            bool vadSpeaking;
            double vadSilenceMs;
            int ignoredAudioFrames;
            int responseCount;
            Response current;

            public Connection(WebSocket ws, Accounts.VoiceSession session, bool ptt)
            {
                this.ws = ws;
                this.session = session;
                this.ptt = ptt;
            }

            public async Task Run(CancellationToken ct)
            {
                while (true)
                {
                    var message = await WebSocketMessages.Receive(ws, ct);
                    if (message == null)
                        break;
                    try
                    {
                        if (message.Value.type == WebSocketMessageType.Text)
                            await OnEvent(Encoding.UTF8.GetString(message.Value.data));
                        else
                            await OnFrame(message.Value.data);
                    }
                    catch (Exception e) when (e is WebSocketException or ObjectDisposedException)
                    {
                        break;
                    }
                }
                Interrupt("socket closed");
            }

            // JSON events: PipecatConversationController.SendTextEvent {type, speechId?, playedMs?} and SendPing.
            async Task OnEvent(string json)
            {
                JsonNode evt;
                try { evt = JsonNode.Parse(json); }
                catch (Exception) { Log.Write(Name, $"unreadable event: {json}"); return; }
                string type = (string)evt?["type"];
                switch (type)
                {
                    case "ping":
                        await SendText("{\"type\":\"pong\"}");
                        break;
                    case "ptt.start":
                        Log.Write(Name, "<< ptt.start");
                        Interrupt("ptt.start");
                        lock (gate)
                        {
                            pttActive = true;
                            turn.Clear();
                            ignoredAudioFrames = 0;
                        }
                        await SendMessage(Rtvi("user-started-speaking", null));
                        break;
                    case "ptt.stop":
                    {
                        short[] audio;
                        int rate;
                        lock (gate)
                        {
                            pttActive = false;
                            audio = turn.ToArray();
                            rate = turnSampleRate;
                            turn.Clear();
                        }
                        double seconds = audio.Length / (double)rate;
                        Log.Write(Name, $"<< ptt.stop ({seconds:F2} s of audio at {rate} Hz)");
                        await SendMessage(Rtvi("user-stopped-speaking", null));
                        if (audio.Length == 0)
                            break;
                        StartResponse($"(voice, {seconds:F1} s)", $"(your {seconds:F1} s turn, echoed back)", Resample(audio, rate, BotSampleRate));
                        break;
                    }
                    case "character.speech.stop":
                    {
                        string speechId = (string)evt["speechId"];
                        Log.Write(Name, $"<< character.speech.stop speechId={speechId} playedMs={evt["playedMs"]?.ToJsonString() ?? "-"}");
                        lock (gate)
                        {
                            if (current != null && current.id == speechId)
                                current.cancel.Cancel();
                        }
                        break;
                    }
                    case "character.speech.done":
                        Log.Write(Name, $"<< character.speech.done speechId={(string)evt["speechId"]}");
                        break;
                    case "typing.start":
                    case "typing.stop":
                        Log.Write(Name, $"<< {type}");
                        break;
                    default:
                        Log.Write(Name, $"<< unhandled event {json}");
                        break;
                }
            }

            // Protobuf frames (PipecatFrames.Serialize*): 2 audio, 4 RTVI message, 5 screenshot, 6 camera.
            async Task OnFrame(byte[] data)
            {
                foreach (Proto.Field field in Proto.Read(data, 0, data.Length))
                {
                    if (field.wireType != 2)
                        continue;
                    switch (field.number)
                    {
                        case 2:
                            OnAudio(data, field.start, field.length);
                            break;
                        case 4:
                            string json = Proto.String(data, field.start, field.length, 1);
                            if (json != null)
                                await OnRtviMessage(json);
                            break;
                        case 5:
                        case 6:
                        {
                            int bytes = 0;
                            string mime = null;
                            foreach (Proto.Field f in Proto.Read(data, field.start, field.length))
                            {
                                if (f.number == 3) bytes = f.length;
                                if (f.number == 4) mime = Encoding.UTF8.GetString(data, f.start, f.length);
                            }
                            Log.Write(Name, $"<< {(field.number == 5 ? "screenshot" : "camera")} frame ({bytes} bytes, {mime})");
                            break;
                        }
                        default:
                            Log.Write(Name, $"<< unknown frame field {field.number}");
                            break;
                    }
                }
            }

            void OnAudio(byte[] data, int start, int length)
            {
                int rate = 16000, channels = 1;
                int pcmStart = 0, pcmLength = 0;
                foreach (Proto.Field f in Proto.Read(data, start, length))
                {
                    if (f.number == 3 && f.wireType == 2) { pcmStart = f.start; pcmLength = f.length; }
                    if (f.number == 4 && f.wireType == 0) rate = (int)f.value;
                    if (f.number == 5 && f.wireType == 0) channels = Math.Max(1, (int)f.value);
                }
                int frames = pcmLength / 2 / channels;
                var samples = new short[frames];
                for (int i = 0; i < frames; i++)
                {
                    int sum = 0;
                    for (int c = 0; c < channels; c++)
                        sum += BitConverter.ToInt16(data, pcmStart + (i * channels + c) * 2);
                    samples[i] = (short)(sum / channels);
                }

                if (ptt)
                {
                    double before, after;
                    lock (gate)
                    {
                        if (!pttActive)
                        {
                            if (ignoredAudioFrames++ == 0)
                                Log.Write(Name, "audio outside ptt.start/ptt.stop ignored");
                            return;
                        }
                        turnSampleRate = rate;
                        before = turn.Count / (double)rate;
                        turn.AddRange(samples);
                        after = turn.Count / (double)rate;
                    }
                    SendInterimTranscript(before, after);
                    return;
                }
                OnContinuousAudio(samples, rate);
            }

            /// <summary>An interim user-transcription (final=false) each half second of a turn, as a live subtitle.</summary>
            void SendInterimTranscript(double secondsBefore, double secondsAfter)
            {
                if ((int)(secondsAfter * 2) > (int)(secondsBefore * 2))
                    _ = SendMessage(Rtvi("user-transcription", new JsonObject
                    {
                        ["text"] = $"(voice, {Math.Floor(secondsAfter * 2) / 2:F1} s…)",
                        ["final"] = false,
                        ["user_id"] = session?.user.id ?? "",
                        ["timestamp"] = DateTime.UtcNow.ToString("O"),
                    }));
            }

            // Continuous mode: a plain loudness trigger stands in for the server's turn detector.
            void OnContinuousAudio(short[] samples, int rate)
            {
                if (samples.Length == 0)
                    return;
                double sum = 0;
                foreach (short s in samples)
                    sum += (s / 32768.0) * (s / 32768.0);
                bool loud = Math.Sqrt(sum / samples.Length) > VadThreshold;
                double frameMs = samples.Length * 1000.0 / rate;

                bool started = false, stopped = false;
                short[] audio = null;
                double before = 0, after = 0;
                lock (gate)
                {
                    if (loud && !vadSpeaking)
                    {
                        vadSpeaking = true;
                        turn.Clear();
                        turnSampleRate = rate;
                        started = true;
                    }
                    if (!vadSpeaking)
                        return;
                    before = turn.Count / (double)rate;
                    turn.AddRange(samples);
                    after = turn.Count / (double)rate;
                    vadSilenceMs = loud ? 0 : vadSilenceMs + frameMs;
                    if (vadSilenceMs >= VadSilenceMs)
                    {
                        vadSpeaking = false;
                        vadSilenceMs = 0;
                        audio = turn.ToArray();
                        turn.Clear();
                        stopped = true;
                    }
                }
                if (started)
                {
                    Log.Write(Name, ">> user-started-speaking");
                    Interrupt("user speech");
                    _ = SendMessage(Rtvi("user-started-speaking", null));
                }
                if (!stopped)
                    SendInterimTranscript(before, after);
                if (stopped)
                {
                    double seconds = audio.Length / (double)rate;
                    Log.Write(Name, $">> user-stopped-speaking ({seconds:F2} s)");
                    _ = SendMessage(Rtvi("user-stopped-speaking", null));
                    StartResponse($"(voice, {seconds:F1} s)", $"(your {seconds:F1} s turn, echoed back)", Resample(audio, rate, BotSampleRate));
                }
            }

            // RTVI messages inside frame field 4: send-text (SendUserTextMessage), client-message (SendOnboardingBioConfirm).
            async Task OnRtviMessage(string json)
            {
                JsonNode msg;
                try { msg = JsonNode.Parse(json); }
                catch (Exception) { Log.Write(Name, $"unreadable message: {json}"); return; }
                string type = (string)msg?["type"];
                switch (type)
                {
                    case "send-text":
                    {
                        string content = (string)msg["data"]?["content"] ?? "";
                        Log.Write(Name, $"<< send-text \"{content}\"");
                        if (content.StartsWith("effect:", StringComparison.Ordinal))
                        {
                            // a turn naming an effect: the server asks the scene to play it, then replies
                            string id = content.Substring("effect:".Length).Split(' ')[0];
                            await SendMessage(ServerMessage("effect.start", new JsonObject { ["id"] = id }));
                            Log.Write(Name, $">> effect.start id={id}");
                        }
                        StartResponse(content, "You said: " + content, Tone(content));
                        break;
                    }
                    case "client-message":
                        Log.Write(Name, $"<< client-message {msg["data"]?["t"]} {msg["data"]?["d"]?.ToJsonString()}");
                        break;
                    default:
                        Log.Write(Name, $"<< unhandled message {json}");
                        break;
                }
                await Task.CompletedTask;
            }

            void Interrupt(string reason)
            {
                lock (gate)
                {
                    if (current != null && !current.cancel.IsCancellationRequested)
                    {
                        Log.Write(Name, $"response {current.id} interrupted ({reason})");
                        current.cancel.Cancel();
                    }
                }
            }

            /// <summary>One reply: the user transcript, response.start, the bot transcript, the audio paced at real time, response.done.
            /// A new reply cancels the one before and starts only once that one has sent its response.done.</summary>
            void StartResponse(string userText, string botText, short[] botAudio)
            {
                lock (gate)
                {
                    Response previous = current;
                    previous?.cancel.Cancel();
                    var response = new Response { id = $"resp_{++responseCount}_{Guid.NewGuid().ToString("N").Substring(0, 8)}" };
                    current = response;
                    response.task = Task.Run(async () =>
                    {
                        if (previous != null)
                            await previous.task;
                        await Play(response, userText, botText, botAudio);
                    });
                }
            }

            async Task Play(Response response, string userText, string botText, short[] audio)
            {
                try
                {
                    await SendMessage(Rtvi("user-transcription", new JsonObject
                    {
                        ["text"] = userText,
                        ["final"] = true,
                        ["user_id"] = session?.user.id ?? "",
                        ["timestamp"] = DateTime.UtcNow.ToString("O"),
                    }));
                    if (response.cancel.IsCancellationRequested)
                        return;
                    await SendMessage(ServerMessage("response.start", new JsonObject { ["id"] = response.id }));
                    Log.Write(Name, $">> response.start id={response.id}");
                    await SendMessage(Rtvi("bot-tts-text", new JsonObject { ["text"] = botText }));

                    var clock = Stopwatch.StartNew();
                    int sent = 0;
                    var pcm = new byte[audio.Length * 2];
                    Buffer.BlockCopy(audio, 0, pcm, 0, pcm.Length);
                    while (sent < audio.Length && !response.cancel.IsCancellationRequested)
                    {
                        int n = Math.Min(BotChunkSamples, audio.Length - sent);
                        await SendBinary(Proto.AudioFrame(pcm, sent * 2, n * 2, BotSampleRate, 1));
                        sent += n;
                        double aheadMs = sent * 1000.0 / BotSampleRate - clock.Elapsed.TotalMilliseconds;
                        if (aheadMs > LeadMs)
                        {
                            try { await Task.Delay(TimeSpan.FromMilliseconds(aheadMs - LeadMs), response.cancel.Token); }
                            catch (OperationCanceledException) { }
                        }
                    }

                    await SendMessage(ServerMessage("response.done", new JsonObject { ["id"] = response.id }));
                    Log.Write(Name, $">> response.done id={response.id} ({sent * 1000L / BotSampleRate} of {audio.Length * 1000L / BotSampleRate} ms sent{(response.cancel.IsCancellationRequested ? ", stopped" : "")})");
                    if (session != null)
                        session.user.memories.AddOrUpdate(session.characterId, 1, (_, n) => n + 1);
                }
                catch (Exception e) when (e is WebSocketException or ObjectDisposedException or InvalidOperationException)
                {
                    // the socket went away mid-reply
                }
                finally
                {
                    lock (gate)
                    {
                        if (current == response)
                            current = null;
                    }
                }
            }

            // {"label":"rtvi-ai","type":...,"data":{...}}: read by ProcessJsonText directly.
            static string Rtvi(string type, JsonObject data)
            {
                var msg = new JsonObject { ["label"] = "rtvi-ai", ["type"] = type };
                if (data != null)
                    msg["data"] = data;
                return msg.ToJsonString();
            }

            // {"type":"server-message","data":{"type":...,"data":{...}}}: ProcessJsonText unwraps it.
            static string ServerMessage(string type, JsonObject data) =>
                new JsonObject
                {
                    ["label"] = "rtvi-ai",
                    ["type"] = "server-message",
                    ["data"] = new JsonObject { ["type"] = type, ["data"] = data },
                }.ToJsonString();

            Task SendMessage(string json) => SendBinary(Proto.MessageFrame(json));

            Task SendText(string text) => Send(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text);

            Task SendBinary(byte[] frame) => Send(frame, WebSocketMessageType.Binary);

            async Task Send(byte[] data, WebSocketMessageType type)
            {
                await sendLock.WaitAsync();
                try
                {
                    if (ws.State == WebSocketState.Open)
                        await ws.SendAsync(new ArraySegment<byte>(data), type, true, CancellationToken.None);
                }
                finally
                {
                    sendLock.Release();
                }
            }

            static short[] Resample(short[] input, int fromRate, int toRate)
            {
                if (input.Length == 0 || fromRate == toRate)
                    return input;
                int length = (int)((long)input.Length * toRate / fromRate);
                var output = new short[length];
                for (int i = 0; i < length; i++)
                {
                    double position = (double)i * fromRate / toRate;
                    int index = (int)position;
                    double frac = position - index;
                    short a = input[Math.Min(index, input.Length - 1)];
                    short b = input[Math.Min(index + 1, input.Length - 1)];
                    output[i] = (short)Math.Round(a + (b - a) * frac);
                }
                return output;
            }

            /// <summary>A text turn's voice: a 220 Hz tone with four "syllables" a second, 60 ms per character (0.6 s to 10 s).</summary>
            static short[] Tone(string text)
            {
                double seconds = Math.Clamp(text.Length * 0.06, 0.6, 10.0);
                var output = new short[(int)(seconds * BotSampleRate)];
                for (int i = 0; i < output.Length; i++)
                {
                    double t = (double)i / BotSampleRate;
                    double envelope = 0.5 - 0.5 * Math.Cos(2 * Math.PI * 4 * t);
                    output[i] = (short)(0.3 * 32767 * envelope * Math.Sin(2 * Math.PI * 220 * t));
                }
                return output;
            }
        }

        /// <summary>The protobuf wire format of pipecat-ai/protobuf-schemas, as far as these frames use it.</summary>
        static class Proto
        {
            public struct Field
            {
                public int number;
                public int wireType;
                public ulong value;   // wire type 0
                public int start;     // wire type 2
                public int length;
            }

            public static List<Field> Read(byte[] data, int start, int length)
            {
                var fields = new List<Field>();
                int pos = start, end = start + length;
                while (pos < end)
                {
                    ulong key = Varint(data, ref pos);
                    var field = new Field { number = (int)(key >> 3), wireType = (int)(key & 7) };
                    if (field.wireType == 0)
                        field.value = Varint(data, ref pos);
                    else if (field.wireType == 2)
                    {
                        field.length = (int)Varint(data, ref pos);
                        field.start = pos;
                        if (pos + field.length > end) break;
                        pos += field.length;
                    }
                    else break;
                    fields.Add(field);
                }
                return fields;
            }

            public static string String(byte[] data, int start, int length, int number)
            {
                foreach (Field f in Read(data, start, length))
                    if (f.number == number && f.wireType == 2)
                        return Encoding.UTF8.GetString(data, f.start, f.length);
                return null;
            }

            // Frame.audio (2) = AudioRawFrame { audio = 3, sample_rate = 4, num_channels = 5 }
            public static byte[] AudioFrame(byte[] pcm, int offset, int length, int sampleRate, int channels)
            {
                var inner = new MemoryStream(length + 16);
                Bytes(inner, 3, pcm, offset, length);
                Uint(inner, 4, (ulong)sampleRate);
                Uint(inner, 5, (ulong)channels);
                return Wrap(2, inner);
            }

            // Frame.message (4) = RTVIMessage { d = 1 } holding the JSON
            public static byte[] MessageFrame(string json)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                var inner = new MemoryStream(bytes.Length + 8);
                Bytes(inner, 1, bytes, 0, bytes.Length);
                return Wrap(4, inner);
            }

            static byte[] Wrap(int number, MemoryStream inner)
            {
                byte[] content = inner.ToArray();
                var outer = new MemoryStream(content.Length + 8);
                Bytes(outer, number, content, 0, content.Length);
                return outer.ToArray();
            }

            static void Bytes(Stream s, int number, byte[] data, int offset, int length)
            {
                WriteVarint(s, (ulong)(number << 3 | 2));
                WriteVarint(s, (ulong)length);
                s.Write(data, offset, length);
            }

            static void Uint(Stream s, int number, ulong value)
            {
                WriteVarint(s, (ulong)(number << 3));
                WriteVarint(s, value);
            }

            static void WriteVarint(Stream s, ulong value)
            {
                while (value > 0x7F)
                {
                    s.WriteByte((byte)(value & 0x7F | 0x80));
                    value >>= 7;
                }
                s.WriteByte((byte)value);
            }

            static ulong Varint(byte[] data, ref int pos)
            {
                ulong result = 0;
                int shift = 0;
                while (pos < data.Length)
                {
                    byte b = data[pos++];
                    result |= (ulong)(b & 0x7F) << shift;
                    if ((b & 0x80) == 0) break;
                    shift += 7;
                }
                return result;
            }
        }
    }
}
