using UnityEngine;

/// <summary>
/// Places userFaceObject at the estimated 3D position of one tracked face from the webcam or the
/// HID tracker. It can fall back from HID to the webcam and retry HID periodically.
/// </summary>
public class UserFace : MonoBehaviour
{
    [Header("Tracking Source")]
    [Tooltip("Select the face tracking source: Webcam (ScreenCaptureManager) or HID Device (HIDFaceTrackerManager)")]
    [SerializeField]
    private FaceTrackingSource _trackingSource;

    [Header("Fallback")]
    [Tooltip("When HID device is not available, automatically fall back to webcam face tracking and periodically retry HID")]
    public bool enableAutoFallback = true;

    private FaceTrackingSource _lastTrackingSource;
    /// <summary>
    /// The user's desired tracking source, even if temporarily using fallback
    /// </summary>
    private FaceTrackingSource _preferredSource;
    /// <summary>
    /// Whether we've fallen back to a different source than preferred
    /// </summary>
    private bool _isFallingBack;
    /// <summary>
    /// Time of last HID reconnect attempt
    /// </summary>
    private float _lastHIDRetryTime;

    /// <summary>
    /// How often to retry HID connection when in fallback mode (seconds)
    /// </summary>
    private const float HID_RETRY_INTERVAL = 3f;

    [Header("Camera Setup")]
    public Transform faceTrackerCameraOrigin;
    public Camera camera;

    [Header("Face Tracking Parameters")]
    [Range(0f, 1f)]
    public float faceSize = 0.2f;

    public Transform userFaceObject;

    private bool hasSelectedTrackId;
    private int selectedTrackId;

    /// <summary>
    /// The currently active tracking source. Setting this will update subscriptions accordingly
    /// and disable fallback behavior until reconnection.
    /// </summary>
    public FaceTrackingSource trackingSource
    {
        get => _trackingSource;
        set
        {
            _preferredSource = value;
            _isFallingBack = false;

            // Resubscribes only when the value changes while playing and enabled. Otherwise the
            // value is just stored and OnEnable subscribes later.
            if (_trackingSource != value && Application.isPlaying && enabled)
            {
                _trackingSource = value;
                // Keeping _lastTrackingSource in step stops OnValidate from treating this as an
                // inspector edit and resubscribing again.
                _lastTrackingSource = value;
                UnsubscribeFromTrackingSource();
                SubscribeToTrackingSource();
            }
            else
            {
                _trackingSource = value;
                _lastTrackingSource = value;
            }
        }
    }

    /// <summary>
    /// Called when the script is loaded or a value is changed in the Inspector
    /// </summary>
    private void OnValidate()
    {
        // Handle inspector changes to _trackingSource
        // This allows real-time switching in the Inspector
        if (Application.isPlaying && enabled && _trackingSource != _lastTrackingSource)
        {
            Debug.Log($"UserFace: Tracking source changed in inspector from {_lastTrackingSource} to {_trackingSource}");
            _preferredSource = _trackingSource;
            _isFallingBack = false;
            _lastTrackingSource = _trackingSource;
            UnsubscribeFromTrackingSource();
            SubscribeToTrackingSource();
        }
    }

    public Vector3 UserFacePosition => userFaceObject.position;
    public Vector3 FaceTrackerCameraPosition => faceTrackerCameraOrigin.position;

    /// <summary>
    /// True from every subscription until the first result callback, empty results included.
    /// </summary>
    public bool NeverGotUserFace { get; private set; }

    private void OnEnable()
    {
        NeverGotUserFace = true;
        _lastTrackingSource = _trackingSource;
        _preferredSource = _trackingSource;
        _isFallingBack = false;
        SubscribeToTrackingSource();
    }

    private void OnDisable()
    {
        UnsubscribeFromTrackingSource();
    }

