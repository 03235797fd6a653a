/*
 * Bridges the native tracker to Unity's main thread. Static callbacks, invoked by native code on
 * another thread, find the manager through _instance, marshal the pointers they receive and store
 * the result in a single pending slot under a lock. Update drains each slot, raises the matching
 * event and then derives connection state from the native flag and the time since data was last
 * drained. The singleton keeps the first instance, initializes the native library once in
 * OnEnable, stops tracking in OnDisable and shuts the library down only in OnDestroy.
 */
using System;
using System.Runtime.InteropServices;
using AOT;
using UnityEngine;

/// <summary>
/// Scene-wide manager for the HID face tracking device.
/// Receives results from native plugin callbacks on a background thread and
/// raises the matching events on the main thread during Update.
/// </summary>
public class HIDFaceTrackerManager : MonoBehaviour
{
    /// <summary>
    /// Read only in OnEnable, so changing it has effect on the next enable.
    /// </summary>
    [Header("Tracking Settings")]
    [Tooltip("Automatically start tracking when this component is enabled.\n\nLeave OFF when UserFace is in the scene with TrackingSource = HIDDevice — UserFace will call StartTracking() itself.\n\nSet ON only if you need HID tracking started independently (e.g. no UserFace, or reading ambient data without face tracking).")]
    public bool autoStart;

    /// <summary>
    /// Sent as a byte by truncating minConfidence * 255: 0.5 gives 127.5, which becomes 127.
    /// </summary>
    [Range(0f, 1f)]
    [Tooltip("Minimum confidence threshold (0-1). Higher values filter out less certain detections.")]
    public float minConfidence;

    [Header("Camera Properties")]
    [Tooltip("Vertical field of view of the HID camera in degrees")]
    public float verticalFov = 80f;

    [Header("Connection")]
    [Tooltip("Time in seconds without data before considering device disconnected")]
    public float disconnectTimeout = 2f;

    [Tooltip("Time in seconds between reconnection attempts when device is not available")]
    public float reconnectInterval = 1f;

    [Header("Debug")]
    [Tooltip("Enable verbose debug logging. Warning: Can significantly impact editor performance at high frame rates.")]
    public bool logDebugMessages;

    /// <summary>
    /// Static callbacks cannot use "this", so they reach the live manager only through this field.
    /// </summary>
    private static HIDFaceTrackerManager _instance;

    // Kept in static fields so the delegates are not collected while native code holds them.
    private static HIDFaceTrackerPlugin.FaceTrackerCallback _faceCallback;
    private static HIDFaceTrackerPlugin.AmbientInfoCallback _ambientCallback;
    private static HIDFaceTrackerPlugin.DebugCallback _debugCallback;

    /// <summary>
    /// Guards the pending face fields below, which the native callback thread writes and Update
    /// reads.
    /// </summary>
    private readonly object _faceLock = new object();
    private FaceDetection[] _pendingFaceDetections;
    private ulong _pendingFaceFrameId;
    private float _pendingFaceInferenceMs;
    /// <summary>
    /// Single-slot flag: the callback sets it and Update clears it, so if two results arrive
    /// between frames the newer one overwrites the older and only the latest is raised.
    /// </summary>
    private bool _hasPendingFaceResult;

    /// <summary>
    /// Guards the pending ambient fields, with the same single-slot rule as the face data.
    /// </summary>
    private readonly object _ambientLock = new object();
    private ushort _pendingObjectCount;
    private float _pendingBrightness;
    private float _pendingTemperature;
    private bool _hasPendingAmbientInfo;

    private bool _initialized;
    /// <summary>
    /// Updated on the main thread only (at init, at start and when data is drained), never in
    /// callbacks.
    /// </summary>
    private float _lastDataTime;
    /// <summary>
    /// Starting at true means no OnDeviceConnected fires for a device that is already streaming;
    /// the first transition raised is a disconnect.
    /// </summary>
    private bool _wasConnected = true;

    /// <summary>
    /// Width of the HID camera image in pixels.
    /// </summary>
    public int cameraWidth
    {
        get { return 240; }
    }

