/*
 * Moves this object after a target each LateUpdate, smoothing position with SmoothDamp and,
 * optionally, rotation and scale with a per-frame interpolation. Start records the starting
 * separation, which becomes the offset when none is set. Each frame the dynamic bounds are
 * refreshed first. Position then passes through the desired point, damping, per-axis masking and
 * optional clamping before it is written in world or local space. Public setters change these
 * settings at runtime, and the gizmos draw the bounds, the link to the target and the followed
 * axes in the editor.
 */
using UnityEngine;

public class SmoothFollow : MonoBehaviour
{
    [Header("Follow Settings")]
    [SerializeField] private Transform target;
    [SerializeField] private Vector3 offset = Vector3.zero;
    [SerializeField] private float smoothSpeed = 5f;
    [SerializeField] private bool followPosition = true;
    [SerializeField] private bool followRotation = false;
    [SerializeField] private bool followScale = false;
    
    [Header("Axis Settings")]
    [SerializeField] private bool followX = true;
    [SerializeField] private bool followY = true;
    [SerializeField] private bool followZ = true;
    
    [Header("Additional Settings")]
    [SerializeField] private bool useLocalSpace = false;
    /// <summary>
    /// This is the clamp box used when clampToBounds is set; when dynamic bounds are on and have a
    /// boundsTarget, its center and size are overwritten every frame.
    /// </summary>
    [SerializeField] private Bounds movementBounds = new Bounds(Vector3.zero, Vector3.one * 10f);
    [SerializeField] private bool clampToBounds = false;
    
    [Header("Dynamic Bounds")]
    public bool useDynamicBounds = false;
    public Transform boundsTarget;
    public Vector3 boundsOffset = Vector3.zero;
    public Vector3 boundsSize = Vector3.one * 10f;
    
    /// <summary>
    /// SmoothDamp reads this as the current speed and updates it between frames; it is never reset
    /// here, so the damping carries on across frames.
    /// </summary>
    private Vector3 velocity = Vector3.zero;
    /// <summary>
    /// This is the separation from the target, measured at Start in the chosen space; it is only
    /// used to fill in a zero offset.
    /// </summary>
    private Vector3 initialOffset;

    private void Start()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Runs after Update, so the target has already moved this frame; the bounds are updated first
    /// because the position clamp reads them.
    /// </summary>
    private void LateUpdate()
    {
        if (target == null) return;
        
        UpdateDynamicBounds();
        UpdateFollowPosition();
        UpdateFollowRotation();
        UpdateFollowScale();
    }
    
    /// <summary>
    /// With no target, the offset is never computed and LateUpdate keeps returning early; a later
    /// SetTarget uses whatever offset is set at that time.
    /// </summary>
    private void InitializeComponent()
    {
        if (target == null)
        {
            Debug.LogWarning("SmoothFollow: Target is not assigned! Please assign a target in the inspector.");
            return;
        }
        
        CalculateInitialOffset();
        SetDefaultOffsetIfNeeded();
    }
    
    /// <summary>
    /// Measured in the same space that GetDesiredPosition later adds the offset in, so the starting
    /// placement is kept.
    /// </summary>
    private void CalculateInitialOffset()
    {
        if (useLocalSpace)
        {
            initialOffset = transform.localPosition - target.localPosition;
            return;
        }
        
        initialOffset = transform.position - target.position;
    }
    
    /// <summary>
    /// A zero offset counts as unset. For example, a target at (0,0,0) and this object at (0,2,-5)
    /// give an offset of (0,2,-5). An exact zero offset can still be set later through SetOffset.
    /// </summary>
    private void SetDefaultOffsetIfNeeded()
    {
        if (offset == Vector3.zero)
        {
            offset = initialOffset;
        }
    }
    
    private void UpdateDynamicBounds()
    {
        if (useDynamicBounds && boundsTarget != null)
        {
            Vector3 boundsPosition = CalculateBoundsCenter();
            movementBounds.center = boundsPosition;
            movementBounds.size = boundsSize;
        }
    }
    
