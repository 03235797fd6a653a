/*
 * Orbits this transform around a pivot at a fixed distance, driven by touch or mouse drags and,
 * optionally, by gyroscope tilt measured against a calibrated reference. Start runs Initialise,
 * which records the starting rotation, the distance and the pivot-to-camera direction in camera
 * space, and then sets up the gyroscope. Each LateUpdate adds the drag and gyro angles, clamps
 * them to the limits and eases the rotation toward the target with frame-rate-independent
 * smoothing. It then places the camera along the rotated direction. touchInProgress and Reset let
 * CameraPriorityController react to interaction.
 */
using UnityEngine;
using Unity.Mathematics;

public class CameraController : MonoBehaviour
{
    public Transform pivot;

    /// <summary>
    /// Higher values settle the rotation faster; see the smoothing factor in LateUpdate.
    /// </summary>
    [Range(1, 25)]
    [SerializeField]
    private float rotationDecay = 16f;
    [SerializeField]
    private float mouseInputSensitivity = 1f;
    [SerializeField]
    private float touchInputSensitivity = 1f;

    [Header("Gyroscope")]
    [SerializeField]
    private bool enableGyro = false;
    [SerializeField]
    private float gyroBaseSensitivity = 1f;
    [SerializeField]
    private float gyroYawSensitivity = 0.8f;
    [SerializeField]
    private float gyroPitchSensitivity = 0.7f;
    [SerializeField]
    private bool invertGyroPitch = true;
    [SerializeField]
    private bool autoCalibrateOnStart = true;

    /// <summary>
    /// Drag angles build up across frames. They are only cleared by Initialise and Reset, and they
    /// are never clamped themselves.
    /// </summary>
    private float yawDrag;
    private float pitchDrag;

    /// <summary>
    /// Gyro angles are recomputed every frame from the attitude relative to gyroReference, and are
    /// zeroed on calibration.
    /// </summary>
    private float yawGyro;
    private float pitchGyro;

    private float yawTotal;
    private float pitchTotal;

    private Vector3 dir;
    public float distance;
    private Quaternion originRotation;
    private Quaternion targetRotation;

    /// <summary>
    /// True on any frame with at least one touch or with the left mouse button held, even when the
    /// pointer did not move.
    /// </summary>
    public bool touchInProgress { get; private set; }
    
    /// <summary>
    /// Limits pitch (rotation about X), in degrees either side of the starting rotation.
    /// </summary>
    [SerializeField]
    private float xAngleLimit = 10f;
    /// <summary>
    /// Limits yaw (rotation about Y).
    /// </summary>
    [SerializeField]
    private float yAngleLimit = 10f;

    // -------------------------
    // Gyroscope state
    // -------------------------
    private bool gyroAvailable;
    private Quaternion gyroReference;
    private bool gyroReferenceSet;

    void Start()
    {
        if (!Initialise())
            return;

        if (enableGyro)
        {
            SetupGyro();

            if (autoCalibrateOnStart)
                CalibrateGyro();
        }
    }

    void LateUpdate()
    {
        // Initialise disables the component when the pivot is missing. This also covers a pivot
        // destroyed later.
        if (pivot == null)
            return;

        // --------------------------------------------------
        // INPUT LAYER 1 : Touch / Mouse Drag
        // --------------------------------------------------
        ReadPointerInput();

        // --------------------------------------------------
        // INPUT LAYER 2 : Gyroscope (optional)
        // --------------------------------------------------
        if (enableGyro && gyroAvailable)
        {
            ReadGyroInput();
        }

        // --------------------------------------------------
        // Combine inputs, limited by xAngleLimit / yAngleLimit
        // --------------------------------------------------
        yawTotal = Mathf.Clamp(
            yawDrag + yawGyro,
            -yAngleLimit,
            yAngleLimit);

        // Only the sum is clamped, so a drag that goes past the limit must come back by the same
        // amount before the view moves again.
        pitchTotal = Mathf.Clamp(
            pitchDrag + pitchGyro,
            -xAngleLimit,
            xAngleLimit);

        // --------------------------------------------------
        // Rotation
        // --------------------------------------------------
        targetRotation =
            originRotation *
            Quaternion.Euler(0f, yawTotal, 0f) *
            Quaternion.Euler(pitchTotal, 0f, 0f);

        // Exponential smoothing. With decay 16 at 60 fps, t ≈ 0.234. At 30 fps, t ≈ 0.413, which
        // is what two 60 fps steps give, so the feel does not depend on frame rate.
        float t =
            1f -
            math.exp(-rotationDecay * Time.deltaTime);

        transform.rotation = Quaternion.Slerp(
            transform.rotation,
            targetRotation,
            t
        );

        // dir is in camera space, so the offset turns with the camera and keeps it orbiting the
        // pivot.
        Vector3 worldDir =
            transform.TransformDirection(dir);

        transform.position =
            pivot.position +
            worldDir * distance;
    }