    /// <summary>
    /// Height of the HID camera image in pixels.
    /// </summary>
    public int cameraHeight
    {
        get { return 320; }
    }

    /// <summary>
    /// Raised on the main thread with the detected faces, frame id and inference time in milliseconds.
    /// </summary>
    public event Action<FaceDetection[], ulong, float> OnFaceTrackingResult;

    /// <summary>
    /// Raised on the main thread with object count, brightness and temperature.
    /// </summary>
    public event Action<ushort, float, float> OnAmbientInfo;

    public event Action OnDeviceConnected;

    public event Action OnDeviceDisconnected;

    /// <summary>
    /// Queries the native library on every access; CheckConnectionStatus reads it every frame while
    /// tracking.
    /// </summary>
    public bool IsDeviceConnected
    {
        get { return HIDFaceTrackerPlugin.HIDFaceTracker_IsDeviceConnected() == 1; }
    }

    public bool IsTracking
    {
        get { return HIDFaceTrackerPlugin.HIDFaceTracker_IsRunning() == 1; }
    }

    public static HIDFaceTrackerManager INSTANCE
    {
        get { return _instance; }
    }

    private void Awake()
    {
        // A duplicate destroys its whole GameObject; Destroy is deferred, so OnEnable still runs
        // afterwards and is stopped there by the _instance check.
        if (_instance != null && _instance != this)
        {
            Destroy(gameObject);
            return;
        }

        _instance = this;
        // Keeps the manager, and with it the native session, alive across scene loads.
        DontDestroyOnLoad(gameObject);
    }

    private void OnEnable()
    {
        if (_instance != this)
        {
            return;
        }

        // _initialized becomes true only on success, so a failed Initialize is retried on the next
        // enable.
        if (!_initialized)
        {
            Initialize();
        }

        if (autoStart && _initialized)
        {
            StartTracking();
        }
    }

    private void Initialize()
    {
        // The delegates are stored in static fields before being passed to native code so the
        // garbage collector keeps them alive.
        _faceCallback = new HIDFaceTrackerPlugin.FaceTrackerCallback(HandleFaceTrackerResult);
        _ambientCallback = new HIDFaceTrackerPlugin.AmbientInfoCallback(HandleAmbientInfo);
        _debugCallback = new HIDFaceTrackerPlugin.DebugCallback(HandleDebugMessage);

        int result = HIDFaceTrackerPlugin.HIDFaceTracker_Initialize(_debugCallback);
        // On a nonzero code the callbacks are never registered and _initialized stays false, so
        // StartTracking refuses to run.
        if (result != 0)
        {
            Debug.LogError(string.Format("HIDFaceTracker_Initialize failed with code {0}", result));
            return;
        }

        HIDFaceTrackerPlugin.HIDFaceTracker_SetFaceTrackerCallback(_faceCallback);
        HIDFaceTrackerPlugin.HIDFaceTracker_SetAmbientInfoCallback(_ambientCallback);
        HIDFaceTrackerPlugin.HIDFaceTracker_SetMinConfidence((byte)(minConfidence * 255f));

        _initialized = true;
        // Starts the disconnect timeout window from initialization.
        _lastDataTime = Time.realtimeSinceStartup;

        HIDFaceTrackerPlugin.HIDFaceTracker_SetReconnectInterval((uint)(reconnectInterval * 1000f));

        if (logDebugMessages)
        {
            Debug.Log("[HID Unity] ✓ Initialized successfully");
            Debug.Log("[HID Unity] Configuration: minConfidence=" + minConfidence + ", disconnectTimeout=" + disconnectTimeout + "s, reconnectInterval=" + reconnectInterval + "s");
        }
    }

    private void OnDisable()
    {
        // Only stops tracking; the native library stays initialized, so re-enabling skips
        // Initialize and restarts tracking if autoStart is set.
        StopTracking();
    }

    private void OnDestroy()
    {
        // Subscribers are cleared before shutdown so nothing is raised on a manager that is going
        // away.
        OnFaceTrackingResult = null;
        OnAmbientInfo = null;
        OnDeviceConnected = null;
        OnDeviceDisconnected = null;

        if (_initialized)
        {
            HIDFaceTrackerPlugin.HIDFaceTracker_Shutdown();
            _initialized = false;
        }

        if (_instance == this)
        {
            _instance = null;
        }
    }

