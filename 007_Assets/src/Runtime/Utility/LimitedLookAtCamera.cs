/*
 * Turns the object around its starting local pose to follow the relative rotation between a
 * reference camera and a reference transform. Each Euler angle of that relative rotation is
 * scaled, wrapped to ±180 and clamped to a per-axis limit. How far the angles exceed the limits
 * becomes a sideways offset, signed by the yaw. The result can then have its up direction matched
 * to the camera's up.
 */
using UnityEngine;
using Unity.Mathematics;
using math = Unity.Mathematics.math;


public class LimitedLookAtCamera : MonoBehaviour
{
    public Vector3 referenceCameraDirection = Vector3.forward;
    public Vector3 referenceCameraDirectionUp = Vector3.up;
    public Transform referenceCamera;
    public Vector3 referenceTransformDirection = Vector3.forward;
    public Vector3 referenceTransformDirectionUp = Vector3.up;
    public Transform referenceTransform;
    public float3 rotationScales = new float3(1, -1, 1);
    public float3 rotationLimits = new float3(15, 90, 15);
    public math.RotationOrder rotationOrder = math.RotationOrder.ZXY;
    public Vector3 translationFactor = Vector3.zero;
    public Vector3 absoluteTranslationFactor = Vector3.zero;
    public ApplyCameraUpMode applyCameraUpMode;

    [Header("Tweak in runtime if necessary")]
    [SerializeField] private Vector3 startLocalPosition;
    [SerializeField] private Quaternion startLocalRotation;

    private void Awake()
    {
        transform.GetLocalPositionAndRotation(out startLocalPosition, out startLocalRotation);
    }

    private void Update()
    {
        // Each look rotation makes the chosen local direction and up act as that reference's
        // forward and up.
        Quaternion sourceRotation = referenceCamera.rotation * Quaternion.LookRotation(referenceCameraDirection, referenceCameraDirectionUp);
        Quaternion targetRotation = referenceTransform.rotation * Quaternion.LookRotation(referenceTransformDirection, referenceTransformDirectionUp);

        Quaternion deltaRotation = Quaternion.Inverse(sourceRotation) * targetRotation;

        // Unity gives angles in 0 to 360. With the default scales, a y of 30 becomes -30, and an x
        // of 350 is wrapped to -10 below.
        float3 eulerAngles = deltaRotation.eulerAngles;
        eulerAngles *= rotationScales;

        eulerAngles.x = NormalizeAngle(eulerAngles.x);
        eulerAngles.y = NormalizeAngle(eulerAngles.y);
        eulerAngles.z = NormalizeAngle(eulerAngles.z);

        // Clamped angles are rebuilt in the configured rotation order, so the order changes the
        // result for combined rotations.
        deltaRotation = quaternion.Euler(math.radians(math.clamp(eulerAngles, -rotationLimits, rotationLimits)), rotationOrder);

        // The overflow is measured per axis as a fraction of its limit. With limits (15, 90, 15)
        // and angles (25, 0, 0) it is (10/15, 0, 0), a length of about 0.67.
        float overflowAmount = math.length(math.max(0, math.abs(eulerAngles) - rotationLimits) / rotationLimits);
        // math.sign returns 0 for a yaw of exactly 0, which leaves only the absolute translation.
        float orderAwareOverflowSign = math.sign(eulerAngles.y);
        Vector3 translation = overflowAmount * (orderAwareOverflowSign * translationFactor + absoluteTranslationFactor);

        // The start position is rotated about the local origin, so the object swings around its
        // parent's pivot rather than spinning in place.
        transform.SetLocalPositionAndRotation((Vector3)math.mul(deltaRotation, startLocalPosition) + translation,
                                              math.mul(deltaRotation, startLocalRotation));

        // Soft keeps the computed forward and takes the camera's up. Hard points the object's
        // forward along the camera's up, then applies a -90 degree turn about world X.
        transform.rotation =
            applyCameraUpMode switch
            {
                ApplyCameraUpMode.Off => transform.rotation,
                ApplyCameraUpMode.Soft => Quaternion.LookRotation(transform.forward, referenceCamera.up),
                ApplyCameraUpMode.Hard => Quaternion.Euler(-90, 0, 0) * Quaternion.LookRotation(referenceCamera.up, -transform.forward),
                _ => transform.rotation,
            };
    }

    /// <summary>
    /// Wraps any angle into the range -180 to 180, for example 540 to 180 and -270 to 90.
    /// </summary>
    private static float NormalizeAngle(float angle)
    {
        while (angle > 180)
        {
            angle -= 360;
        }

        while (angle < -180)
        {
            angle += 360;
        }

        return angle;
    }

    public enum ApplyCameraUpMode
    {
        Off,
        Soft,
        Hard
    }
}
