/*
 * Each LateUpdate projects the mouse position onto a plane near the character via
 * CursorPlaneProjector, optionally clamps the hit into a box in the anchor's local space, and
 * moves the target transform there. The same positions feed UpdateWindFromMotion. It smooths
 * cursor velocity and speed, then writes direction, strength and turbulence to a MagicaWindZone,
 * scaled down as the cursor leaves the box. The collider and wind zone are looked up on the target
 * on enable. ApplyInteractionMode switches them on or off whenever the selected mode differs from
 * the last one applied.
 */
using MagicaCloth2;
using UnityEngine;

/// <summary>
/// Проецирует курсор мыши на плоскость у персонажа и двигает туда трансформ с Magica-коллайдером
/// и/или зоной ветра. Скорость движения курсора управляет направлением, силой и турбулентностью ветра.
/// Режим задаётся через <see cref="MagicaCursorColliderDriver.InteractionMode"/>.
/// </summary>
[DisallowMultipleComponent]
public class MagicaCursorColliderDriver : MonoBehaviour
{
    [Tooltip("Collider = Magica collider only. Wind = Magica wind zone only. Both = enable both components.")]
    [SerializeField] private InteractionMode interactionMode;
    [Tooltip("Transform that follows the cursor. Defaults to this transform if unset.")]
    [SerializeField] private Transform drivenTransform;
    [Tooltip("Camera used to build the screen ray from the mouse position.")]
    [SerializeField] private Camera rayCamera;
    [Tooltip("World point the plane passes through (e.g. hips height). Plane normal follows camera forward when enabled below.")]
    [SerializeField] private Transform planeAnchor;
    [Tooltip("If enabled, the plane is perpendicular to the camera forward axis (screen-aligned depth through the anchor).")]
    [SerializeField] private bool planeNormalIsCameraForward = true;
    [Tooltip("Plane normal in world space when Plane Normal Is Camera Forward is disabled.")]
    [SerializeField] private Vector3 customPlaneNormal = Vector3.forward;
    [Tooltip("Added to Plane Anchor position in world space to define where the plane passes through.")]
    [SerializeField] private Vector3 planePointOffset;
    [Tooltip("Shifts the plane along its normal after Plane Point Offset (e.g. toward/away from camera when normal is camera forward).")]
    [SerializeField] private float planeOffsetAlongNormal;
    [Tooltip("0 = no limit. Otherwise clamps in-plane offset from the effective plane point to this radius.")]
    [SerializeField, Min(0f)] private float maxRadialOffsetFromAnchor;
    [Tooltip("Box in Plane Anchor's local space. Center is offset from the anchor; Extents are half-size. Set extents to roughly cover the character's silhouette.")]
    [SerializeField] private Bounds clampBounds = new Bounds(Vector3.zero, new Vector3(1f, 2f, 1f));
    [Tooltip("If on, wind velocity is computed from the RAW (unclamped) cursor position - so scribbling/sweeping the mouse outside the bounds still produces wind, while the cursor orb stays at the box edge. If off, velocity uses the clamped position and wind dies when the cursor is held outside.")]
    [SerializeField] private bool windVelocityFromUnclampedPosition = true;
    [Tooltip("Distance (m) outside the bounds box where wind strength/turbulence smoothly fade from 1 to 0 (smoothstep). Inside the box: full engagement. Beyond box+falloff: no wind. Only active when Clamp To Bounds is on. 0 = hard cutoff at the box surface.")]
    [SerializeField, Min(0f)] private float engagementFalloffDistance = 0.6f;
    [Tooltip("If enabled, ignores intersections when the hit is behind the ray origin (negative raycast distance).")]
    [SerializeField] private bool skipWhenHitBehindRayOrigin = true;

