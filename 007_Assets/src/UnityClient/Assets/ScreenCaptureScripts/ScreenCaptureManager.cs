using System;
using System.Runtime.InteropServices;
using AOT;
using UnityEngine;

/// <summary>
/// Screen and webcam capture through the native ScreenCapture plugin: JPEG frames of the
/// screen (periodic, or one on demand) and of the webcam, plus face tracking on the
/// webcam image. The plugin calls back on its own threads; the frames and faces are
/// raised on the main thread in Update (latest of each kind wins).
/// </summary>
public class ScreenCaptureManager : MonoBehaviour
{
    private const string DllName = "ScreenCapture";
    private const int SourceScreen = 0;
    private const int SourceWebcam = 1;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void FrameCallback(int source, IntPtr jpeg, int length);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void FaceCallback(IntPtr result); // FaceTrackerResult*

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ScreenCapture_Initialize(FrameCallback onFrame, FaceCallback onFaces);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void ScreenCapture_Shutdown();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ScreenCapture_Start();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void ScreenCapture_Stop();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ScreenCapture_CaptureImmediate();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void ScreenCapture_SetMode(int mode);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void ScreenCapture_SetDelay(int ms);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void ScreenCapture_SetWebcamDelay(int ms);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void ScreenCapture_SetWebcamDevice([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void ScreenCapture_SetFaceTracking(int enabled);

    public static ScreenCaptureManager INSTANCE;

    [Tooltip("Start capturing as soon as Init succeeds")]
    public bool autoStart = true;
    [Tooltip("Run face detection on the webcam frames")]
    public bool enableFaceTracking;

    [Header("Webcam")]
    public float verticalFov = 50f;
    public int cameraWidth = 640;
    public int cameraHeight = 480;

    [SerializeField] private CaptureMode captureMode = CaptureMode.ScreenOnly;
    [SerializeField] private int delayMs = 1000;
    [SerializeField] private int webcamDelayMs = 33;
    private string webcamDevice;

    /// <summary>A JPEG of the screen.</summary>
    public event Action<byte[]> OnJpegFrameReady;
    /// <summary>A JPEG of the webcam.</summary>
    public event Action<byte[]> OnWebcamFrameReady;
    /// <summary>The faces on the webcam image, the frame id and the inference time in ms.</summary>
    public event Action<FaceDetection[], ulong, float> OnFaceTrackingResult;

    public bool IsInitialized { get; private set; }
    public bool IsCapturing { get; private set; }

    public CaptureMode CaptureMode
    {
        get => captureMode;
        set
        {
            captureMode = value;
            if (IsInitialized) ScreenCapture_SetMode((int)value);
        }
    }

    // Static so the function pointers stay valid while the plugin holds them.
    private static FrameCallback s_onFrame;
    private static FaceCallback s_onFaces;

    private readonly object pendingLock = new object();
    private byte[] pendingScreen;
    private byte[] pendingWebcam;
    private FaceDetection[] pendingFaces;
    private ulong pendingFrameId;
    private float pendingInferenceMs;

    void Awake()
    {
        INSTANCE = this;
    }

    /// <summary>Initializes the plugin; throws DllNotFoundException when it is not shipped.</summary>
    public void Init()
    {
        if (IsInitialized) return;
        s_onFrame = HandleFrame;
        s_onFaces = HandleFaces;
        int rc = ScreenCapture_Initialize(s_onFrame, s_onFaces);
        if (rc != 0)
        {
            Debug.LogError($"[ScreenCapture] initialize failed rc={rc}");
            return;
        }
        IsInitialized = true;
        ScreenCapture_SetMode((int)captureMode);
        ScreenCapture_SetDelay(delayMs);
        ScreenCapture_SetWebcamDelay(webcamDelayMs);
        if (!string.IsNullOrEmpty(webcamDevice)) ScreenCapture_SetWebcamDevice(webcamDevice);
        ScreenCapture_SetFaceTracking(enableFaceTracking ? 1 : 0);
        Debug.Log($"[ScreenCapture] initialized mode={captureMode}");

        if (autoStart) StartCapture();
    }

    /// <summary>Tears the native session down and initializes it again (stopped unless autoStart).</summary>
    public void ForceReinitialize()
    {
        Debug.Log("[ScreenCapture] reinitializing");
        Shutdown();
        Init();
    }

    public void StartCapture()
    {
        if (!IsInitialized || IsCapturing) return;
        int rc = ScreenCapture_Start();
        IsCapturing = rc == 0;
        if (!IsCapturing) Debug.LogWarning($"[ScreenCapture] start failed rc={rc}");
    }

    public void StopCapture()
    {
        if (!IsInitialized || !IsCapturing) return;
        ScreenCapture_Stop();
        IsCapturing = false;
    }

    /// <summary>Asks for one screen frame now (raised through OnJpegFrameReady); 0 = ok.</summary>
    public int CaptureImmediate()
    {
        if (!IsInitialized) return -1;
        return ScreenCapture_CaptureImmediate();
    }

    /// <summary>Interval between screen frames while capturing.</summary>
    public void SetDelay(int ms)
    {
        delayMs = ms;
        if (IsInitialized) ScreenCapture_SetDelay(ms);
    }

    public void SetWebcamDelay(int ms)
    {
        webcamDelayMs = ms;
        if (IsInitialized) ScreenCapture_SetWebcamDelay(ms);
    }

    public void SetWebcamDevice(string deviceName)
    {
        webcamDevice = deviceName;
        if (IsInitialized) ScreenCapture_SetWebcamDevice(deviceName);
    }

    public void SetFaceTrackingEnabled(bool enabled)
    {
        enableFaceTracking = enabled;
        if (IsInitialized) ScreenCapture_SetFaceTracking(enabled ? 1 : 0);
    }

    void Update()
    {
        byte[] screen, webcam;
        FaceDetection[] faces;
        ulong frameId;
        float inferenceMs;
        lock (pendingLock)
        {
            screen = pendingScreen;
            webcam = pendingWebcam;
            faces = pendingFaces;
            frameId = pendingFrameId;
            inferenceMs = pendingInferenceMs;
            pendingScreen = pendingWebcam = null;
            pendingFaces = null;
        }
        if (screen != null) OnJpegFrameReady?.Invoke(screen);
        if (webcam != null) OnWebcamFrameReady?.Invoke(webcam);
        if (faces != null) OnFaceTrackingResult?.Invoke(faces, frameId, inferenceMs);
    }

    void OnDestroy()
    {
        Shutdown();
        if (INSTANCE == this) INSTANCE = null;
    }

    private void Shutdown()
    {
        if (!IsInitialized) return;
        if (IsCapturing) ScreenCapture_Stop();
        ScreenCapture_Shutdown();
        IsCapturing = false;
        IsInitialized = false;
    }

    [MonoPInvokeCallback(typeof(FrameCallback))]
    private static void HandleFrame(int source, IntPtr jpeg, int length)
    {
        var manager = INSTANCE;
        if (manager == null || jpeg == IntPtr.Zero || length <= 0) return;
        var bytes = new byte[length];
        Marshal.Copy(jpeg, bytes, 0, length);
        lock (manager.pendingLock)
        {
            if (source == SourceWebcam) manager.pendingWebcam = bytes;
            else if (source == SourceScreen) manager.pendingScreen = bytes;
        }
    }

    [MonoPInvokeCallback(typeof(FaceCallback))]
    private static void HandleFaces(IntPtr resultPtr)
    {
        var manager = INSTANCE;
        if (manager == null || resultPtr == IntPtr.Zero) return;
        var result = Marshal.PtrToStructure<FaceTrackerResult>(resultPtr);
        var faces = new FaceDetection[result.detections == IntPtr.Zero ? 0 : (int)result.detectionCount];
        int size = Marshal.SizeOf<FaceDetection>();
        for (int i = 0; i < faces.Length; i++)
            faces[i] = Marshal.PtrToStructure<FaceDetection>(result.detections + i * size);
        lock (manager.pendingLock)
        {
            manager.pendingFaces = faces;
            manager.pendingFrameId = result.frameId;
            manager.pendingInferenceMs = result.inferenceMs;
        }
    }
}
