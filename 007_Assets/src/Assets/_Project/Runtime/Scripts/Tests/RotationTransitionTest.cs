/*
 * Tests blending a target's rotation from one animated source. Two transforms spin every frame,
 * one about local Y and one about local X, at animationVelocity degrees per second. The target
 * follows one of them, composed with an offset rotation. Setting doTransition captures that offset
 * and an angular velocity offset. A spring with halfLife then decays both toward zero, so the
 * target settles onto the followed rotation.
 */
using Unity.Mathematics;
using UnityEngine;

public class RotationTransitionTest : MonoBehaviour
{
    [Range(0, 50)]
    public float animationVelocity = 1f;
    [Range(0, 1)]
    public float halfLife = .6f;
    
    public Transform animated1;
    public Transform animated2;
    public Transform target;
    public bool doTransition;

    /// <summary>
    /// Offset state held across frames for the length of the blend.
    /// </summary>
    Vector3 rotVelocityOffset;
    Quaternion rotOffset;
    bool followAnimated1 = true;
    
    void Awake()
    {
        // The target starts on animated1 with no offset.
        target.rotation = animated1.rotation;
        rotVelocityOffset = Vector3.zero;
        rotOffset = Quaternion.identity;
    }

    void Update()
    {
        var r1p = animated1.position;
        var r2p = animated2.position;
        var r1r = animated1.rotation;
        var r2r = animated2.rotation;
        
        AnimateAroundY(r1p, r1r, out var p1, out var rot1);
        AnimateAroundX(r2p, r2r, out var p2, out var rot2);

        animated1.position = p1;
        animated1.rotation = rot1;
        animated2.position = p2;
        animated2.rotation = rot2;

        var targetRot = target.rotation;
        
        if (doTransition)
        {
            doTransition = false;
            
            var trg = targetRot;

            // animated1's previous and current rotations are both reset to identity at the moment
            // of transition.
            r1r = Quaternion.identity;
            rot1 = Quaternion.identity;
            animated1.rotation = rot1;

            // r and rot2d both hold the target's current rotation, so diff is identity and
            // actualDeltaV comes out zero.
            var r = target.rotation;
            var rot2d = r;
                
            // Compute actual target's delta
            var diff = GetShortestDifference(r, rot2d);
            var actualDeltaV = ExtractAngularVelocity(diff, Time.deltaTime);

            // Compute where the target would be if it fully copied animated1 / animated2
            r = followAnimated1 ? rot1 : rot2;
            // When following animated1, r and rd are both identity here, so wantedDeltaV is zero.
            // For animated2 they span one frame of its spin.
            var rd = followAnimated1 ? r1r : r2r;
            diff = GetShortestDifference(r, rd);
            var wantedDeltaV = ExtractAngularVelocity(diff, Time.deltaTime);

            // The difference of these deltas is the velocity offset
            // We need to hold onto to this for the duration of the blend to account for the velocity offset
            rotVelocityOffset = actualDeltaV - wantedDeltaV;
            // Chosen so that r * rotOffset equals the target's rotation, so the target does not
            // jump when the transition starts.
            rotOffset = GetShortestDifference(r, trg);
            Debug.Log($"rotVelocityOffset: {rotVelocityOffset:f4}, {rotOffset.eulerAngles:f4}");
        }
       
        float damping =  AnimationUtil.HalflifeToDamping(halfLife); 
        float dampingDt = damping * Time.deltaTime;
        // Per-frame decay factor that SimpleSpringDamp uses to scale both offset and velocity.
        float eydt = AnimationUtil.FastNegexp(dampingDt);

        // Damp delta rotation
        var followedRot = followAnimated1 ? rot1 : rot2;
        // The offset is multiplied on the right, so it acts in the followed rotation's local
        // frame.
        followedRot = followedRot * rotOffset;
        target.rotation = followedRot;
        // Damping runs after the target is written, so this frame shows the offset from before the
        // step.
        SimpleSpringDamp(rotOffset, rotVelocityOffset,
            damping, dampingDt, eydt, Time.deltaTime,
            out rotOffset, out rotVelocityOffset);
    }

    /// <summary>
    /// Spring toward zero in axis-times-angle space, in degrees. Example: 10° about Y, vel 0,
    /// damping 2, dt 0.02, eydt ≈ 0.961 gives j1 = 20 and a new angle ≈ 0.961 * 10.4 ≈ 9.99. The
    /// new velocity is ≈ 0.961 * (0 - 20 * 0.04) ≈ -0.77.
    /// </summary>
    void SimpleSpringDamp(Quaternion quat, Vector3 vel, float damping, float dampingDt, float eydt, float dt,
        out Quaternion newQuat, out Vector3 newVel)
    {
        quat.ToAngleAxis(out var angle, out var axis);
        axis *= angle;
        var j1 = vel + axis * damping;
        var q = eydt * (axis + j1 * dt);
        newQuat = Quaternion.AngleAxis(q.magnitude, q.normalized);
        newVel = eydt * (vel - j1 * dampingDt);
    }
    
    /// <summary>
    /// q and -q are the same rotation. When their dot is negative, flipping q2 makes the delta take
    /// the shorter arc.
    /// </summary>
    Quaternion GetShortestDifference(Quaternion q1, Quaternion q2)
    {
        // Ensure shortest path by flipping if necessary
        if (Quaternion.Dot(q1, q2) < 0)
        {
            q2 = new Quaternion(-q2.x, -q2.y, -q2.z, -q2.w);
        }

        Quaternion deltaRotation = Quaternion.Inverse(q1) * q2;
        return deltaRotation;
    }
    
    /// <summary>
    /// Returns axis * angle / deltaTime in degrees per second; it divides by deltaTime, so
    /// deltaTime must be nonzero.
    /// </summary>
    Vector3 ExtractAngularVelocity(Quaternion deltaRotation, float deltaTime)
    {
        deltaRotation.ToAngleAxis(out float angle, out Vector3 axis);
    
        // Ensure shortest path
        if (angle > 180f) angle -= 360f;
    
        return axis * angle / deltaTime; // Angular velocity in degrees/sec
    }
    
    /// <summary>
    /// Right-multiplying spins about the transform's own Y axis; the position is passed through
    /// unchanged.
    /// </summary>
    void AnimateAroundY(Vector3 currentPos, Quaternion currentRotation, out Vector3 newPos, out Quaternion newRotation)
    {
        newPos = currentPos;
        newRotation = currentRotation * Quaternion.Euler(0, Time.deltaTime * animationVelocity, 0);
    }
    void AnimateAroundX(Vector3 currentPos, Quaternion currentRotation, out Vector3 newPos, out Quaternion newRotation)
    {
        newPos = currentPos;
        newRotation = currentRotation * Quaternion.Euler(-Time.deltaTime * animationVelocity, 0, 0);
    }
}