    [Tooltip("If on, the projected cursor position is clamped to a box defined in Plane Anchor's local space (so the box follows and rotates with the character). Useful so the wind zone keeps acting on the cloth when the mouse flies past the character on screen.")]
    [SerializeField] private bool clampToBounds;
    [Tooltip("0 = instant follow. Larger values smooth the motion (SmoothDamp).")]
    [SerializeField, Min(0f)] private float positionSmoothTime;
    /// <summary>
    /// SmoothDamp velocity for the position follow; unlike the wind state it is not cleared on
    /// disable.
    /// </summary>
    private Vector3 smoothVelocity;

    [Tooltip("Drives MagicaWindZone.main from cursor speed; decays to 0 on idle.")]
    [SerializeField] private bool driveWindStrength;
    [Header("Wind from cursor motion")]
    [Tooltip("Drives MagicaWindZone.directionAngle* from the in-plane velocity of the cursor projection (mode must be a directional one).")]
    [SerializeField] private bool driveWindDirection = true;
    [Tooltip("Drives MagicaWindZone.turbulence from cursor activity (scalar speed); decays to 0 on idle. Useful to make cloth react to scribbling motions even when the average direction is near zero.")]
    [SerializeField] private bool driveWindTurbulence;
    [Tooltip("SmoothDamp time for the wind velocity used to derive direction and strength.")]
    [SerializeField, Min(0f)] private float windVelocitySmoothTime = 0.08f;
    [Tooltip("Below this smoothed cursor speed (m/s) the wind direction is held (no jitter).")]
    [SerializeField, Min(0f)] private float minSpeedForDirectionUpdate = 0.05f;
    [Tooltip("If on, strength is driven from scalar speed (path-length-per-second). Captures back-and-forth scribbling that vector smoothing cancels out. If off, uses smoothed vector velocity magnitude (back-and-forth motion will average toward zero).")]
    [SerializeField] private bool strengthFromScalarSpeed = true;
    [Tooltip("Cursor speed (m/s) -> wind main strength multiplier.")]
    [SerializeField, Min(0f)] private float speedToStrength = 2f;
    [Tooltip("Upper clamp for the driven wind main (matches MagicaWindZone slider range).")]
    [SerializeField, Range(0f, 30f)] private float maxWindStrength = 15f;
    [Tooltip("SmoothDamp time for wind main strength.")]
    [SerializeField, Min(0f)] private float windStrengthSmoothTime = 0.15f;
    [Tooltip("Cursor scalar speed (m/s) -> turbulence multiplier. Final value clamped by Max Turbulence.")]
    [SerializeField, Min(0f)] private float speedToTurbulence = 0.4f;
    [Tooltip("Upper clamp for the driven turbulence (MagicaWindZone.turbulence range is 0..1).")]
    [SerializeField, Range(0f, 1f)] private float maxTurbulence = 0.8f;
    [Tooltip("SmoothDamp time for turbulence.")]
    [SerializeField, Min(0f)] private float turbulenceSmoothTime = 0.2f;

    /// <summary>
    /// -1 matches no enum value, so the first LateUpdate after start or re-enable always applies
    /// the mode.
    /// </summary>
    private InteractionMode appliedInteractionMode = (InteractionMode)(-1);
    private ColliderComponent magicaCollider;
    private MagicaWindZone windZone;

    // State для smoothed wind driving.
    private Vector3 prevWorldPos;
    private bool hasPrevWorldPos;
    private Vector3 smoothWindVelocity;
    private Vector3 smoothWindVelocityAccel;
    private float smoothScalarSpeed;
    private float scalarSpeedAccel;
    private float windStrengthAccel;
    private float turbulenceAccel;

    public enum InteractionMode
    {
        Collider,
        Wind,
        ColliderAndWind,
    }

    /// <summary>
    /// Falls back to this object's own transform; both the component lookup and the movement use
    /// this target.
    /// </summary>
    private Transform TargetTransform => drivenTransform != null ? drivenTransform : transform;

    /// <summary>
    /// The editor calls this when the component is added or reset, making the main camera the
    /// default.
    /// </summary>
    private void Reset()
    {
        rayCamera = Camera.main;
        drivenTransform = null;
    }

    private void OnEnable()
    {
        // Components are fetched only here, so changing drivenTransform while enabled keeps the
        // old references until the next enable.
        CacheMagicaComponents();
        ResetWindState();
    }

