/*
 * Client for a remote animation generator over a WebSocket. Each request is a JSON "generate"
 * message written into a reused buffer. Each reply is matched to its request by send order,
 * through a FIFO queue of waiters that a background receive loop completes. EnsureConnected
 * reopens the socket under a fresh session id whenever needNewSession is set or the socket is not
 * open, then starts that loop; the loop ending, a failed send and Reset all make the next call
 * reconnect. StartFromKeyframes begins a speech with a new speech id, ContinueFromCache sends more
 * audio under that id, and GenerateInbetween makes a one-off silent clip blended into a target
 * pose.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

public sealed class AnimationGenerationServer : IDisposable
{
    private readonly string baseUrl;
    /// <summary>
    /// Sent as a Bearer token in the Authorization header of every new connection.
    /// </summary>
    private readonly string jwt;

    private ClientWebSocket ws;
    /// <summary>
    /// Regenerated on each connection and used as the last segment of the session URL.
    /// </summary>
    private string sessionId;
    /// <summary>
    /// Set by StartFromKeyframes, read by ContinueFromCache and cleared by Reset.
    /// </summary>
    private string currentSpeechId;
    private Task receiverTask;
    private CancellationTokenSource receiverCts;
    /// <summary>
    /// Starts true so the first request always connects.
    /// </summary>
    private bool needNewSession = true;
    /// <summary>
    /// One waiter per request in flight, oldest first. Replies are matched to whichever waiter is
    /// oldest, not by id, so replies must arrive in the order requests were sent.
    /// </summary>
    private readonly ConcurrentQueue<TaskCompletionSource<string>> responseWaiters = new();
    /// <summary>
    /// Shared by every BuildGenerateRequest call, so only one request can be built and sent at a
    /// time.
    /// </summary>
    private readonly MemoryStream jsonStream = new(32768);

    public AnimationGenerationServer(string baseUrl, string jwt)
    {
        this.baseUrl = baseUrl;
        this.jwt = jwt;
    }

    /// <summary>
    /// Loading here only means opening the connection. Errors are logged and rethrown so the caller
    /// sees the failure.
    /// </summary>
    public async ValueTask LoadModelsAsync(CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            await EnsureConnected();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError(e.Message);
            throw;
        }
    }

    /// <summary>
    /// Reports true whatever the connection state.
    /// </summary>
    public bool IsLoaded => true;

    /// <summary>
    /// Has no effect for this client.
    /// </summary>
    public void SetAcceleration(string acceleration)
    {
    }

    /// <summary>
    /// Has no effect for this client.
    /// </summary>
    public void SetNoiseData(float[] bodyNoise, float[] faceNoise, float[] denoiseNoise)
    {
    }

    /// <summary>
    /// Takes effect on the next request, which reconnects under a new session. Until
    /// StartFromKeyframes runs again, ContinueFromCache fails.
    /// </summary>
    public void Reset()
    {
        needNewSession = true;
        currentSpeechId = null;
    }

    public async ValueTask<AnimationResult> StartFromKeyframes(
        float[] initialKeyframes,
        float[] initialFaceBlendshapes,
        float[] audio,
        float[] targetPosition,
        float targetYaw,
        AnimationGenerationConfig config,
        CancellationToken cancellationToken)
    {
        try
        {
            await EnsureConnected();
            // Each start gets a new speech id, and later ContinueFromCache calls reuse it.
            currentSpeechId = Guid.NewGuid().ToString("N");

            // includeInit adds the seed keyframes and start blendshapes, which only the first
            // request of a speech carries.
            var request = BuildGenerateRequest(
                includeInit: true,
                speechId: currentSpeechId,
                inputKeyframes: initialKeyframes,
                inputFaceH: initialFaceBlendshapes,
                targetPosition: targetPosition,
                targetYaw: targetYaw,
                audio: audio,
                bodyDenoiseSteps: config.bodyDenoiseSteps,
                faceDenoiseSteps: config.faceDenoiseSteps,
                animationStyle: StyleMix.Dominant(config.bodyStyle, config.bodyStyleMix),
                faceAnimationStyle: StyleMix.Dominant(config.faceStyle, config.faceStyleMix),
                seed: config.seed);

            var sw = System.Diagnostics.Stopwatch.StartNew();
            var result = await SendAndReceive(request, cancellationToken);
            sw.Stop();
            return result;
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError($"[AnimGenServer] StartFromKeyframes failed: {e.Message}");
            return AnimationResult.FAILED;
        }
    }

    public async ValueTask<AnimationResult> ContinueFromCache(
        float[] audio,
        float[] targetPosition,
        float targetYaw,
        AnimationGenerationConfig config,
        CancellationToken cancellationToken)
    {
        try
        {
            await EnsureConnected();

            // Checked after connecting. A reconnect does not clear the speech id, so this fails
            // only when no speech was started or Reset cleared it.
            if (string.IsNullOrEmpty(currentSpeechId))
            {
                UnityEngine.Debug.LogError("[AnimGenServer] ContinueFromCache failed: currentSpeechId is null or empty");
                return AnimationResult.FAILED;
            }

            var request = BuildGenerateRequest(
                includeInit: false,
                speechId: currentSpeechId,
                inputKeyframes: null,
                inputFaceH: null,
                targetPosition: targetPosition,
                targetYaw: targetYaw,
                audio: audio,
                bodyDenoiseSteps: config.bodyDenoiseSteps,
                faceDenoiseSteps: config.faceDenoiseSteps,
                animationStyle: StyleMix.Dominant(config.bodyStyle, config.bodyStyleMix),
                faceAnimationStyle: StyleMix.Dominant(config.faceStyle, config.faceStyleMix),
                seed: config.seed);

            var sw = System.Diagnostics.Stopwatch.StartNew();
            var result = await SendAndReceive(request, cancellationToken);
            sw.Stop();
            return result;
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError($"[AnimGenServer] ContinueFromCache failed: {e.Message}");
            return AnimationResult.FAILED;
        }
    }

    /// <summary>
    /// Body-only in-between: a silent generation seeded with the start keyframes and steered to the target's
    /// root, whose frames are then blended into the first target keyframe.
    /// </summary>
    // 24 animation frames (InbetweenFrameCount.Frames24 at 30 FPS) of 24 kHz audio
    private const int INBETWEEN_AUDIO_SAMPLES = 24000 * (int)InbetweenFrameCount.Frames24 / 30;

    /// <summary>
    /// Uses the default 3.0 settings, not a config, and a one-off speech id that is not stored. The
    /// request targets the target keyframe's x and z (indices 0 and 2) with yaw 0, and carries
    /// silent audio.
    /// </summary>
    public async Task<AnimationResult> GenerateInbetween(float[] start, float[] target, CancellationToken ct)
    {
        try
        {
            await EnsureConnected();
            var settings = new AnimationGenerationSettings.ModelGenerationSettings_3_0();
            var silence = new float[INBETWEEN_AUDIO_SAMPLES];
            var request = BuildGenerateRequest(true, Guid.NewGuid().ToString("N"), start, null,
                new[] { target[0], 0f, target[2] }, 0f, silence, settings.bodyDenoiseSteps, settings.faceDenoiseSteps,
                settings.animationStyle, settings.faceAnimationStyle, settings.seed);
            var result = await SendAndReceive(request, ct);
            if (!result.success)
                return result;

            // Only body motion is kept, so the pooled face buffer goes back at once and the result
            // carries no face frames.
            if (result.faceFrames != null)
                ArrayPool<float>.Shared.Return(result.faceFrames);
            result.faceFrames = null;
            result.faceFramesLength = 0;

            // Only the first three position floats and first 244 rotation floats of the converted
            // target are read below, meaning its first frame.
            AnimationGeneratorDataConverter.ConvertGeneratedAnimation(target, AnimationGeneratorDataConverter.GetAIKeyframeLength(),
                out var targetPositions, out var targetRotations, out _);
            int frames = result.bodyFrameCount;
            for (int f = 0; f < frames; f++)
            {
                // Smoothstep weight reaching 1 on the last frame. With 4 frames, frame 0 gets
                // t=0.25 → 0.15625 and frame 3 gets t=1, so the clip ends exactly on the target
                // pose.
                float t = (f + 1f) / frames;
                t = t * t * (3f - 2f * t);
                for (int i = 0; i < 3; i++)
                    result.positions[f * 3 + i] += (targetPositions[i] - result.positions[f * 3 + i]) * t;
                // Each frame holds 244 rotation floats, handled four at a time as x, y, z, w
                // quaternions (the order SendAndReceive produces) and slerped toward the matching
                // target quaternion.
                for (int q = 0; q < 244; q += 4)
                {
                    int r = f * 244 + q;
                    var blended = UnityEngine.Quaternion.Slerp(
                        new UnityEngine.Quaternion(result.rotations[r], result.rotations[r + 1], result.rotations[r + 2], result.rotations[r + 3]),
                        new UnityEngine.Quaternion(targetRotations[q], targetRotations[q + 1], targetRotations[q + 2], targetRotations[q + 3]), t);
                    result.rotations[r] = blended.x;
                    result.rotations[r + 1] = blended.y;
                    result.rotations[r + 2] = blended.z;
                    result.rotations[r + 3] = blended.w;
                }
            }
            ArrayPool<float>.Shared.Return(targetPositions);
            ArrayPool<float>.Shared.Return(targetRotations);
            return result;
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError($"[AnimGenServer] GenerateInbetween failed: {e.Message}");
            return AnimationResult.FAILED;
        }
    }

    public void Abort()
    {
    }

    /// <summary>
    /// EnsureConnected also calls this to tear down before reconnecting, so the instance can still
    /// reconnect afterwards. Every exception is swallowed.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if (ws != null)
            {
                // A close handshake is only sent while the socket can still take one, and it is
                // waited on synchronously.
                if (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived)
                    ws.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).GetAwaiter().GetResult();

                ws.Dispose();
                ws = null;
            }
            
            if (receiverCts != null)
            {
                receiverCts.Cancel();
                receiverCts.Dispose();
                receiverCts = null;
            }

            // Pending requests get a null reply, which SendAndReceive turns into FAILED.
            while (responseWaiters.TryDequeue(out var waiter))
                waiter.TrySetResult(null);
        }
        catch { }
    }

    private async Task EnsureConnected()
    {
        // The live socket is reused only when no new session was requested and it is still open.
        if (!needNewSession && ws != null && ws.State == WebSocketState.Open)
            return;

        Dispose();

        if (receiverTask != null)
        {
            // Waits for the old receive loop to end. Its finally sets needNewSession, and if that
            // ran after the assignment below, the next request would reconnect again.
            try { await receiverTask; } catch { }
            receiverTask = null;
        }

        ws = new ClientWebSocket();
        ws.Options.SetRequestHeader("Authorization", "Bearer " + jwt);
        sessionId = Guid.NewGuid().ToString("N");
        var url = BuildSessionUrl(sessionId);
        // The 30-second limit covers only the connect call, not later sends or receives.
        var connectCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        try
        {
            try
            {
                await ws.ConnectAsync(new Uri(url), connectCts.Token);
            }
            catch (OperationCanceledException) when (connectCts.IsCancellationRequested)
            {
                UnityEngine.Debug.LogError($"[AnimGenServer] WebSocket connection timed out after 30s to {url}");
                throw new TimeoutException($"WebSocket connection timed out after 30s to {url}");
            }

            needNewSession = false;

            if (receiverTask == null || receiverTask.IsCompleted)
            {
                receiverCts = new CancellationTokenSource();
                // The loop gets its own token, which Dispose cancels.
                receiverTask = Task.Run(() => ReceiveDispatcher(receiverCts.Token));
            }
        }
        finally
        {
            connectCts?.Dispose();
        }
    }

    /// <summary>
    /// The base URL loses trailing slashes before the session id is added: "base/" with id "abc"
    /// gives "base/abc", and an empty base gives "/abc".
    /// </summary>
    private string BuildSessionUrl(string sid) =>
        (string.IsNullOrEmpty(baseUrl) ? "" : baseUrl.TrimEnd('/')) + "/" + sid;

    /// <summary>
    /// Writes {"action":"generate","speech_id":…,"data":{…}} into jsonStream.
    /// </summary>
    internal ReadOnlyMemory<byte> BuildGenerateRequest(
        bool includeInit, string speechId,
        float[] inputKeyframes, float[] inputFaceH,
        float[] targetPosition, float targetYaw,
        float[] audio, int bodyDenoiseSteps, int faceDenoiseSteps,
        int animationStyle, int faceAnimationStyle,
        int seed)
    {
        // The returned memory points into jsonStream's buffer, so it is valid only until the next
        // call and must be sent before another request is built.
        jsonStream.SetLength(0);
        using var writer = new Utf8JsonWriter(jsonStream, new JsonWriterOptions { Indented = false, SkipValidation = true });

        writer.WriteStartObject();
        writer.WriteString("action", "generate");
        writer.WriteString("speech_id", speechId);
        writer.WritePropertyName("data");
        writer.WriteStartObject();

        if (includeInit)
        {
            writer.WritePropertyName("keyframes");
            WriteKeyframesObjects(writer, inputKeyframes);
            writer.WritePropertyName("start_blendshapes");
            WriteStartBlendshapes(writer, inputFaceH);
        }

        writer.WriteNumber("body_style", animationStyle);
        writer.WriteNumber("face_style", faceAnimationStyle);
        writer.WritePropertyName("audio_data");
        WriteFloatArray(writer, audio);
        writer.WriteNumber("denoise_steps_body", bodyDenoiseSteps);
        writer.WriteNumber("denoise_steps_face", faceDenoiseSteps);
        writer.WritePropertyName("target_xzy");
        WriteTargetXzy(writer, targetPosition, targetYaw);
        // A negative seed, such as the settings default -1, leaves the field out.
        if (seed >= 0)
            writer.WriteNumber("seed", seed);

        writer.WriteEndObject(); // data
        writer.WriteEndObject(); // root
        writer.Flush();

        // GetBuffer avoids a copy, and the length limits the view to the bytes written, since the
        // buffer can be larger.
        return new ReadOnlyMemory<byte>(jsonStream.GetBuffer(), 0, (int)jsonStream.Length);
    }

    /// <summary>
    /// A null array is written as [].
    /// </summary>
    private static void WriteFloatArray(Utf8JsonWriter writer, float[] arr)
    {
        writer.WriteStartArray();
        if (arr != null)
            for (int i = 0; i < arr.Length; i++)
                writer.WriteNumberValue(arr[i]);
        writer.WriteEndArray();
    }

    /// <summary>
    /// Writes [x, z, yaw], taking indices 0 and 2 of the position. A missing component becomes 0.
    /// </summary>
    private static void WriteTargetXzy(Utf8JsonWriter writer, float[] targetPosition, float targetYaw)
    {
        writer.WriteStartArray();
        writer.WriteNumberValue(targetPosition != null && targetPosition.Length > 0 ? targetPosition[0] : 0f);
        writer.WriteNumberValue(targetPosition != null && targetPosition.Length > 2 ? targetPosition[2] : 0f);
        writer.WriteNumberValue(targetYaw);
        writer.WriteEndArray();
    }

    private async Task<AnimationResult> SendAndReceive(ReadOnlyMemory<byte> request, CancellationToken cancellationToken)
    {
        // The waiter is queued before sending so that a fast reply always finds it.
        // RunContinuationsAsynchronously keeps the receive loop from running this method's
        // continuation inline.
        var waiter = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        responseWaiters.Enqueue(waiter);

        try
        {
            await ws.SendAsync(request, WebSocketMessageType.Text, true, cancellationToken);
        }
        catch
        {
            // A failed send makes the next request reconnect.
            needNewSession = true;
            waiter.TrySetCanceled();
            throw;
        }
        string response = null;
        Exception waitError = null;
        // Cancelling the token faults the wait. The registration is disposed once the wait ends,
        // however it ended.
        await using (cancellationToken.Register(() => waiter.TrySetCanceled(cancellationToken)))
        {
            try
            {
                response = await waiter.Task;
            }
            catch (Exception e)
            {
                waitError = e;
            }
        }

        // Rethrown after the registration is disposed. The public callers catch it and return
        // FAILED.
        if (waitError != null) throw waitError;

        if (cancellationToken.IsCancellationRequested)
        {
            UnityEngine.Debug.LogError("[AnimGenServer] SendAndReceive failed: operation was cancelled");
            return AnimationResult.FAILED;
        }

        // A null reply means the receive loop ended or Dispose drained the queue.
        if (string.IsNullOrEmpty(response))
        {
            UnityEngine.Debug.LogError("[AnimGenServer] SendAndReceive failed: received empty or null JSON response");
            return AnimationResult.FAILED;
        }

        var jsonObj = JObject.Parse(response);
        var action = jsonObj.Value<string>("action");

        if (action == "error")
        {
            UnityEngine.Debug.LogError($"[AnimGenServer] SendAndReceive failed: server returned error action. Response: {response}");
            return AnimationResult.FAILED;
        }

        if (action != "animation_chunk")
        {
            UnityEngine.Debug.LogError($"[AnimGenServer] SendAndReceive failed: unexpected action '{action}', expected 'animation_chunk'");
            return AnimationResult.FAILED;
        }

        if (jsonObj["data"] is not JObject dataObj)
        {
            UnityEngine.Debug.LogError("[AnimGenServer] SendAndReceive failed: 'data' field is missing or not an object");
            return AnimationResult.FAILED;
        }

        // These are rented arrays that may be longer than their counts, so the counts travel with
        // them, as with faceFramesLength.
        var positions = FillFloatArray(dataObj["positions"], out var positionsCount);
        var rotations = FillFloatArray(dataObj["rotations"], out var rotationsCount);
        var blendshapes = FillFloatArray(dataObj["blendshapes"], out var blendshapesCount);
        // A missing num_frames gives 0, and then any array sizes pass the check below.
        int numFrames = dataObj.Value<int?>("num_frames") ?? 0;
        int expectedBodyFloats = numFrames * 3;
        // 244 rotation floats per frame: with 10 frames, at least 2440 are needed.
        int expectedRotFloats = numFrames * 244;

        if (positionsCount < expectedBodyFloats || rotationsCount < expectedRotFloats)
        {
            UnityEngine.Debug.LogError($"[AnimGenServer] SendAndReceive failed: insufficient data. Expected positions >= {expectedBodyFloats} (got {positionsCount}), rotations >= {expectedRotFloats} (got {rotationsCount})");
            // On failure the rented buffers go back to the pool, because no result will own them.
            ArrayPool<float>.Shared.Return(positions);
            ArrayPool<float>.Shared.Return(rotations);
            ArrayPool<float>.Shared.Return(blendshapes);
            return AnimationResult.FAILED;
        }

        // Reorder each quaternion from WXYZ to XYZW.
        for (int q = 0; q < rotationsCount; q += 4)
        {
            float tmp = rotations[q];
            rotations[q] = rotations[q + 1];
            rotations[q + 1] = rotations[q + 2];
            rotations[q + 2] = rotations[q + 3];
            rotations[q + 3] = tmp;
        }

        // Ownership of the rented arrays passes to the caller, who must return them to
        // ArrayPool<float>.Shared.
        return new AnimationResult
        {
            success = true,
            positions = positions,
            rotations = rotations,
            bodyFrameCount = numFrames,
            faceFrames = blendshapes,
            faceFramesLength = blendshapesCount
        };
    }

    /// <summary>
    /// A token that is not an array gives null with count 0. A 10-element array rents a buffer of
    /// at least 10 floats and fills the first 10.
    /// </summary>
    private static float[] FillFloatArray(JToken token, out int count)
    {
        if (token is not JArray arr)
        {
            count = 0;
            return null;
        }

        count = arr.Count;
        float[] buffer = ArrayPool<float>.Shared.Rent(count);
        for (int i = 0; i < count; i++)
        {
            buffer[i] = arr[i].Value<float>();
        }
        return buffer;
    }

    /// <summary>
    /// Runs on a pool thread for the life of one connection. Only "animation_chunk" and "error"
    /// messages complete a waiter. Other actions and unparsable messages are dropped without taking
    /// one.
    /// </summary>
    private async Task ReceiveDispatcher(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                var response = await ReceiveString(token);
                // Null means the server closed the socket or the field was cleared.
                if (response == null)
                    break;
                
                if (response.Length == 0)
                    continue;

                try
                {
                    var json = JObject.Parse(response);
                    var action = json.Value<string>("action");

                    if (action == "animation_chunk" || action == "error")
                    {
                        if (responseWaiters.TryDequeue(out var waiter))
                            waiter.TrySetResult(response);
                    }
                }
                catch { }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException or NullReferenceException)
        {
            if (!token.IsCancellationRequested)
                UnityEngine.Debug.LogWarning($"[AnimGenServer] Receive loop disconnected: {e.Message}");
        }
        finally
        {
            // When the loop ends for any reason, the next request reconnects and every pending
            // request gets a null reply.
            needNewSession = true;
            while (responseWaiters.TryDequeue(out var waiter))
                waiter.TrySetResult(null);
        }
    }

    /// <summary>
    /// Reads one whole text message in 8192-byte chunks, appending each chunk until EndOfMessage.
    /// </summary>
    private async Task<string> ReceiveString(CancellationToken cancellationToken)
    {
        var buffer = new byte[8192];
        var sb = new StringBuilder();
        while (!cancellationToken.IsCancellationRequested)
        {
            // ws is read once into a local because Dispose can clear the field from another
            // thread.
            var sock = ws;
            if (sock == null) return null;
            
            var result = await sock.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
            
            // A close frame is answered with a close. Null tells the dispatcher to stop.
            if (result.MessageType == WebSocketMessageType.Close)
            {
                try { await sock.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None); }
                catch { }
                return null;
            }
                
            if (result.Count > 0)
                sb.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
            if (result.EndOfMessage)
                break;
        }
        // If cancelled mid-message, whatever was collected is returned, possibly an empty string,
        // which the dispatcher skips.
        return sb.ToString();
    }

    /// <summary>
    /// Each input keyframe is 183 position floats followed by 244 rotation floats (stride 427).
    /// Only the last five whole frames are sent: with 12 frames, frames 7 to 11, each as a
    /// {positions, rotations} object.
    /// </summary>
    private static void WriteKeyframesObjects(Utf8JsonWriter writer, float[] inputKeyframes)
    {
        int bodySize = 183;
        int rotSize = 244;
        int frameStride = bodySize + rotSize;
        // Integer division ignores a trailing partial frame.
        int totalFrames = inputKeyframes != null ? inputKeyframes.Length / frameStride : 0;
        int count = Math.Min(5, Math.Max(0, totalFrames));
        int start = Math.Max(0, totalFrames - count);

        writer.WriteStartArray();
        for (int i = 0; i < count; i++)
        {
            int frameOffset = (start + i) * frameStride;
            writer.WriteStartObject();
            writer.WritePropertyName("positions");
            WriteFloatRange(writer, inputKeyframes, frameOffset, bodySize);
            writer.WritePropertyName("rotations");
            WriteFloatRange(writer, inputKeyframes, frameOffset + bodySize, rotSize);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Sends the last four 52-float face frames at most, each as its own array: 10 frames send
    /// frames 6 to 9.
    /// </summary>
    private static void WriteStartBlendshapes(Utf8JsonWriter writer, float[] inputFaceH)
    {
        int totalFrames = inputFaceH != null ? inputFaceH.Length / 52 : 0;
        int count = Math.Min(4, Math.Max(0, totalFrames));
        int start = Math.Max(0, totalFrames - count);

        writer.WriteStartArray();
        for (int i = 0; i < count; i++)
        {
            int frameOffset = (start + i) * 52;
            WriteFloatRange(writer, inputFaceH, frameOffset, 52);
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// A null source gives an empty array. Otherwise offset+count must stay within src, since
    /// nothing here clamps it.
    /// </summary>
    private static void WriteFloatRange(Utf8JsonWriter writer, float[] src, int offset, int count)
    {
        writer.WriteStartArray();
        if (src != null)
            for (int i = offset; i < offset + count; i++)
                writer.WriteNumberValue(src[i]);
        writer.WriteEndArray();
    }
}