    private void OnDisable()
    {
        if (gyroAvailable)
            Input.gyro.enabled = false;
    }

    // --------------------------------------------------
    // POINTER INPUT
    // --------------------------------------------------
    private void ReadPointerInput()
    {
        touchInProgress = false;

        // 1. Handling Touch
        if (Input.touchSupported && Input.touchCount > 0)
        {
            // Only the first touch steers; further fingers are ignored.
            Touch touch = Input.GetTouch(0);

            if (touch.phase == UnityEngine.TouchPhase.Began)
            {
                // Each new touch makes the current device pose the new zero, so gyro offsets
                // restart from nothing while the drag angles are kept.
                if (enableGyro && gyroAvailable)
                {
                    CalibrateGyro();
                }
            }
            
            if (touch.phase == UnityEngine.TouchPhase.Moved)
            {
                // Only Moved frames add a delta; Stationary frames still count as a touch in
                // progress.
                yawDrag += touch.deltaPosition.x * touchInputSensitivity;
                pitchDrag -= touch.deltaPosition.y * touchInputSensitivity;
            }

            touchInProgress = true;
            // When touches are present, mouse input is skipped for this frame.
            return;
        }
        
        // 2. Handling Mouse
        if (PointerInput.GetMouseButton(0))
        {
            if (PointerInput.GetMouseButtonDown(0))
            {
                if (enableGyro && gyroAvailable)
                {
                    CalibrateGyro();
                }
            }
            
            yawDrag += PointerInput.GetAxis("Mouse X") * mouseInputSensitivity;
            pitchDrag -= PointerInput.GetAxis("Mouse Y") * mouseInputSensitivity;

            touchInProgress = true;
        }
    }

    // --------------------------------------------------
    // GYROSCOPE SETUP
    // --------------------------------------------------
    private void SetupGyro()
    {
        // Stays false when gyro is disabled or the device has no gyroscope, which turns off every
        // gyro path.
        gyroAvailable =
            enableGyro &&
            SystemInfo.supportsGyroscope;

        if (!gyroAvailable)
            return;

        Input.gyro.enabled = true;
    }

    public void CalibrateGyro()
    {
        if (!enableGyro || !gyroAvailable)
            return;

        gyroReference = ReadRawGyro();
        gyroReferenceSet = true;

        yawGyro = 0f;
        pitchGyro = 0f;
    }

    // --------------------------------------------------
    // GYROSCOPE INPUT
    // --------------------------------------------------
    private void ReadGyroInput()
    {
        // Calibrates lazily on the first read when autoCalibrateOnStart was off.
        if (!gyroReferenceSet)
            CalibrateGyro();

        Quaternion current = ReadRawGyro();

        // Rotation since calibration, expressed in the reference frame.
        Quaternion relative =
            Quaternion.Inverse(gyroReference) * current;

        Vector3 euler = relative.eulerAngles;

        // --------------------------------------------------
        // Yaw (left/right turn)
        // --------------------------------------------------
        yawGyro =
            Mathf.DeltaAngle(
                0f,
                euler.y) *
            gyroBaseSensitivity *
            gyroYawSensitivity;

        // --------------------------------------------------
        // Pitch (up/down look)
        // --------------------------------------------------
        pitchGyro =
            (invertGyroPitch ? -1 : 1) *
            Mathf.DeltaAngle(
                0f,
                euler.x) *
            gyroBaseSensitivity *
            gyroPitchSensitivity;
    }

    private Quaternion ReadRawGyro()
    {
        Quaternion attitude =
            Input.gyro.attitude;

        // Orientation conversion of the device attitude
        return new Quaternion(
            attitude.x,
            attitude.y,
            -attitude.z,
            -attitude.w);
    }

    // --------------------------------------------------
    // INITIALISATION
    // --------------------------------------------------
    private bool Initialise()
    {
        if (pivot == null)
        {
            Debug.LogError(
                "CameraController: no pivot assigned.");

            // Disabling stops LateUpdate, so no frame runs without a pivot.
            enabled = false;
            return false;
        }

        Transform cam = transform;

        originRotation = cam.rotation;

        // A positive inspector value is kept; otherwise the distance from the scene placement is
        // used.
        if (distance <= 0f)
        {
            distance =
                Vector3.Distance(
                    cam.position,
                    pivot.position);
        }

        dir = (cam.position - pivot.position).normalized;
        dir = cam.InverseTransformDirection(dir);

        yawDrag = 0f;
        pitchDrag = 0f;

        return true;
    }

    /// <summary>
    /// Called by CameraPriorityController when it hands control back. Unity also calls a method
    /// with this name in the editor when the component is added or reset.
    /// </summary>
    public void Reset()
    {
        yawDrag = 0f;
        pitchDrag = 0f;
        CalibrateGyro();
    }
}
