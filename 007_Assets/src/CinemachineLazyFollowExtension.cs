using Unity.Cinemachine;
using UnityEngine;

/// <summary>
/// Lazy-follow variant of CinemachineAnchorExtension that replicates its
/// FIFO / snap-back-window mechanism but targets the X axis instead of Z.
///
/// Behavior summary:
///   - A "virtual X" tracks the target's real X.
///   - While the real X stays within a symmetric rest zone [virtual - T, virtual + T],
///     the virtual X does not move. The camera frames the initial X.
///   - When the real X has stayed outside the rest zone for "Catchup Delay" seconds,
///     the virtual X starts smoothing toward the real X (SmoothDamp).
///   - When the smoothed value reaches the real X (within Catchup Epsilon),
///     catching-up stops and the camera once again tolerates the symmetric zone.
///
/// Additional locks:
///   - Optional per-axis lock on Y and Z: when enabled, vertical / depth motion of the
///     target is ignored and the camera uses the Y / Z that were captured when the
///     camera first went live. Each lock has its own toggle so any combination of
///     X / Y / Z lazy behavior is supported.
///
/// PrePipelineMutateCameraState replaces the look-at reference with the lazy X and
/// locked Y / Z so it applies BEFORE Aim. The virtual X update and the raw position
/// adjustments live in PostPipelineStage(Finalize).
/// </summary>
[AddComponentMenu("Cinemachine/Procedural/Extensions/Lazy Follow")]
[SaveDuringPlay]
[DisallowMultipleComponent]
public class CinemachineLazyFollowExtension : CinemachineExtension
{
    [Header("Lazy Follow")]
    [Tooltip("Master toggle for the lazy X behavior. When OFF, the X axis is left to the underlying body component (Composer / Follow / etc.) untouched, and only the Y / Z locks below remain active.")]
    public bool enableLazyFollowX = true;

    [Tooltip("Half-width of the rest zone in world units along X. The character can roam freely inside this zone without the camera moving.")]
    [Min(0f)]
    public float restThreshold = 0.6f;

    [Tooltip("Seconds the target must stay outside the rest zone before the camera starts catching up.")]
    [Min(0f)]
    public float catchupDelay = 2f;

    [Tooltip("SmoothDamp time used while the camera is catching up. Lower = snappier.")]
    [Min(0.0001f)]
    public float catchupSmoothTime = 0.7f;

    [Tooltip("Catch-up is considered complete when the X delta is below this value.")]
    [Min(0f)]
    public float catchupEpsilon = 0.02f;

    [Header("Vertical / Depth Lock")]
    [Tooltip("If true, the camera ignores vertical motion of the target and frames a fixed Y captured when the camera went live. Mirrors copyY=false from the anchor variant.")]
    public bool lockY = true;

    [Tooltip("If true, the camera ignores depth motion of the target and frames a fixed Z captured when the camera went live. Mirrors copyZ=false from the anchor variant.")]
    public bool lockZ = true;

    [Tooltip("If true, gizmos are drawn even when the vcam is not selected.")]
    public bool drawGizmosAlways;
    [Header("Gizmos")]
    public bool drawGizmos = true;
    public float gizmoZExtent = 3f;
    public float gizmoYHeight = 2f;
    public Color colorIdle = new Color(0.2f, 1f, 0.4f, 0.18f);
    public Color colorPending = new Color(1f, 0.85f, 0.2f, 0.22f);
    public Color colorCatching = new Color(1f, 0.3f, 0.3f, 0.28f);

    /// <summary>
    /// Kept per vcam through GetExtraState, so each camera that uses this extension tracks its own
    /// rest zone.
    /// </summary>
    class LazyState : VcamExtraStateBase
    {
        public bool initialized;
        public Vector3 initialCameraPos;
        public float initialTargetX;
        public float virtualX;
        public float lockedY;
        public float lockedZ;
        public float timeOutside;
        public bool isCatching;
        public float smoothVelocity;
    }

    public override float GetMaxDampTime()
    {
        // Reports the longer of the two times, for example 2 s with the defaults.
        return Mathf.Max(catchupDelay, catchupSmoothTime);
    }