    /// <summary>
    /// Damping runs on all three axes, then the mask puts back the current value on any axis that
    /// is not followed; when clamping is on, it comes last, so the written position stays inside
    /// movementBounds.
    /// </summary>
    private void UpdateFollowPosition()
    {
        if (!followPosition) return;
        
        Vector3 desiredPosition = GetDesiredPosition();
        Vector3 smoothedPosition = SmoothDampPosition(desiredPosition);
        
        Vector3 constrainedPosition = ApplyAxisConstraints(smoothedPosition);
        
        if (clampToBounds)
        {
            constrainedPosition = ClampToBounds(constrainedPosition);
        }
        
        if (useLocalSpace) transform.localPosition = constrainedPosition;
        else transform.position = constrainedPosition;
    }
    
    /// <summary>
    /// Works on world rotation even when useLocalSpace is set. The Slerp factor is smoothSpeed
    /// times frame time, for example 5 × 0.02 s = 0.1, so each frame covers a tenth of the
    /// remaining angle.
    /// </summary>
    private void UpdateFollowRotation()
    {
        if (!followRotation) return;
        
        Quaternion desiredRotation = target.rotation;
        transform.rotation = Quaternion.Slerp(transform.rotation, desiredRotation, smoothSpeed * Time.deltaTime);
    }
    
    /// <summary>
    /// Lerps toward the target's local scale with the same per-frame factor that rotation uses.
    /// </summary>
    private void UpdateFollowScale()
    {
        if (!followScale) return;
        
        Vector3 desiredScale = target.localScale;
        transform.localScale = Vector3.Lerp(transform.localScale, desiredScale, smoothSpeed * Time.deltaTime);
    }
    
    private Vector3 GetDesiredPosition()
    {
        Vector3 targetPosition = useLocalSpace ? target.localPosition : target.position;
        return targetPosition + offset;
    }
    
    /// <summary>
    /// The smoothTime is 1/smoothSpeed, so a speed of 5 reaches the target in roughly 0.2 s;
    /// SetSmoothSpeed keeps the speed at 0.1 or above, which caps this at 10 s.
    /// </summary>
    private Vector3 SmoothDampPosition(Vector3 targetPosition)
    {
        Vector3 currentPosition = useLocalSpace ? transform.localPosition : transform.position;
        return Vector3.SmoothDamp(currentPosition, targetPosition, ref velocity, 1f / smoothSpeed);
    }
    
    /// <summary>
    /// Starts from the current position, so an axis that is not followed stays where it is instead
    /// of being set to zero.
    /// </summary>
    private Vector3 ApplyAxisConstraints(Vector3 smoothedPosition)
    {
        Vector3 constrainedPosition = useLocalSpace ? transform.localPosition : transform.position;
        
        if (followX) constrainedPosition.x = smoothedPosition.x;
        if (followY) constrainedPosition.y = smoothedPosition.y;
        if (followZ) constrainedPosition.z = smoothedPosition.z;
        
        return constrainedPosition;
    }
    
    /// <summary>
    /// The local position is used only when useLocalSpace is set and boundsTarget has a parent;
    /// otherwise the world position is used.
    /// </summary>
    private Vector3 CalculateBoundsCenter()
    {
        if (useLocalSpace && boundsTarget.parent != null)
        {
            return boundsTarget.localPosition + boundsOffset;
        }
        
        return boundsTarget.position + boundsOffset;
    }
    
    /// <summary>
    /// Each component is clamped on its own; for example, with center (0,0,0) and size 10, an x of
    /// 7 becomes 5 while a y of 3 stays unchanged.
    /// </summary>
    private Vector3 ClampToBounds(Vector3 position)
    {
        return new Vector3(
            Mathf.Clamp(position.x, movementBounds.min.x, movementBounds.max.x),
            Mathf.Clamp(position.y, movementBounds.min.y, movementBounds.max.y),
            Mathf.Clamp(position.z, movementBounds.min.z, movementBounds.max.z)
        );
    }
    
    /// <summary>
    /// Does not recompute the offset, so the existing offset is applied to the new target.
    /// </summary>
    public void SetTarget(Transform newTarget)
    {
        target = newTarget;
    }
    
    /// <summary>
    /// The lower limit of 0.1 keeps 1/smoothSpeed finite in SmoothDampPosition.
    /// </summary>
    public void SetSmoothSpeed(float newSpeed)
    {
        smoothSpeed = Mathf.Max(0.1f, newSpeed);
    }
    
    public void SetOffset(Vector3 newOffset)
    {
        offset = newOffset;
    }
    
    public void SetFollowPosition(bool follow)
    {
        followPosition = follow;
    }
    
    public void SetFollowRotation(bool follow)
    {
        followRotation = follow;
    }
    