    private void OnDisable()
    {
        // Clearing the applied mode forces ApplyInteractionMode to run again on the next
        // LateUpdate.
        appliedInteractionMode = (InteractionMode)(-1);
        ResetWindState();
    }

    private void LateUpdate()
    {
        // Runs before the camera and anchor check, so mode switches take effect even when
        // projection cannot run.
        if (interactionMode != appliedInteractionMode)
            ApplyInteractionMode();

        if (!isActiveAndEnabled || rayCamera == null || planeAnchor == null)
            return;

        var options = new CursorPlaneProjector.Options
        {
            planeNormalIsCameraForward = planeNormalIsCameraForward,
            customPlaneNormal = customPlaneNormal,
            planePointOffset = planePointOffset,
            planeOffsetAlongNormal = planeOffsetAlongNormal,
            maxRadialOffsetFromAnchor = maxRadialOffsetFromAnchor,
            skipWhenHitBehindRayOrigin = skipWhenHitBehindRayOrigin,
        };

        // A failed projection skips the whole frame: no wind update and no movement, and
        // prevWorldPos stays at the last successful hit.
        if (!CursorPlaneProjector.TryProject(rayCamera, planeAnchor, PointerInput.mousePosition,
                in options, out var worldPos, out _, out _))
            return;

        Vector3 rawWorldPos = worldPos;
        float engagement = 1f;
        if (clampToBounds)
        {
            var localPos = planeAnchor.InverseTransformPoint(worldPos);
            float sqrOutside = clampBounds.SqrDistance(localPos);
            // A zero squared distance means the point is inside or on the box, so engagement stays
            // 1.
            if (sqrOutside > 0f)
            {
                if (engagementFalloffDistance > 0f)
                {
                    // Distance outside as a fraction of the falloff: with falloff 0.6, a point 0.3
                    // outside gives 0.5 and SmoothStep yields 0.5; at 0.6 or more it clamps to 0.
                    float outside = Mathf.Sqrt(sqrOutside) / engagementFalloffDistance;
                    engagement = Mathf.SmoothStep(1f, 0f, outside);
                }
                else
                {
                    engagement = 0f;
                }
            }
            // Clamping is done in anchor-local space so the box moves and rotates with the anchor;
            // the result is then turned back into world space.
            localPos = clampBounds.ClosestPoint(localPos);
            worldPos = planeAnchor.TransformPoint(localPos);
        }

        // Wind is updated before the target moves, using the raw or the clamped position as the
        // option selects.
        UpdateWindFromMotion(windVelocityFromUnclampedPosition ? rawWorldPos : worldPos, engagement);

        var target = TargetTransform;
        // SmoothDamp carries smoothVelocity across frames, so the target eases toward worldPos
        // over roughly positionSmoothTime seconds.
        if (positionSmoothTime > 0f)
            target.position = Vector3.SmoothDamp(target.position, worldPos, ref smoothVelocity, positionSmoothTime);
        else
            target.position = worldPos;
    }