    private void SubscribeToTrackingSource()
    {
        // The track lock from the previous source is dropped. Update pins the face object to the
        // camera until this source reports.
        hasSelectedTrackId = false;
        selectedTrackId = 0;
        NeverGotUserFace = true;

        switch (_trackingSource)
        {
            case FaceTrackingSource.Webcam:
                if (ScreenCaptureManager.INSTANCE != null)
                {
                    ScreenCaptureManager.INSTANCE.OnFaceTrackingResult += OnFaceTrackingResult;
                    if (!ScreenCaptureManager.INSTANCE.enableFaceTracking)
                    {
                        ScreenCaptureManager.INSTANCE.SetFaceTrackingEnabled(true);
                    }
                    Debug.Log("UserFace: Subscribed to Webcam tracking");
                }
                break;
            case FaceTrackingSource.HIDDevice:
                if (HIDFaceTrackerManager.INSTANCE != null)
                {
                    HIDFaceTrackerManager.INSTANCE.OnFaceTrackingResult += OnFaceTrackingResult;
                    if (enableAutoFallback)
                    {
                        // The connection events are hooked only when auto fallback is on;
                        // otherwise nothing here reacts to the device going away.
                        HIDFaceTrackerManager.INSTANCE.OnDeviceDisconnected += OnHIDDeviceDisconnected;
                        HIDFaceTrackerManager.INSTANCE.OnDeviceConnected += OnHIDDeviceConnected;
                    }
                    if (!HIDFaceTrackerManager.INSTANCE.IsTracking)
                    {
                        HIDFaceTrackerManager.INSTANCE.StartTracking();
                    }
                    // Check if HID device actually connected; if not, fall back to webcam
                    if (enableAutoFallback && !HIDFaceTrackerManager.INSTANCE.IsTracking)
                    {
                        Debug.Log("UserFace: HID device not available, falling back to webcam");
                        FallbackToWebcam();
                        return;
                    }
                    Debug.Log("UserFace: Subscribed to HID device tracking");
                }
                else if (enableAutoFallback)
                {
                    Debug.Log("UserFace: HIDFaceTrackerManager not found, falling back to webcam");
                    FallbackToWebcam();
                    return;
                }
                break;
        }
    }

    private void UnsubscribeFromTrackingSource()
    {
        // Both managers are detached whatever _trackingSource is, because fallback can leave the
        // handler on either one. Removing a handler that was never added does nothing.
        if (ScreenCaptureManager.INSTANCE != null)
        {
            ScreenCaptureManager.INSTANCE.OnFaceTrackingResult -= OnFaceTrackingResult;
            ScreenCaptureManager.INSTANCE.SetFaceTrackingEnabled(false);
        }
        if (HIDFaceTrackerManager.INSTANCE != null)
        {
            HIDFaceTrackerManager.INSTANCE.OnFaceTrackingResult -= OnFaceTrackingResult;
            HIDFaceTrackerManager.INSTANCE.OnDeviceDisconnected -= OnHIDDeviceDisconnected;
            HIDFaceTrackerManager.INSTANCE.OnDeviceConnected -= OnHIDDeviceConnected;
            HIDFaceTrackerManager.INSTANCE.StopTracking();
        }
        _isFallingBack = false;
    }

    private void Update()
    {
        if (hasFace)
        {
            float verticalFaceSize = faceSize;

            // Get camera parameters based on current tracking source
            float actualVerticalFov = GetVerticalFovFromTrackingSource();
            int actualScreenWidth = GetScreenWidthFromTrackingSource();
            int actualScreenHeight = GetScreenHeightFromTrackingSource();

            var userPosition = GetUserPosition(faceRect, actualVerticalFov, actualScreenWidth, actualScreenHeight, verticalFaceSize);
            // GetUserPosition gives a point in faceTrackerCameraOrigin's local space, with depth
            // along +Z; this converts it to world space.
            userPosition = faceTrackerCameraOrigin.TransformPoint(userPosition);
            userFaceObject.position = userPosition;
        }

        // This runs after the face update. Until the current source reports, the face object
        // therefore sits at the camera, even if hasFace is still true from the previous source.
        if (NeverGotUserFace)
        {
            userFaceObject.position = camera.transform.position;
        }

        // Periodically retry HID connection when in fallback mode
        if (_isFallingBack && _preferredSource == FaceTrackingSource.HIDDevice)
        {
            TryRestoreHID();
        }
    }

    /// <summary>
    /// Called when our current source disconnects.
    /// Falls back to webcam tracking while still trying to reconnect the preferred device.
    /// </summary>
    private void FallbackToWebcam()
    {
        // Unsubscribe from current (disconnected) source
        if (HIDFaceTrackerManager.INSTANCE != null)
        {
            // Only the result handler is removed. The HID connect and disconnect handlers stay
            // attached, so OnHIDDeviceConnected can restore HID while the webcam is in use.
            HIDFaceTrackerManager.INSTANCE.OnFaceTrackingResult -= OnFaceTrackingResult;
        }

        // _preferredSource is left unchanged, so a preferred HID source keeps Update calling
        // TryRestoreHID.
        _isFallingBack = true;
        _trackingSource = FaceTrackingSource.Webcam;
        // Starts the retry clock, so the first HID retry comes one interval after falling back.
        _lastHIDRetryTime = Time.realtimeSinceStartup;
        hasSelectedTrackId = false;
        selectedTrackId = 0;
        NeverGotUserFace = true;

        // Subscribe to webcam
        if (ScreenCaptureManager.INSTANCE != null)
        {
            ScreenCaptureManager.INSTANCE.OnFaceTrackingResult += OnFaceTrackingResult;
            if (!ScreenCaptureManager.INSTANCE.enableFaceTracking)
            {
                ScreenCaptureManager.INSTANCE.SetFaceTrackingEnabled(true);
            }
            Debug.Log("UserFace: Fell back to webcam face tracking");
        }
    }

