/*
 * Turns this transform, an eye, toward a smoothed gaze point that starts at the camera and jumps
 * to a new nearby point whenever the current one falls outside the angular limits. Awake captures
 * the rest local rotation and derives the parent-space forward and up axes, so Awake must run
 * before Update. Each Update measures the signed horizontal and vertical angles to the target in
 * parent space; if either is over its limit, a random direction is built from them and the target
 * is placed 4 units along it. The target is then followed with SmoothDamp, and RotateEye clamps
 * and applies the final rotation.
 */
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Serialization;

public class EyeTest : MonoBehaviour
{
    public Camera camera;
    Vector3 targetGazePos;
    Vector3 currentGazePos;
    public Vector3 forwardDirLocalSpace = Vector3.forward;
    public Vector3 upDirLocalSpace = Vector3.up;
    float microNoizeScale = 0.1f;
    
    [Range(0, 90)]
    public float canLookAtCameraAngleLimit;
    [Range(0, 90)]
    public float canLookAtCameraAngleLimitV;
    [Range(0, 90)]
    public float verticalAngleLimit;
    [Range(0, 90)]
    public float horizontalAngleLimit;

    public float smoothTime = 0.3f;
    /// <summary>
    /// SmoothDamp state for currentGazePos; it carries over between frames.
    /// </summary>
    Vector3 velocity = Vector3.zero;
    [Range(1, 25)]
    public float decay = 6f;

    [FormerlySerializedAs("leftOriginLocalRotation")]
    public Quaternion originLocalRotation;
    public Vector3 forwardDirParentSpace;
    public Vector3 upDirParentSpace;
    Vector3 centerDirLocalSpace;

    void Awake()
    {
        // All angles are measured against this pose from Awake, not against the eye's current
        // rotation.
        originLocalRotation = transform.localRotation;
        forwardDirParentSpace = originLocalRotation * forwardDirLocalSpace;
        upDirParentSpace = originLocalRotation * upDirLocalSpace;

        // Current and target start at the same point, so there is no smoothing motion on the first
        // frame.
        targetGazePos = camera.transform.position;
        currentGazePos = targetGazePos;
    }

    /// <summary>
    /// Returns false when the camera direction is parallel to up. Otherwise it compares the
    /// unsigned horizontal angle, measured in the plane normal to up, and the vertical angle,
    /// measured in the plane normal to the side axis, against the two camera limits.
    /// </summary>
    bool CanLookAtCamera()
    {
        var dir = (camera.transform.position - transform.position).normalized;
        dir = transform.parent.InverseTransformDirection(dir);
        
        var projectedDir = Vector3.ProjectOnPlane(dir, upDirParentSpace);
        if (projectedDir == Vector3.zero)
        {
            return false;
        }
        
        var angleH = Vector3.Angle(projectedDir.normalized, forwardDirParentSpace);
        
        var hVector = Vector3.Cross(forwardDirParentSpace, upDirParentSpace);
        projectedDir = Vector3.ProjectOnPlane(dir, hVector);
        var angleV = Vector3.Angle(projectedDir.normalized, forwardDirParentSpace);
        return angleH <= canLookAtCameraAngleLimit && angleV <= canLookAtCameraAngleLimitV;
    }
    
    /// <summary>
    /// Each max angle may be negative, and Random.Range is given that value and zero, so the sign
    /// is kept: horizontalMaxAngle -35 gives a yaw in [-35, 0], and verticalMaxAngle 10 gives a
    /// pitch in [0, 10].
    /// </summary>
    static Vector3 RandomRotateVector(Vector3 vector, float horizontalMaxAngle, float verticalMaxAngle, Vector3 forward, Vector3 up)
    {
        var angle = horizontalMaxAngle > 0
            ? UnityEngine.Random.Range(0f, horizontalMaxAngle)
            : UnityEngine.Random.Range(horizontalMaxAngle, 0f);
        
        var angleVertical = verticalMaxAngle > 0 ? UnityEngine.Random.Range(0f, verticalMaxAngle) : UnityEngine.Random.Range(verticalMaxAngle, 0f);

        var rotator = Quaternion.AngleAxis(angle, up);

        var hVector = Vector3.Cross(forward, up);
        var verticalRotator = Quaternion.AngleAxis(angleVertical, hVector);

        // The quaternion product applies the yaw about up first, then the pitch about the side
        // axis.
        var rotator2 = verticalRotator * rotator;
        var newVector = rotator2 * vector;
        
        return newVector;
    }