    private void UpdateWindFromMotion(Vector3 rawWorldPos, float engagement)
    {
        float dt = Time.deltaTime;

        // The first call after ResetWindState only records the position, so no velocity spike
        // comes from the distance to Vector3.zero.
        if (hasPrevWorldPos && dt > 0f)
        {
            // Vector velocity (signed path-per-second along net direction).
            Vector3 instantRawVelocity = (rawWorldPos - prevWorldPos) / dt;
            // Scalar speed: total path length per second. Counts back-and-forth motion as full speed.
            float instantScalarSpeed = (rawWorldPos - prevWorldPos).magnitude / dt;

            // Engagement deliberately does NOT factor into these smoothers - direction tracking
            // continues even near the boundary, so when the user is at the edge and moving, the
            // direction is already correctly stabilized for full-strength engagement.
            smoothWindVelocity = Vector3.SmoothDamp(smoothWindVelocity, instantRawVelocity, ref smoothWindVelocityAccel, windVelocitySmoothTime);
            // Both smoothers share windVelocitySmoothTime; back-and-forth motion cancels out in
            // the averaged vector but not in the scalar speed.
            smoothScalarSpeed = Mathf.SmoothDamp(smoothScalarSpeed, instantScalarSpeed, ref scalarSpeedAccel, windVelocitySmoothTime);
        }
        // Position history and smoothing continue even while the wind zone is missing or disabled,
        // so enabling it later starts from current motion.
        prevWorldPos = rawWorldPos;
        hasPrevWorldPos = true;

        if (windZone == null || !windZone.enabled)
            return;

        float smoothVelMag = smoothWindVelocity.magnitude;

        // Below the threshold the previous direction is kept; dividing by the magnitude passes a
        // unit vector.
        if (driveWindDirection && windZone.IsDirection() && smoothVelMag > minSpeedForDirectionUpdate)
            windZone.SetWindDirection(smoothWindVelocity / smoothVelMag, false);

        if (driveWindStrength)
        {
            float speed = strengthFromScalarSpeed ? smoothScalarSpeed : smoothVelMag;
            // Example: scalar speed 3 m/s with speedToStrength 2 gives 6, under the cap of 15;
            // with engagement 0.5 the target is 3, which windZone.main then approaches via
            // SmoothDamp.
            float raw = Mathf.Clamp(speed * speedToStrength, 0f, maxWindStrength);
            float target = raw * engagement;
            windZone.main = Mathf.SmoothDamp(windZone.main, target, ref windStrengthAccel, windStrengthSmoothTime);
        }

        if (driveWindTurbulence)
        {
            // Turbulence always uses scalar speed: 3 m/s times 0.4 is 1.2, capped to 0.8 before
            // engagement scaling.
            float raw = Mathf.Clamp(smoothScalarSpeed * speedToTurbulence, 0f, maxTurbulence);
            float target = raw * engagement;
            windZone.turbulence = Mathf.SmoothDamp(windZone.turbulence, target, ref turbulenceAccel, turbulenceSmoothTime);
        }
    }

    private void ResetWindState()
    {
        // Zeroes the motion history and every SmoothDamp velocity so re-enabling starts without
        // leftover momentum; the wind zone's own main and turbulence values are left as they are.
        hasPrevWorldPos = false;
        prevWorldPos = Vector3.zero;
        smoothWindVelocity = Vector3.zero;
        smoothWindVelocityAccel = Vector3.zero;
        smoothScalarSpeed = 0f;
        scalarSpeedAccel = 0f;
        windStrengthAccel = 0f;
        turbulenceAccel = 0f;
    }

    private void CacheMagicaComponents()
    {
        var target = TargetTransform;
        magicaCollider = target.GetComponent<ColliderComponent>();
        windZone = target.GetComponent<MagicaWindZone>();
    }

    private void ApplyInteractionMode()
    {
        // ColliderAndWind sets both flags; each of the other two modes enables one component and
        // disables the other.
        bool enableCollider = interactionMode is InteractionMode.Collider or InteractionMode.ColliderAndWind;
        bool enableWind = interactionMode is InteractionMode.Wind or InteractionMode.ColliderAndWind;

        // A component that is present is switched on or off; a missing one only triggers a warning
        // when the mode needs it.
        if (magicaCollider != null)
            magicaCollider.enabled = enableCollider;
        else if (enableCollider)
            Debug.LogWarning($"{nameof(MagicaCursorColliderDriver)} on '{name}': interaction mode uses collider but no {nameof(ColliderComponent)} on '{TargetTransform.name}'.", this);

        if (windZone != null)
            windZone.enabled = enableWind;
        else if (enableWind)
            Debug.LogWarning($"{nameof(MagicaCursorColliderDriver)} on '{name}': interaction mode uses wind but no {nameof(MagicaWindZone)} on '{TargetTransform.name}'.", this);

        // Recording the mode means LateUpdate calls this again only after the mode changes.
        appliedInteractionMode = interactionMode;
    }
}
