/*
 * Renders this object's Camera into pooled RenderTextures and passes each frame, with the
 * deltaTime it covered, to VideoFrameRendered subscribers. OnEnable starts InitAfterFrame, which
 * waits for the end of one frame, switches to INITED and fills the pool. From then on Update calls
 * RenderFrame, which makes a pool texture the camera target and requests a GPU readback; that
 * readback's callback delivers the oldest queued texture. Each FreeRenderTexture call returns the
 * oldest delivered frame. Recording stops when accumulated time reaches videoDuration or when
 * Cancel is called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;

public class VideoRecordingCamera : MonoBehaviour
{
    private enum State
    {
        NOT_INITED,
        INITED,
        FINISHED,
        CANCELED,
    }

    /// <summary>
    /// Only INITED records and recycles textures into the pool. FINISHED still delivers frames that
    /// were already drawn, while CANCELED destroys them.
    /// </summary>
    private State state;
    private Camera camera;

    public float videoDuration = 30;
    public int videoWidth = 256;
    public int videoHeight = 256;
    public int expectedFPS = 60;
    public bool flipY = true;
    public bool adjustTimeScale = true;

    /// <summary>Set to true before Enable to not stop the video at <see cref="videoDuration"/> (e.g. record until you call Cancel).</summary>
    public bool keepRenderingIndefinitely;
    
    /// <summary>
    /// Textures drawn but not yet delivered, oldest first. frameDt holds their deltaTimes in the
    /// same order, so the two queues must be dequeued together.
    /// </summary>
    private Queue<RenderTexture> renderTexturesUnityDraw = new Queue<RenderTexture>();
    private Queue<float> frameDt = new Queue<float>();
    /// <summary>
    /// Delivered textures, held by subscribers until FreeRenderTexture dequeues them.
    /// </summary>
    private Queue<RenderTexture> renderTexturesSended = new Queue<RenderTexture>();
    /// <summary>
    /// Idle textures. GetFromPool creates extra ones when this is empty, so it can hold more than
    /// six.
    /// </summary>
    private List<RenderTexture> pool;

    public event Action<RenderTexture, float> VideoFrameRendered;

    private IEnumerator initCoroutine;
    private IEnumerator renderCoroutine;

    private float currentDuration;

    /// <summary>
    /// Histogram of frame durations in whole milliseconds, read by DebugStat.
    /// </summary>
    Dictionary<int, int> frameTimeToCount = new Dictionary<int, int>();

    public void Update()
    {
        if (state == State.INITED)
        {
            RenderFrame();
        }
    }

    private void OnEnable()
    {
        state = State.NOT_INITED;
        camera = GetComponent<Camera>();
        initCoroutine = InitAfterFrame();
        StartCoroutine(initCoroutine);
        Debug.Log("Unity:VideoRecordingCamera: OnEnable");
    }

    private void OnDisable()
    {
        Debug.Log("Unity:VideoRecordingCamera: OnDisable");
        if (initCoroutine != null)
        {
            StopCoroutine(initCoroutine);
            initCoroutine = null;
        }
        FullscreenFlypY.Disable();
        camera.enabled = true;
        if (adjustTimeScale)
        {
            Time.timeScale = 1;
        }
        camera.targetTexture = null;
        // After FINISHED the drawn queue is kept, so pending readback callbacks can still deliver
        // those frames; otherwise they are destroyed here.
        if (state != State.FINISHED)
        {
            ClearQueuedRenderTextures();
        }
        // Only idle textures are destroyed here. Delivered ones are destroyed later by
        // FreeRenderTexture, since state is no longer INITED.
        ReleasePool();
    }

    void ClearQueuedRenderTextures()
    {
        while (renderTexturesUnityDraw.Count > 0)
        {
            ReleaseRenderTexture(renderTexturesUnityDraw.Dequeue());
        }
        frameDt.Clear();
    }

    private void ReleasePool()
    {
        if (pool != null)
        {
            for (int i = 0; i < pool.Count; ++i)
            {
                ReleaseRenderTexture(pool[i]);
            }

            pool.Clear();
        }
    }

    private IEnumerator InitAfterFrame()
    {
        yield return new WaitForEndOfFrame();

        state = State.INITED;

        if (adjustTimeScale)
        {
            // For example, expectedFPS 60 gives a time scale of 2, so game time runs twice as fast
            // as real time.
            Time.timeScale = expectedFPS * 1f / 30f;
        }

        currentDuration = 0;
        frameTimeToCount.Clear();

        // Textures left in either queue from an earlier run are logged and released before the
        // queues are emptied.
        if (renderTexturesUnityDraw.Count > 0)
        {
            Debug.LogError($"Unity:VideoRecordingCamera: renderTexturesUnityDraw is not empty. Count = {renderTexturesUnityDraw.Count}");
            foreach (var rt in renderTexturesUnityDraw) rt.Release();
            renderTexturesUnityDraw.Clear();
        }
        if (renderTexturesSended.Count > 0)
        {
            Debug.LogError($"Unity:VideoRecordingCamera: renderTexturesSended is not empty. Count = {renderTexturesSended.Count}");
            foreach (var rt in renderTexturesSended) rt.Release();
            renderTexturesSended.Clear();
        }

        if (pool == null)
        {
            pool = new List<RenderTexture>();
        }

        // Tops the pool up to six textures, counting any it still holds.
        for (int i = pool.Count; i < 6; ++i)
        {
            var rt = CreateRenderTexture();
            pool.Add(rt);
        }

        if (flipY)
        {
            FullscreenFlypY.Enable();
        }
        Debug.Log($"Unity: VideoRecordingCamera inited. RefreshRateRatio {UnityEngine.Device.Screen.currentResolution.refreshRateRatio}");
    }

    private RenderTexture CreateRenderTexture()
    {
        Debug.Log($"Unity: CreateRenderTexture {videoWidth}, {videoHeight}");
        var renderTexture = new RenderTexture(new RenderTextureDescriptor(videoWidth, videoHeight, RenderTextureFormat.Default)
        {
            sRGB = true,
            colorFormat = RenderTextureFormat.BGRA32,
            depthStencilFormat = GraphicsFormat.D24_UNorm,
        });
        renderTexture.Create();
        return renderTexture;
    }

    private RenderTexture GetFromPool()
    {
        if (pool.Count > 0)
        {
            var rt = pool[pool.Count - 1];
            pool.RemoveAt(pool.Count - 1);
            return rt;
        }
        else
        {
            return CreateRenderTexture();
        }
    }

    public void RenderFrame()
    {
        // Checked before rendering, so no frame is queued once accumulated deltaTime reaches
        // videoDuration; setting enabled to false runs OnDisable immediately.
        if (!keepRenderingIndefinitely && currentDuration >= videoDuration)
        {
            state = State.FINISHED;
            enabled = false;
            Debug.Log("Unity: VideoRecording state is finished. We are waiting when all frames will be ready");

            return;
        }

        if (state == State.INITED)
        {
            // Truncates, so a 0.0167 s frame is counted under 16.
            int ms = (int)(Time.deltaTime * 1000);
            if (frameTimeToCount.TryGetValue(ms, out int count))
            {
                frameTimeToCount[ms] = count + 1;
            }
            else
            {
                frameTimeToCount[ms] = 1;
            }
            var rt = GetFromPool();
            // The callback ignores its request and delivers whichever texture is oldest in the
            // queue.
            camera.targetTexture = rt;
            renderTexturesUnityDraw.Enqueue(rt);

            frameDt.Enqueue(Time.deltaTime);
            currentDuration += Time.deltaTime;

            AsyncGPUReadback.Request(rt, 0, (request) =>
            {
                OnFrameReady();
            });
        }
    }

    void DebugStat()
    {
        List<int> logs = new List<int>();
        foreach (var ms in frameTimeToCount.Keys)
        {
            logs.Add(ms);
        }
        logs.Sort();
        string s = "Unity: VideoRecording stat:\n";

        int lower = 0;
        int bigger = 0;
        for (int i = 0; i < logs.Count; ++i)
        {
            int key = logs[i];
            int count = frameTimeToCount[key];
            s += $"    {key} - {count}\n";
            // Frames of 33 ms or less are summed as lower, longer ones as bigger.
            if (key <= 33)
            {
                lower += count;
            }
            else
            {
                bigger += count;
            }
        }
        s += $"[<= 33] - {lower}, [> 33] - {bigger}, total = {lower + bigger}";
        Debug.Log(s);
    }

    private void OnFrameReady()
    {
        SendFrame();
    }

    private void SendFrame()
    {
        // The guard matters after cancellation: OnDisable has already emptied the queue, but
        // readback callbacks can still arrive.
        if (renderTexturesUnityDraw.Count > 0)
        {
            var rt = renderTexturesUnityDraw.Dequeue();

            switch (state)
            {
                case State.INITED:
                case State.FINISHED:
                    {
                        var dt = frameDt.Dequeue();

                        renderTexturesSended.Enqueue(rt);

                        VideoFrameRendered?.Invoke(rt, dt);
                        break;
                    }
                // NOT_INITED or CANCELED: the frame is destroyed and its deltaTime dropped.
                default:
                    {
                        ReleaseRenderTexture(rt);

                        if (frameDt.Count > 0)
                        {
                            frameDt.Dequeue();
                        }

                        break;
                    }
            }
        }
    }

    private static void ReleaseRenderTexture(RenderTexture renderTexture)
    {
        renderTexture.Release();
        Destroy(renderTexture);
    }

    public void FreeRenderTexture()
    {
        if (renderTexturesSended.Count > 0)
        {
            var peek = renderTexturesSended.Dequeue();
            switch (state)
            {
                // The texture is reused only while recording. After FINISHED or CANCELED it is
                // destroyed, because the pool has already been released.
                case State.INITED:
                    {
                        pool.Add(peek);
                        break;
                    }
                default:
                    {
                        ReleaseRenderTexture(peek);
                        break;
                    }
            }
        }
    }

    public void Cancel()
    {
        enabled = false;
        // Called before initialization, this only disables the component, which stops
        // InitAfterFrame; a finished recording keeps FINISHED.
        if (state == State.INITED)
        {
            state = State.CANCELED;
        }
    }

}