    public void Update()
    {
        // The direction is moved into parent space so it can be compared with
        // forwardDirParentSpace and upDirParentSpace.
        var toVector = transform.parent.InverseTransformDirection((targetGazePos - transform.position).normalized);
        
        Vector3 projectedVector = Vector3.ProjectOnPlane(toVector, upDirParentSpace);
        float horizontalAngle = 0;
        if (projectedVector.magnitude != 0) // can be zero if toVector aligned up
        {
            // SignedAngle goes from the target's projection to forward, so its sign is that of the
            // turn from the target back to forward.
            horizontalAngle = Vector3.SignedAngle(projectedVector, forwardDirParentSpace, upDirParentSpace);
        }
        Vector3 hVector = Vector3.Cross(forwardDirParentSpace, upDirParentSpace);
        projectedVector = Vector3.ProjectOnPlane(toVector, hVector);
        
        float verticalAngle = 0;
        if (projectedVector.magnitude != 0) // can be zero if toVector aligned with hVector
        {
            verticalAngle = Vector3.SignedAngle(projectedVector.normalized, forwardDirParentSpace, hVector);
        }

        // The target stays fixed while it is inside both limits, for example |h| 15 with limit 20.
        // At |h| 35 a new target is picked.
        if (math.abs(horizontalAngle) > horizontalAngleLimit || math.abs(verticalAngle) > verticalAngleLimit)
        {
            var targetPosLocal = RandomRotateVector(forwardDirParentSpace, horizontalAngle, verticalAngle, forwardDirParentSpace, upDirParentSpace);
            // The chosen parent-space direction is taken back to world space and scaled to a point
            // 4 units from the eye.
            targetGazePos = transform.position + transform.parent.TransformDirection(targetPosLocal) * 4;
        }
        
        currentGazePos = Vector3.SmoothDamp(currentGazePos, targetGazePos, ref velocity, smoothTime);

        // The same limits used to trigger a new target also clamp the applied rotation.
        RotateEye(transform, currentGazePos, horizontalAngleLimit, verticalAngleLimit);
    }
    
    /// <summary>
    /// Rotates the vector about the normalized angular velocity using Rodrigues' formula, with
    /// angularSpeed in degrees per second. With angularSpeed 0 the angle is 0, and cos 1, sin 0
    /// return the vector unchanged.
    /// </summary>
    Vector3 RotateVectorByAngularVelocity(Vector3 vector, Vector3 angularVelocity, float angularSpeed, float deltaTime)
    {
        var angle = math.radians(angularSpeed * deltaTime);
        var axis = angularSpeed > 0 ? angularVelocity.normalized : Vector3.zero;

        var cosPart = vector * Mathf.Cos(angle);
        var sinPart = Vector3.Cross(axis, vector) * Mathf.Sin(angle);
        var dotPart = axis * (Vector3.Dot(axis, vector) * (1 - Mathf.Cos(angle)));

        return cosPart + sinPart + dotPart;
    }

    /// <summary>
    /// Turns the rest forward horizontally toward the target's projection by at most hAngleLimit
    /// degrees. It then turns that result toward the full direction by at most vAngleLimit. The
    /// clamped parent-space direction is moved into the eye's current local frame, and the eye is
    /// rotated from forwardDirLocalSpace onto it.
    /// </summary>
    public void RotateEye(Transform eye, Vector3 gazePos, float hAngleLimit, float vAngleLimit)
    {
        var dir = gazePos - eye.position;
        dir.Normalize();
        dir = eye.parent.InverseTransformDirection(dir);

        var projectedDir = Vector3.ProjectOnPlane(dir, upDirParentSpace);
        projectedDir.Normalize();

        var newDir = Vector3.RotateTowards(forwardDirParentSpace, projectedDir, math.radians(hAngleLimit), 0.001f);
        dir = Vector3.RotateTowards(newDir, dir, math.radians(vAngleLimit), 0.001f);

        var currentQuat = eye.localRotation;
        dir = Quaternion.Inverse(currentQuat) * dir;
        eye.localRotation = currentQuat * Quaternion.FromToRotation(forwardDirLocalSpace, dir);
    }

    /// <summary>
    /// Green shows the eye's current forward, red shows the rest forward in parent space, and the
    /// spheres show the target (red) and the smoothed gaze point (green); this needs the transform
    /// to have a parent.
    /// </summary>
    void OnDrawGizmos()
    {
        Gizmos.color = Color.green;
        var transformPuppet = transform;
        var position = transformPuppet.position;
        Gizmos.DrawLine(position, position + transformPuppet.TransformDirection(forwardDirLocalSpace));

        Gizmos.color = Color.red;
        Gizmos.DrawLine(position, position + transformPuppet.parent.TransformDirection(forwardDirParentSpace));

        Gizmos.color = Color.red;
        Gizmos.DrawSphere(targetGazePos, 0.1f);
        Gizmos.color = Color.green;
        Gizmos.DrawSphere(currentGazePos, 0.1f);
    }
}