    private void Update()
    {
        // Pending data is drained first, so _lastDataTime is fresh before the connection check in
        // the same frame.
        ProcessPendingFaceResult();
        ProcessPendingAmbientInfo();
        CheckConnectionStatus();
    }

    private void OnValidate()
    {
        // OnValidate runs on inspector edits; during play the edited values are pushed straight to
        // the running native library.
        if (Application.isPlaying && _initialized)
        {
            HIDFaceTrackerPlugin.HIDFaceTracker_SetMinConfidence((byte)(minConfidence * 255f));
            HIDFaceTrackerPlugin.HIDFaceTracker_SetReconnectInterval((uint)(reconnectInterval * 1000f));
        }
    }

    /// <summary>
    /// Starts face tracking on the device. Requires a successful initialization.
    /// </summary>
    public void StartTracking()
    {
        if (!_initialized)
        {
            Debug.LogError("[HID Unity] Not initialized");
            return;
        }

        if (logDebugMessages)
        {
            Debug.Log("[HID Unity] Starting tracking...");
        }

        int result = HIDFaceTrackerPlugin.HIDFaceTracker_Start();
        if (result == 0)
        {
            // Resets the timeout window so a long idle period before starting does not count as an
            // immediate disconnect.
            _lastDataTime = Time.realtimeSinceStartup;
            if (logDebugMessages)
            {
                Debug.Log("[HID Unity] ✓ Tracking started successfully");
                Debug.Log("[HID Unity] Waiting for HID packets from device...");
            }
            return;
        }

        string error;
        switch (result)
        {
            case 1:
                error = "Not initialized";
                break;
            case 2:
                error = "Already running";
                break;
            case 3:
                error = "Failed to create shutdown event";
                break;
            default:
                error = string.Format("Unknown error {0}", result);
                break;
        }

        // Code 2 means tracking is already running, so it is only a warning and not a failure.
        if (result == 2)
        {
            Debug.LogWarning("[HID Unity] Start: " + error);
            return;
        }

        Debug.LogError("[HID Unity] Start failed: " + error);
    }

    /// <summary>
    /// Stops face tracking if it is running.
    /// </summary>
    public void StopTracking()
    {
        // Stop is called only when the native side reports tracking as running.
        if (_initialized && IsTracking)
        {
            HIDFaceTrackerPlugin.HIDFaceTracker_Stop();
            if (logDebugMessages)
            {
                Debug.Log("HIDFaceTrackerManager: Tracking stopped");
            }
        }
    }

    private void ProcessPendingFaceResult()
    {
        FaceDetection[] detections = null;
        ulong frameId = 0ul;
        float inferenceMs = 0f;

        lock (_faceLock)
        {
            // The callback always stores a non-null array (empty when there are no faces), so in
            // practice the flag alone decides.
            if (_hasPendingFaceResult && _pendingFaceDetections != null)
            {
                detections = _pendingFaceDetections;
                frameId = _pendingFaceFrameId;
                inferenceMs = _pendingFaceInferenceMs;
                _hasPendingFaceResult = false;
            }
        }

        // The event is raised outside the lock, so subscriber code never holds the lock that the
        // native thread needs.
        if (detections != null)
        {
            // An empty detection array still counts as data and keeps the connection alive.
            _lastDataTime = Time.realtimeSinceStartup;
            OnFaceTrackingResult?.Invoke(detections, frameId, inferenceMs);
        }
    }

    private void ProcessPendingAmbientInfo()
    {
        ushort objectCount = 0;
        float brightness = 0f;
        float temperature = 0f;
        bool hasInfo = false;

        lock (_ambientLock)
        {
            if (_hasPendingAmbientInfo)
            {
                objectCount = _pendingObjectCount;
                brightness = _pendingBrightness;
                temperature = _pendingTemperature;
                _hasPendingAmbientInfo = false;
                hasInfo = true;
            }
        }

        if (hasInfo)
        {
            _lastDataTime = Time.realtimeSinceStartup;
            if (logDebugMessages)
            {
                Debug.Log(string.Format("[HID Unity] Ambient: objects={0}, ", objectCount) + string.Format("brightness={0:F1}%, temp={1:F1}°", brightness, temperature));
            }
            OnAmbientInfo?.Invoke(objectCount, brightness, temperature);
        }
    }