    public void SetFollowScale(bool follow)
    {
        followScale = follow;
    }
    
    public void SetFollowAxis(bool followX, bool followY, bool followZ)
    {
        this.followX = followX;
        this.followY = followY;
        this.followZ = followZ;
    }
    
    public void SetFollowX(bool follow)
    {
        followX = follow;
    }
    
    public void SetFollowY(bool follow)
    {
        followY = follow;
    }
    
    public void SetFollowZ(bool follow)
    {
        followZ = follow;
    }
    
    public bool GetFollowX()
    {
        return followX;
    }
    
    public bool GetFollowY()
    {
        return followY;
    }
    
    public bool GetFollowZ()
    {
        return followZ;
    }
    
    /// <summary>
    /// A null boundsTarget keeps the one already assigned, so dynamic bounds can be switched off
    /// and on again without losing it.
    /// </summary>
    public void SetDynamicBounds(bool useDynamic, Transform boundsTarget = null)
    {
        useDynamicBounds = useDynamic;
        if (boundsTarget != null)
        {
            this.boundsTarget = boundsTarget;
        }
    }
    
    public void SetBoundsTarget(Transform newBoundsTarget)
    {
        boundsTarget = newBoundsTarget;
    }
    
    public void SetBoundsOffset(Vector3 newOffset)
    {
        boundsOffset = newOffset;
    }
    
    /// <summary>
    /// With static bounds, the new size is only stored; movementBounds keeps its own size until
    /// dynamic bounds update it.
    /// </summary>
    public void SetBoundsSize(Vector3 newSize)
    {
        boundsSize = newSize;
        if (useDynamicBounds)
        {
            movementBounds.size = boundsSize;
        }
    }
    
    public void SetClampToBounds(bool clamp)
    {
        clampToBounds = clamp;
    }

    /// <summary>
    /// Runs in the editor while the object is selected, refreshing dynamic bounds first so the
    /// drawn box matches where LateUpdate would clamp.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        UpdateDynamicBoundsInEditor();
        DrawBoundsGizmos();
        DrawTargetConnectionGizmos();
        DrawAxisGizmos();
    }
    
    private void UpdateDynamicBoundsInEditor()
    {
        if (useDynamicBounds && boundsTarget != null)
        {
            UpdateDynamicBounds();
        }
    }
    
    /// <summary>
    /// Drawn only when clamping is on; the orange line and sphere link the bounds center to its
    /// boundsTarget.
    /// </summary>
    private void DrawBoundsGizmos()
    {
        if (!clampToBounds) return;
        
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireCube(movementBounds.center, movementBounds.size);
        
        if (useDynamicBounds && boundsTarget != null)
        {
            Gizmos.color = new Color(1f, 0.5f, 0f);
            Gizmos.DrawLine(boundsTarget.position, movementBounds.center);
            Gizmos.DrawWireSphere(boundsTarget.position, 0.2f);
        }
    }
    
    private void DrawTargetConnectionGizmos()
    {
        if (target == null) return;
        
        Gizmos.color = GetConnectionLineColor();
        Gizmos.DrawLine(transform.position, target.position);
        Gizmos.DrawWireSphere(target.position, 0.1f);
    }
    
    /// <summary>
    /// Red when no axis is followed, yellow when only some axes are followed, and green when all
    /// three are.
    /// </summary>
    private Color GetConnectionLineColor()
    {
        if (!followX && !followY && !followZ)
            return Color.red;
            
        if (!followX || !followY || !followZ)
            return Color.yellow;
            
        return Color.green;
    }
    
    /// <summary>
    /// Each followed axis is drawn as a 0.3-unit ray from the target along the world direction for
    /// that axis.
    /// </summary>
    private void DrawAxisGizmos()
    {
        if (target == null) return;
        
        Vector3 targetPosition = target.position;
        float rayLength = 0.3f;
        
        if (followX)
        {
            Gizmos.color = Color.red;
            Gizmos.DrawRay(targetPosition, Vector3.right * rayLength);
        }
        
        if (followY)
        {
            Gizmos.color = Color.green;
            Gizmos.DrawRay(targetPosition, Vector3.up * rayLength);
        }
        
        if (followZ)
        {
            Gizmos.color = Color.blue;
            Gizmos.DrawRay(targetPosition, Vector3.forward * rayLength);
        }
    }
} 