    /// <summary>
    /// Called when the preferred HID device reconnects.
    /// Restores the preferred tracking source.
    /// </summary>
    private void RestoreFromFallback()
    {
        // Both the connected event and the periodic retry can call this; the flag turns the second
        // call into a no-op.
        if (!_isFallingBack)
            return;

        // Unsubscribe from webcam
        if (ScreenCaptureManager.INSTANCE != null)
        {
            ScreenCaptureManager.INSTANCE.OnFaceTrackingResult -= OnFaceTrackingResult;
            ScreenCaptureManager.INSTANCE.SetFaceTrackingEnabled(false);
        }

        _isFallingBack = false;
        _trackingSource = FaceTrackingSource.HIDDevice;
        hasSelectedTrackId = false;
        selectedTrackId = 0;
        NeverGotUserFace = true;

        // Subscribe to HID
        if (HIDFaceTrackerManager.INSTANCE != null)
        {
            // Only the result handler is added back, since the connection handlers were never
            // removed during fallback.
            HIDFaceTrackerManager.INSTANCE.OnFaceTrackingResult += OnFaceTrackingResult;
        }

        Debug.Log("UserFace: HID device reconnected, restored HID face tracking");
    }

    private void OnHIDDeviceDisconnected()
    {
        // This is ignored while already on the webcam, so a disconnect during fallback does not
        // subscribe the webcam a second time.
        if (_trackingSource == FaceTrackingSource.HIDDevice && enableAutoFallback)
        {
            Debug.Log("UserFace: HID device disconnected, falling back to webcam");
            FallbackToWebcam();
        }
    }

    private void OnHIDDeviceConnected()
    {
        if (_preferredSource == FaceTrackingSource.HIDDevice && _isFallingBack)
        {
            RestoreFromFallback();
        }
    }

    /// <summary>
    /// Periodically attempt to reconnect HID device in fallback mode
    /// </summary>
    private void TryRestoreHID()
    {
        // Uses realtimeSinceStartup so the 3 s retry spacing holds even when Time.timeScale is
        // changed, for example by VideoRecordingCamera. A fallback at 10.0 s gives retries at 13.0
        // s, 16.0 s and so on.
        if (Time.realtimeSinceStartup - _lastHIDRetryTime < HID_RETRY_INTERVAL)
            return;

        // The clock restarts before the null check, so a missing manager is also probed only once
        // per interval.
        _lastHIDRetryTime = Time.realtimeSinceStartup;

        if (HIDFaceTrackerManager.INSTANCE == null)
            return;

        // Check if device is now available
        if (!HIDFaceTrackerManager.INSTANCE.IsTracking)
        {
            HIDFaceTrackerManager.INSTANCE.StartTracking();
        }

        // Restores only when the manager reports both tracking and a connected device.
        if (HIDFaceTrackerManager.INSTANCE.IsTracking && HIDFaceTrackerManager.INSTANCE.IsDeviceConnected)
        {
            RestoreFromFallback();
        }
    }

    /// <summary>
    /// A normalized 0..1 rect with a top-left origin, as GetUserPosition expects.
    /// </summary>
    private Rect faceRect;
    public bool hasFace;

    /// <summary>
    /// Gets the vertical FOV from the current tracking source
    /// </summary>
    private float GetVerticalFovFromTrackingSource()
    {
        switch (_trackingSource)
        {
            case FaceTrackingSource.Webcam:
                return ScreenCaptureManager.INSTANCE != null ? ScreenCaptureManager.INSTANCE.verticalFov : 50f;
            case FaceTrackingSource.HIDDevice:
                return HIDFaceTrackerManager.INSTANCE != null ? HIDFaceTrackerManager.INSTANCE.verticalFov : 80f;
            default:
                return 50f;
        }
    }

    /// <summary>
    /// Gets the screen width from the current tracking source
    /// </summary>
    private int GetScreenWidthFromTrackingSource()
    {
        switch (_trackingSource)
        {
            case FaceTrackingSource.Webcam:
                return ScreenCaptureManager.INSTANCE != null ? ScreenCaptureManager.INSTANCE.cameraWidth : 640;
            case FaceTrackingSource.HIDDevice:
                return HIDFaceTrackerManager.INSTANCE != null ? HIDFaceTrackerManager.INSTANCE.cameraWidth : 240;
            default:
                return 640;
        }
    }

    /// <summary>
    /// Gets the screen height from the current tracking source
    /// </summary>
    private int GetScreenHeightFromTrackingSource()
    {
        switch (_trackingSource)
        {
            case FaceTrackingSource.Webcam:
                return ScreenCaptureManager.INSTANCE != null ? ScreenCaptureManager.INSTANCE.cameraHeight : 480;
            case FaceTrackingSource.HIDDevice:
                return HIDFaceTrackerManager.INSTANCE != null ? HIDFaceTrackerManager.INSTANCE.cameraHeight : 320;
            default:
                return 480;
        }
    }