    private void CheckConnectionStatus()
    {
        // While tracking is stopped no connection events fire and _wasConnected keeps its last
        // value.
        if (!IsTracking)
        {
            return;
        }

        bool connected = IsDeviceConnected;
        // Connected requires both the native flag and recent data: with a 2-second timeout, data
        // drained at 10.0 s and the time now 12.5 s, 2.5 > 2 marks the device disconnected even if
        // the native flag says otherwise.
        if (Time.realtimeSinceStartup - _lastDataTime > disconnectTimeout)
        {
            connected = false;
        }

        // Events fire only on transitions, not on every frame.
        if (connected != _wasConnected)
        {
            if (connected)
            {
                if (logDebugMessages)
                {
                    Debug.Log("[HID Unity] ✓ Device connected and streaming data");
                }
                OnDeviceConnected?.Invoke();
            }
            else
            {
                if (logDebugMessages)
                {
                    Debug.LogWarning("[HID Unity] ⚠ Device disconnected - Auto-reconnect active, waiting for device...");
                }
                OnDeviceDisconnected?.Invoke();
            }
            _wasConnected = connected;
        }
    }

    /// <summary>
    /// MonoPInvokeCallback lets AOT builds expose this static method to native code.
    /// </summary>
    [MonoPInvokeCallback(typeof(HIDFaceTrackerPlugin.FaceTrackerCallback))]
    private static void HandleFaceTrackerResult(IntPtr resultPtr)
    {
        if (resultPtr == IntPtr.Zero)
        {
            return;
        }

        // A local copy is taken so the null check and the later use see the same instance.
        HIDFaceTrackerManager manager = _instance;
        if (manager == null)
        {
            return;
        }

        FaceTrackerResult result = Marshal.PtrToStructure<FaceTrackerResult>(resultPtr);

        FaceDetection[] detections;
        // A zero count or a null array pointer yields an empty array, so Update still raises the
        // event with no faces.
        if (result.detectionCount == 0u || result.detections == IntPtr.Zero)
        {
            detections = new FaceDetection[0];
        }
        else
        {
            detections = new FaceDetection[(int)result.detectionCount];
            int size = Marshal.SizeOf<FaceDetection>();
            for (uint index = 0u; index < result.detectionCount; index++)
            {
                // The elements are contiguous: the one at index 2 is read from the base address
                // plus 2 * size.
                IntPtr detectionPtr = new IntPtr(result.detections.ToInt64() + index * size);
                detections[(int)index] = Marshal.PtrToStructure<FaceDetection>(detectionPtr);
            }
        }

        // Marshaling runs before taking the lock, so the lock is held only for the brief store.
        lock (manager._faceLock)
        {
            manager._pendingFaceDetections = detections;
            manager._pendingFaceFrameId = result.frameId;
            manager._pendingFaceInferenceMs = result.inferenceMs;
            manager._hasPendingFaceResult = true;
        }
    }

    [MonoPInvokeCallback(typeof(HIDFaceTrackerPlugin.AmbientInfoCallback))]
    private static void HandleAmbientInfo(IntPtr infoPtr)
    {
        if (infoPtr == IntPtr.Zero)
        {
            return;
        }

        HIDFaceTrackerManager manager = _instance;
        if (manager == null)
        {
            return;
        }

        // This relies on the packed AmbientInfo layout matching the native struct.
        AmbientInfo info = Marshal.PtrToStructure<AmbientInfo>(infoPtr);

        lock (manager._ambientLock)
        {
            manager._pendingObjectCount = info.objectCount;
            manager._pendingBrightness = info.brightness;
            manager._pendingTemperature = info.temperature;
            manager._hasPendingAmbientInfo = true;
        }
    }

    [MonoPInvokeCallback(typeof(HIDFaceTrackerPlugin.DebugCallback))]
    private static void HandleDebugMessage(IntPtr messagePtr)
    {
    }
}
