using UnityEngine;
using Unity.Mathematics;

public class LookAtTargetConroller : MonoBehaviour
{
    // Rotates a target angle-by-angle specified by user input, with smoothing.

    [SerializeField] float xAngleLimit = 10f;
    [SerializeField] float yAngleLimit = 10f;

    [SerializeField] float mouseInputSensitivity = 1f;
    [SerializeField] float touchInputSensitivity = 1f;

    [SerializeField, Range(1f, 25f)]
    float rotationDecay = 16f;

    public Transform target;

    public float yaw;
    public float pitch;

    private Quaternion originRotation;
    private Quaternion targetRotation;

    private void Start()
    {
        if (target == null)
        {
            Debug.LogError("No target assigned to CameraController!");
            enabled = false;
            return;
        }

        Transform selfTransform = target;

        // Captured once; the angle limits are measured from this starting rotation.
        originRotation = selfTransform.rotation;
    }

    public void LateUpdate()
    {
        //rotation right or left based on x-axis input
        //rotation up or down based on y-axis input


        if (Input.touchSupported && Input.touchCount > 0)
        {
            //Single finger drag
            var touch = Input.GetTouch(0);
            if (touch.phase == TouchPhase.Moved)
            {
                yaw += touch.deltaPosition.x * touchInputSensitivity;
                pitch -= touch.deltaPosition.y * touchInputSensitivity; //InputMgmt: Invert y axis
             }
        }
        else
        {
            // Read the held button state and skip the frame the press begins,
            // so the rotation only follows the drag after the press.
            if (!PointerInput.GetMouseButtonDown(0) && PointerInput.GetMouseButton(0))
            {
                yaw += PointerInput.GetAxis("Mouse X") * mouseInputSensitivity;
                pitch -= PointerInput.GetAxis("Mouse Y") * mouseInputSensitivity; //InputMgmt: Invert y axis
            }
        }
        
        // The accumulated angles are clamped, so dragging past a limit builds no hidden overshoot.
        // Pitch uses xAngleLimit and yaw uses yAngleLimit.
        pitch = Mathf.Clamp(pitch, -xAngleLimit, xAngleLimit);
        yaw = Mathf.Clamp(yaw, -yAngleLimit, yAngleLimit);

        Quaternion xRotation = Quaternion.Euler(0, yaw, 0);
        Quaternion yRotation = Quaternion.Euler(pitch, 0, 0);

        // Yaw is applied before pitch, so pitch turns about the already-yawed local X axis.
        targetRotation = originRotation * xRotation * yRotation;

        // Frame-rate independent exponential smoothing factor.
        float t = 1.0f - math.exp(-rotationDecay * Time.deltaTime);

        Quaternion currentRotation = target.rotation;
        target.rotation = Quaternion.Slerp(currentRotation, targetRotation, t);
    }

}
