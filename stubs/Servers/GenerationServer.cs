// Stand-in for the animation generation server: a WebSocket at ws://127.0.0.1:<port>/<sessionId> (Authorization: Bearer <jwt>); each {"action":"generate"} request is answered with one {"action":"animation_chunk"} holding 30 fps frames for the request's 24 kHz audio — the start pose the client sent (or the identity pose) moved by the audio's loudness, with a neutral face whose one mouth blendshape follows the loudness. No model.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandInServers
{
    public sealed class GenerationOptions
    {
        /// <summary>The only Bearer token accepted (ServerAnimationGenerationSettings.serverJwt); null: any non-empty one.</summary>
        public string Jwt;
        /// <summary>Index (0..51) of the blendshape the loudness opens; default the mouth (jawOpen).</summary>
        public int MouthBlendshape = GenerationServer.JawOpen;
    }

    public static class GenerationServer
    {
        const string Name = "generation";

        const int AudioSampleRate = 24000;  // ServerAnimationGenerationController: new AudioGenerationProcessor(24000)
        const int Fps = 30;                 // CharacterAnimationData.FPS
        const int Joints = 61;              // 244 rotation floats per frame (AnimationGenerationServer) = 61 quaternions, WXYZ
        const int RotationFloats = Joints * 4;
        const int KeyframePositionFloats = 183; // a keyframe's positions (AnimationGenerationServer.WriteKeyframesObjects)
        const int Blendshapes = 52;         // CharacterAnimationData.BLEND_SHAPES_COUNT
        // jawOpen's index in the client's blendshape order (BlendShapeType.JawOpen: the Live Link Face CSV order, the
        // render CSV's header). A separate program: it cannot reference the client's enum.
        public const int JawOpen = 17;
        const float NodDegrees = 4f;        // joint 0 pitches by up to this much with the loudness

        public static Task<RunningServer> Start(int port, GenerationOptions options)
        {
            return Host.Start(Name, port, app => app.Map("/{sessionId}", (HttpContext ctx, string sessionId) => Accept(ctx, sessionId, options)));
        }

        static async Task Accept(HttpContext ctx, string sessionId, GenerationOptions options)
        {
            if (!ctx.WebSockets.IsWebSocketRequest)
            {
                ctx.Response.StatusCode = 400;
                return;
            }
            string token = Host.Bearer(ctx);
            if (token == null || (options.Jwt != null && token != options.Jwt))
            {
                Log.Write(Name, $"socket refused (401): {(token == null ? "no Bearer token" : "wrong token")}");
                ctx.Response.StatusCode = 401;
                return;
            }
            WebSocket ws = await ctx.WebSockets.AcceptWebSocketAsync();
            Log.Write(Name, $"session {sessionId} open");

            // The pose each speech continues from: ContinueFromCache sends no keyframes, only the speech_id of its StartFromKeyframes.
            var poses = new Dictionary<string, Pose>();
            while (true)
            {
                var message = await WebSocketMessages.Receive(ws, ctx.RequestAborted);
                if (message == null)
                    break;
                byte[] reply = Answer(message.Value.data, poses, options);
                try
                {
                    await ws.SendAsync(new ArraySegment<byte>(reply), WebSocketMessageType.Text, true, CancellationToken.None);
                }
                catch (WebSocketException)
                {
                    break;
                }
            }
            Log.Write(Name, $"session {sessionId} closed");
        }

        sealed class Pose
        {
            public readonly float[] root = new float[3];
            public readonly float[] rotations = new float[RotationFloats];

            public Pose()
            {
                for (int j = 0; j < Joints; j++)
                    rotations[j * 4] = 1f; // identity, WXYZ
            }
        }

        static byte[] Answer(byte[] request, Dictionary<string, Pose> poses, GenerationOptions options)
        {
            JsonDocument doc;
            try { doc = JsonDocument.Parse(request); }
            catch (JsonException e) { return Error("unreadable request: " + e.Message); }
            using (doc)
            {
                JsonElement root = doc.RootElement;
                string action = root.TryGetProperty("action", out JsonElement a) ? a.GetString() : null;
                if (action != "generate")
                {
                    Log.Write(Name, $"<< unsupported action '{action}'");
                    return Error($"unsupported action '{action}'");
                }
                string speechId = root.TryGetProperty("speech_id", out JsonElement s) ? s.GetString() : null;
                if (string.IsNullOrEmpty(speechId) || !root.TryGetProperty("data", out JsonElement data))
                    return Error("generate needs speech_id and data");

                // The start pose: the last keyframe of a StartFromKeyframes request; its speech keeps it.
                if (data.TryGetProperty("keyframes", out JsonElement keyframes))
                {
                    var pose = new Pose();
                    int count = keyframes.GetArrayLength();
                    if (count > 0)
                    {
                        JsonElement last = keyframes[count - 1];
                        float[] positions = Floats(last, "positions");
                        float[] rotations = Floats(last, "rotations");
                        if (positions.Length >= KeyframePositionFloats)
                            Array.Copy(positions, pose.root, 3);
                        if (rotations.Length >= RotationFloats)
                            Array.Copy(rotations, pose.rotations, RotationFloats);
                    }
                    poses[speechId] = pose;
                }
                if (!poses.TryGetValue(speechId, out Pose start))
                    poses[speechId] = start = new Pose();

                float[] audio = Floats(data, "audio_data");
                int frames = (int)Math.Round(audio.Length * (double)Fps / AudioSampleRate);
                Log.Write(Name, $"<< generate speech={speechId} audio={audio.Length} samples{(data.TryGetProperty("keyframes", out _) ? " (start)" : "")} -> {frames} frames");
                return Chunk(speechId, frames, audio, start, options.MouthBlendshape);
            }
        }

        // AnimationGenerationServer.SendAndReceive reads data.num_frames, positions (3 per frame),
        // rotations (244 per frame, WXYZ quaternions) and blendshapes (52 per frame).
        static byte[] Chunk(string speechId, int frames, float[] audio, Pose pose, int mouth)
        {
            var stream = new MemoryStream();
            using (var w = new Utf8JsonWriter(stream))
            {
                w.WriteStartObject();
                w.WriteString("action", "animation_chunk");
                w.WriteString("speech_id", speechId);
                w.WriteStartObject("data");
                w.WriteNumber("num_frames", frames);

                float[] loudness = new float[frames];
                int window = AudioSampleRate / Fps;
                for (int f = 0; f < frames; f++)
                {
                    double sum = 0;
                    int n = 0;
                    for (int i = f * window; i < Math.Min(audio.Length, (f + 1) * window); i++, n++)
                        sum += audio[i] * audio[i];
                    loudness[f] = n == 0 ? 0f : (float)Math.Min(1.0, Math.Sqrt(sum / n) * 5.0);
                }

                w.WriteStartArray("positions");
                for (int f = 0; f < frames; f++)
                    for (int i = 0; i < 3; i++)
                        w.WriteNumberValue(pose.root[i]);
                w.WriteEndArray();

                w.WriteStartArray("rotations");
                for (int f = 0; f < frames; f++)
                {
                    // joint 0: the start rotation times a pitch by the loudness (WXYZ)
                    double half = loudness[f] * NodDegrees * Math.PI / 180.0 / 2.0;
                    float mw = (float)Math.Cos(half), mx = (float)Math.Sin(half);
                    float qw = pose.rotations[0], qx = pose.rotations[1], qy = pose.rotations[2], qz = pose.rotations[3];
                    w.WriteNumberValue(qw * mw - qx * mx);
                    w.WriteNumberValue(qw * mx + qx * mw);
                    w.WriteNumberValue(qy * mw + qz * mx);
                    w.WriteNumberValue(qz * mw - qy * mx);
                    for (int i = 4; i < RotationFloats; i++)
                        w.WriteNumberValue(pose.rotations[i]);
                }
                w.WriteEndArray();

                w.WriteStartArray("blendshapes");
                for (int f = 0; f < frames; f++)
                    for (int b = 0; b < Blendshapes; b++)
                        w.WriteNumberValue(b == mouth ? loudness[f] : 0f);
                w.WriteEndArray();

                w.WriteEndObject();
                w.WriteEndObject();
            }
            return stream.ToArray();
        }

        static byte[] Error(string message)
        {
            var stream = new MemoryStream();
            using (var w = new Utf8JsonWriter(stream))
            {
                w.WriteStartObject();
                w.WriteString("action", "error");
                w.WriteStartObject("data");
                w.WriteString("message", message);
                w.WriteEndObject();
                w.WriteEndObject();
            }
            return stream.ToArray();
        }

        static float[] Floats(JsonElement parent, string name)
        {
            if (!parent.TryGetProperty(name, out JsonElement array) || array.ValueKind != JsonValueKind.Array)
                return Array.Empty<float>();
            var result = new float[array.GetArrayLength()];
            int i = 0;
            foreach (JsonElement e in array.EnumerateArray())
                result[i++] = e.GetSingle();
            return result;
        }
    }
}