    public override void PrePipelineMutateCameraStateCallback(
        CinemachineVirtualCameraBase vcam,
        ref CameraState curState,
        float deltaTime)
    {
        // The locked values are captured from vcam.Follow in Finalize but applied here to the
        // LookAt reference.
        Transform target = vcam.LookAt;
        if (target == null)
            return;

        var s = GetExtraState<LazyState>(vcam);
        // Until Finalize has captured the state, the real look-at is left unchanged for that
        // frame.
        if (!s.initialized)
            return;

        var tp = target.position;
        curState.ReferenceLookAt = new Vector3(
            enableLazyFollowX ? s.virtualX : tp.x,
            lockY ? s.lockedY : tp.y,
            lockZ ? s.lockedZ : tp.z);
    }

    protected override void PostPipelineStageCallback(
        CinemachineVirtualCameraBase vcam,
        CinemachineCore.Stage stage,
        ref CameraState state,
        float deltaTime)
    {
        if (stage != CinemachineCore.Stage.Finalize)
            return;

        Transform target = vcam.Follow;
        if (target == null)
            return;

        var s = GetExtraState<LazyState>(vcam);
        var tp = target.position;

        // A negative deltaTime is Cinemachine's reset signal. All values are recaptured, and the
        // position is not adjusted this frame.
        if (!s.initialized || deltaTime < 0f)
        {
            s.initialCameraPos = state.RawPosition;
            s.initialTargetX = tp.x;
            s.virtualX = tp.x;
            s.lockedY = tp.y;
            s.lockedZ = tp.z;
            s.timeOutside = 0f;
            s.isCatching = false;
            s.smoothVelocity = 0f;
            s.initialized = true;
            return;
        }

        // X-lazy tracking (state machine) only when enabled.
        if (enableLazyFollowX)
            UpdateVirtualX(s, tp.x, deltaTime);

        Vector3 pos = state.RawPosition;
        // This keeps the camera's initial X offset to the target. For example, camera 5,
        // initialTargetX 0 and virtualX 3 give camera X 8. With the flag off, X comes from the
        // body stage unchanged.
        if (enableLazyFollowX)
            pos.x = s.initialCameraPos.x + (s.virtualX - s.initialTargetX);

        if (lockY)
            pos.y = s.initialCameraPos.y;
        if (lockZ)
            pos.z = s.initialCameraPos.z;

        state.RawPosition = pos;
    }

    void UpdateVirtualX(LazyState s, float realX, float deltaTime)
    {
        float deltaAbs = realX - s.virtualX;
        float dist = deltaAbs < 0f ? -deltaAbs : deltaAbs;

        if (s.isCatching)
        {
            // dist was measured before this step, so the snap happens on the frame after the
            // smoothed value comes within epsilon.
            s.virtualX = Mathf.SmoothDamp(s.virtualX, realX,
                ref s.smoothVelocity, catchupSmoothTime, float.PositiveInfinity, deltaTime);

            if (dist <= catchupEpsilon)
            {
                // Snapping exactly and zeroing velocity makes the next catch-up start from rest.
                s.virtualX = realX;
                s.isCatching = false;
                s.timeOutside = 0f;
                s.smoothVelocity = 0f;
            }
        }
        else
        {
            if (dist > restThreshold)
            {
                // Time accumulates only while the target stays outside the zone, and re-entering
                // the zone resets it. With the defaults, a target 1 unit away for 2 s starts
                // catch-up.
                s.timeOutside += deltaTime;
                // A catchupDelay of 0 starts catching up on the first frame outside the zone.
                if (s.timeOutside >= catchupDelay)
                {
                    s.isCatching = true;
                    s.smoothVelocity = 0f;
                }
            }
            else if (s.timeOutside > 0f)
            {
                s.timeOutside = 0f;
            }
        }
    }

    public override void OnTargetObjectWarped(
        CinemachineVirtualCameraBase vcam,
        Transform target,
        Vector3 positionDelta)
    {
        if (vcam.Follow != target)
            return;

        var s = GetExtraState<LazyState>(vcam);
        // The next Finalize recaptures the camera position, the target X and the locked Y/Z, so
        // the post-warp pose becomes the new rest reference.
        s.initialized = false;
    }

    public override void ForceCameraPosition(
        CinemachineVirtualCameraBase vcam,
        Vector3 pos,
        Quaternion rot)
    {
        // pos and rot are not used. Only a recapture on the next Finalize is requested.
        if (vcam.Follow == null)
            return;

        var s = GetExtraState<LazyState>(vcam);
        s.initialized = false;
    }
}