    private void OnFaceTrackingResult(FaceDetection[] faceDetections, ulong frameId, float inferenceMs)
    {
        // Any result clears NeverGotUserFace, even an empty one. From then on the face object
        // keeps its last position instead of snapping back to the camera.
        NeverGotUserFace = false;

        // With no detections the track lock is dropped. faceRect keeps its old value, but Update
        // ignores it while hasFace is false.
        if (faceDetections.Length == 0)
        {
            hasFace = false;
            hasSelectedTrackId = false;
            selectedTrackId = 0;
            return;
        }

        var faceDetection = GetFaceDetection(faceDetections);

        // Convert FaceDetection (x, y, w, h) to Rect
        faceRect = new Rect(faceDetection.x, faceDetection.y, faceDetection.w, faceDetection.h);
        // A zero height would make depth divide by zero in GetUserPosition, so such a rect counts
        // as no face.
        hasFace = faceRect.height > 1e-6f;
    }

    /// <summary>
    /// Selects the face detection that our face tracker should focus on.
    /// </summary>
    private FaceDetection GetFaceDetection(FaceDetection[] faceDetections)
    {
        // Try to continue tracking the previously selected face
        if (hasSelectedTrackId)
        {
            // The first detection whose trackId matches the locked one is returned.
            for (int i = 0; i < faceDetections.Length; i++)
            {
                var detection = faceDetections[i];
                if (detection.trackId == selectedTrackId)
                {
                    return detection;
                }
            }

            // Selected trackId was lost in this frame
            hasSelectedTrackId = false;
            selectedTrackId = 0;
        }

        // No current target: pick the biggest face
        var selectedFaceDetection = faceDetections[0];
        // The largest area wins, and the strict comparison keeps the earliest detection on a tie.
        // The caller ensures at least one detection.
        float maxArea = faceDetections[0].w * faceDetections[0].h;
        for (int i = 1; i < faceDetections.Length; i++)
        {
            float area = faceDetections[i].w * faceDetections[i].h;
            if (area > maxArea)
            {
                maxArea = area;
                selectedFaceDetection = faceDetections[i];
            }
        }

        // Lock onto the selected target
        selectedTrackId = selectedFaceDetection.trackId;
        hasSelectedTrackId = true;

        return selectedFaceDetection;
    }

    /// <summary>
    /// Calculates the position of the user's head in 3D space
    /// based on its size and position on the screen, expressed in normalized (x, y) coordinates.
    /// </summary>
    private static Vector3 GetUserPosition(Rect rectNorm, float verticalFovDeg, float screenWidth, float screenHeight, float verticalFaceSize)
    {
        // 1. Convert normalized height to pixels
        float rectHeightPx = rectNorm.height * screenHeight;

        // 2. Convert FOV from degrees to radians
        float fovRad = verticalFovDeg * Mathf.Deg2Rad;

        // 3. Compute focal length in pixels
        //    f_y = (H/2) / tan(FOV_y/2)
        float focalPx = screenHeight / (2f * Mathf.Tan(fovRad * 0.5f));

        // 4. Depth: Z = FaceHeightWorldUnits * f_y / rectHeightPx
        //    where FaceHeightWorldUnits = verticalFaceSize (1 world unit covers the full vertical FOV)
        float depth = verticalFaceSize * focalPx / rectHeightPx;

        // 5. Compute the rect center in pixel coordinates
        Vector2 center = rectNorm.center;  // (0-1, 0-1) normalized
        // Example with webcam defaults of 640x480 and 50 degrees: focalPx = 480 / (2 * tan 25°) ≈
        // 514.7. A rect 0.25 high is 120 px, so with faceSize 0.2 the depth is 0.2 * 514.7 / 120 ≈
        // 0.86. A center x of 0.75 gives cx = 480, offsetX ≈ 160 / 514.7 ≈ 0.31 and x ≈ 0.27.
        float cx = center.x * screenWidth;
        // Flip Y since Unity’s bottom‑left is (0,0), but our norm/tensor code uses top‑left
        float cy = (1f - center.y) * screenHeight;

        // 6. Back-project from pixel coords at depth Z to lateral position:
        //    X = (cx - W/2) * Z / f,  Y = (cy - H/2) * Z / f
        float offsetX = (cx - screenWidth * 0.5f) / focalPx;
        // The same focalPx is used for both axes, which assumes square pixels. A center near the
        // top of the image (small y) gives a positive Y.
        float offsetY = (cy - screenHeight * 0.5f) / focalPx;
        float x = offsetX * depth;
        float y = offsetY * depth;

        return new Vector3(x, y, depth);
    }
}
