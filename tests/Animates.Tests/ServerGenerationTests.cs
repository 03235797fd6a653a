using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

// Speech audio -> body+face animation with server inference (J10, J52): the audio batcher, the generation
// controller and the "generate" WebSocket protocol, against a small animation server on 127.0.0.1.
public class ServerGenerationTests
{
    const int SampleRate = 24000;
    const int FrameSamples = SampleRate / 30;
    const int BatchSamples = FrameSamples * 12;

    // Answers every "generate" with one frame per 800 audio samples: root x = frame index, identity rotations (wxyz).
    sealed class AnimationServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly ConcurrentQueue<JsonElement> Requests = new ConcurrentQueue<JsonElement>();
        public Func<JsonElement, string> Respond = Chunk;
        public string Url { get; }

        public AnimationServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Url = $"ws://127.0.0.1:{port}";
            _ = Task.Run(Serve);
        }

        public static string Chunk(JsonElement request)
        {
            int frames = request.GetProperty("data").GetProperty("audio_data").GetArrayLength() / FrameSamples;
            var positions = Enumerable.Range(0, frames).SelectMany(f => new float[] { f, 1f, 0f });
            var rotations = Enumerable.Range(0, frames * 61).SelectMany(_ => new float[] { 1f, 0f, 0f, 0f });
            var blendshapes = Enumerable.Repeat(0.5f, frames * 52);
            return JsonSerializer.Serialize(new
            {
                action = "animation_chunk",
                data = new { positions, rotations, blendshapes, num_frames = frames }
            });
        }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(async () =>
                {
                    WebSocket socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                    var buffer = new byte[1 << 16];
                    var message = new List<byte>();
                    while (socket.State == WebSocketState.Open)
                    {
                        WebSocketReceiveResult result;
                        try { result = await socket.ReceiveAsync(buffer, CancellationToken.None); }
                        catch (Exception) { return; }
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                            return;
                        }
                        message.AddRange(buffer.AsSpan(0, result.Count).ToArray());
                        if (!result.EndOfMessage) continue;
                        JsonElement request = JsonDocument.Parse(message.ToArray()).RootElement.Clone();
                        message.Clear();
                        Requests.Enqueue(request);
                        await socket.SendAsync(Encoding.UTF8.GetBytes(Respond(request)), WebSocketMessageType.Text, true, CancellationToken.None);
                    }
                });
            }
        }

        public void Dispose() => listener.Close();
    }

    sealed class Listener : IAnimationGenerationListener
    {
        public readonly List<AnimationGenerationResult> Batches = new List<AnimationGenerationResult>();
        public void OnSpeakingAnimationBatchReady(AnimationGenerationResult result) => Batches.Add(result);
        public void OnInBetweenAnimationBatchReady(AnimationGenerationResult result) => Batches.Add(result);
    }

    static float[] Tone(int count, int offset = 0) =>
        Enumerable.Range(offset, count).Select(i => (float)Math.Sin(i * 0.01)).ToArray();

    static void PumpUntil(Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Player.Frame(1f / 30f);
            Thread.Sleep(2);
        }
    }

    // The generation controller on its own GameObject, pointed at the server stand-in and initialized.
    static ServerAnimationGenerationController InitController(AnimationServer server, Listener listener)
    {
        var go = new GameObject("generation");
        var settings = go.AddComponent<ServerAnimationGenerationSettings>();
        settings.serverBaseUrl_onnx_3_0 = server.Url;
        settings.serverJwt = "jwt";
        var controller = go.AddComponent<ServerAnimationGenerationController>();
        controller.serverGenerationSettings = settings;
        controller.SetAnimationGenerationListener(listener);
        Task init = controller.Init();
        PumpUntil(() => init.IsCompleted);
        return controller;
    }

    [Fact]
    public void StreamedSpeechComesBackAsAnimationBatchesInOrder()
    {
        Player.Reset();
        using var server = new AnimationServer();
        var listener = new Listener();
        var controller = InitController(server, listener);
        Assert.True(controller.ModelsLoaded);

        var generationSettings = ScriptableObject.CreateInstance<AnimationGenerationSettings>();
        float[] startBody = new float[5 * AnimationGeneratorDataConverter.GetAIKeyframeLength()];
        float[] startFace = new float[52 * 4];
        controller.StartSpeakingGenerationChain("speech-1", Tone(SampleRate), SampleRate, startBody, false, startFace,
            new float[3], 0.5f, generationSettings, false);
        controller.AppendToCurrentSpeakingGenerationChain(Tone(SampleRate / 2, SampleRate));
        controller.FinishCurrentSpeakingGenerationChain();
        PumpUntil(() => listener.Batches.Count > 0 && listener.Batches[^1].isLastGeneration);

        // 1.5 s = 3 full batches of 0.4 s and a 0.3 s tail
        Assert.Equal(4, listener.Batches.Count);
        Assert.True(listener.Batches[0].isFirstGeneration);
        Assert.All(listener.Batches.Skip(1), b => Assert.False(b.isFirstGeneration));
        Assert.Equal(new[] { BatchSamples, BatchSamples, BatchSamples, SampleRate * 3 / 2 - 3 * BatchSamples },
            listener.Batches.Select(b => b.originalAudioLength));
        Assert.Equal(new[] { 12, 12, 12, 9 }, listener.Batches.Select(b => b.animationResult.bodyFrameCount));
        Assert.Equal(GenerateChainState.COMPLETED, controller.CurrentGenerationChain.State);

        // the audio goes back in order, and the quaternions arrive as xyzw
        float[] audio = listener.Batches.SelectMany(b => b.originalAudio.Take(b.originalAudioLength)).ToArray();
        Assert.Equal(Tone(SampleRate * 3 / 2), audio);
        AnimationResult last = listener.Batches[^1].animationResult;
        Assert.Equal(new[] { 0f, 0f, 0f, 1f }, last.rotations.Take(4));
        Assert.Equal(8f, last.positions[8 * 3]);

        // the first request carries the start pose, the next ones continue the same speech on the server
        JsonElement[] requests = server.Requests.ToArray();
        Assert.All(requests, r => Assert.Equal("generate", r.GetProperty("action").GetString()));
        Assert.Equal(5, requests[0].GetProperty("data").GetProperty("keyframes").GetArrayLength());
        Assert.False(requests[1].GetProperty("data").TryGetProperty("keyframes", out _));
        Assert.Single(requests.Select(r => r.GetProperty("speech_id").GetString()).Distinct());
        Assert.All(requests.Select(r => r.GetProperty("data").GetProperty("target_xzy")[2].GetSingle()), yaw => Assert.Equal(0.5f, yaw));
        UnityEngine.Object.Destroy(controller.gameObject);
        Player.Frame(1f / 30f);
    }

    [Fact]
    public void ASpeechStartedWhileABatchIsGeneratingComesBackWhole()
    {
        Player.Reset();
        using var server = new AnimationServer();
        var listener = new Listener();
        var controller = InitController(server, listener);

        var generationSettings = ScriptableObject.CreateInstance<AnimationGenerationSettings>();
        float[] startBody = new float[5 * AnimationGeneratorDataConverter.GetAIKeyframeLength()];
        float[] startFace = new float[52 * 4];
        controller.StartSpeakingGenerationChain("speech-1", Tone(SampleRate), SampleRate, startBody, false, startFace,
            new float[3], 0f, generationSettings, false);
        Player.Frame(1f / 30f);   // speech-1's first batch is now generating
        controller.StartSpeakingGenerationChain("speech-2", Tone(SampleRate), SampleRate, startBody, false, startFace,
            new float[3], 0f, generationSettings, false);
        controller.FinishCurrentSpeakingGenerationChain();
        Thread.Sleep(200);
        Player.Frame(1f / 30f);
        Assert.Equal(GenerateChainState.RUNNING, controller.CurrentGenerationChain.State);
        PumpUntil(() => listener.Batches.Count > 0 && listener.Batches[^1].isLastGeneration);

        Assert.All(listener.Batches, b => Assert.Equal("speech-2", b.speechID));
        Assert.Equal(new[] { 12, 12, 6 }, listener.Batches.Select(b => b.animationResult.bodyFrameCount));
        Assert.Equal(GenerateChainState.COMPLETED, controller.CurrentGenerationChain.State);
        UnityEngine.Object.Destroy(controller.gameObject);
        Player.Frame(1f / 30f);
    }

    [Theory]
    [InlineData(new[] { 4000, 4000 }, 1, 10)]                // 1/3 s: one short last batch
    [InlineData(new[] { 9600 }, 1, 12)]                      // exactly one batch: it waits to be the last
    [InlineData(new[] { 9601 }, 2, 1)]                       // one sample over: a one-frame tail
    [InlineData(new[] { 20000, 100, 100 }, 3, 2)]
    public void AudioIsCutIntoBatchesOfTwelveFrames(int[] deltas, int batches, int tailFrames)
    {
        var processor = new AudioGenerationProcessor(SampleRate);
        var received = new List<AudioBatch>();
        processor.OnAudioDataReadyBatch += received.Add;
        int total = 0;
        foreach (int delta in deltas)
        {
            processor.ProcessAudioDelta("s", Tone(delta, total));
            total += delta;
        }
        processor.ProcessAllAudioReceived("s");

        Assert.Equal(batches, received.Count);
        Assert.Equal(received.Select((_, i) => i == 0), received.Select(b => b.isFirstGeneration));
        Assert.Equal(received.Select((_, i) => i == batches - 1), received.Select(b => b.isLastGeneration));
        Assert.All(received.Take(batches - 1), b => Assert.Equal(BatchSamples, b.audioData.Length));
        // the tail is padded with silence to whole animation frames
        int tail = total - (batches - 1) * BatchSamples;
        AudioBatch last = received[^1];
        Assert.Equal(tailFrames * FrameSamples, last.audioData.Length);
        Assert.Equal(Tone(total), received.SelectMany(b => b.audioData).Take(total));
        Assert.All(last.audioData.Skip(tail), s => Assert.Equal(0f, s));
        Assert.All(received, b => Assert.Null(b.encodedBatch));
    }

    [Fact]
    public void BatcherFollowsOnlyTheCurrentSpeechAndResamples()
    {
        var processor = new AudioGenerationProcessor(SampleRate);
        var received = new List<AudioBatch>();
        processor.OnAudioDataReadyBatch += received.Add;

        processor.ProcessAudioDelta("old", Tone(BatchSamples));
        processor.ProcessAudioDelta("new", new float[48000], 48000);   // 1 s at 48 kHz: a new speech, resampled
        processor.ProcessAllAudioReceived("old");                       // stale: ignored
        processor.ProcessAllAudioReceived("new");
        processor.ProcessAudioDelta("new", Tone(BatchSamples));         // after the end: ignored
        processor.ProcessAllAudioReceived("new");

        Assert.All(received, b => Assert.Equal("new", b.speechID));
        Assert.Equal(SampleRate, received.Sum(b => b.originalAudioLength));
        Assert.Single(received, b => b.isLastGeneration);
        Assert.All(received, b => Assert.Equal(SampleRate, b.originalSampleRate));
    }

    static float[] Keyframes(int frames, float rootX, Quaternion rotation)
    {
        int length = AnimationGeneratorDataConverter.GetAIKeyframeLength();
        var positions = new float[frames * 3];
        var rotations = new float[frames * 244];
        for (int f = 0; f < frames; f++)
        {
            positions[f * 3] = rootX;
            for (int j = 0; j < 61; j++)
            {
                rotations[f * 244 + j * 4] = rotation.x;
                rotations[f * 244 + j * 4 + 1] = rotation.y;
                rotations[f * 244 + j * 4 + 2] = rotation.z;
                rotations[f * 244 + j * 4 + 3] = rotation.w;
            }
        }
        var keyframes = new float[frames * length];
        for (int f = 0; f < frames; f++)
            AnimationGeneratorDataConverter.WriteUnityFrameToAIKeyframeBuffer(positions, rotations, null, f, 3, 244, keyframes, f);
        return keyframes;
    }

    [Fact]
    public async Task InbetweenGoesFromTheGeneratedMotionIntoTheTargetPose()
    {
        using var server = new AnimationServer();
        using var generator = new AnimationGenerationServer(server.Url, "jwt");
        Quaternion turned = Quaternion.Euler(0f, 90f, 0f);
        float[] start = Keyframes(5, 0f, Quaternion.identity);
        float[] target = Keyframes(13, 5f, turned);

        AnimationResult result = await generator.GenerateInbetween(start, target, CancellationToken.None);

        Assert.True(result.success);
        Assert.Null(result.faceFrames);                 // body only
        Assert.Equal(24, result.bodyFrameCount);
        int lastFrame = result.bodyFrameCount - 1;
        Assert.Equal(5f, result.positions[lastFrame * 3], 4);
        for (int j = 0; j < 61; j++)
        {
            var q = new Quaternion(result.rotations[lastFrame * 244 + j * 4], result.rotations[lastFrame * 244 + j * 4 + 1],
                result.rotations[lastFrame * 244 + j * 4 + 2], result.rotations[lastFrame * 244 + j * 4 + 3]);
            Assert.True(Quaternion.Angle(q, turned) < 0.1f);
        }
        // early frames follow the generated motion
        Assert.True(Quaternion.Angle(new Quaternion(result.rotations[0], result.rotations[1], result.rotations[2], result.rotations[3]),
            Quaternion.identity) < 5f);

        JsonElement data = server.Requests.Single().GetProperty("data");
        Assert.Equal(5, data.GetProperty("keyframes").GetArrayLength());
        Assert.Equal(new[] { 5f, 0f, 0f }, data.GetProperty("target_xzy").EnumerateArray().Select(e => e.GetSingle()));
        result.FreeDataArrays();

        // a request cancelled before it is sent leaves the next one its answer
        using (var cancelled = new CancellationTokenSource())
        {
            cancelled.Cancel();
            Assert.False((await generator.GenerateInbetween(start, target, cancelled.Token)).success);
        }
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        result = await generator.GenerateInbetween(start, target, timeout.Token);
        Assert.True(result.success);
        result.FreeDataArrays();
    }

    [Theory]
    [InlineData("{\"action\":\"error\",\"message\":\"overloaded\"}")]
    [InlineData("{\"action\":\"animation_chunk\",\"data\":{\"positions\":[0,0,0],\"rotations\":[1,0,0,0],\"num_frames\":1}}")]
    public async Task ServerErrorsAndShortChunksFailTheGeneration(string response)
    {
        using var server = new AnimationServer { Respond = _ => response };
        using var generator = new AnimationGenerationServer(server.Url, "jwt");
        AnimationResult result = await generator.GenerateInbetween(
            Keyframes(5, 0f, Quaternion.identity), Keyframes(13, 0f, Quaternion.identity), CancellationToken.None);
        Assert.False(result.success);
    }

    [Fact]
    public void ACharacterWithoutAnIdleClipStartsFromTheFramesItHas()
    {
        float[] frames = new float[17 * AnimationGeneratorDataConverter.GetAIKeyframeLength()];
        GenerationSchedulerUtil.FillIdleStartFrames(new CharacterAnimationData(), 0.5f, frames);
        Assert.All(frames, f => Assert.Equal(0f, f));
    }
}
