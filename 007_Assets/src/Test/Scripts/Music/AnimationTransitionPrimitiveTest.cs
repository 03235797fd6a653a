using UnityEngine;
using System;
using System.Linq;
using Unity.Mathematics;

public class AnimationTransitionPrimitiveTest : MonoBehaviour
{
    public Transform animatedTarget1;
    public Transform animatedTarget2;
    public Transform animatedTarget3;
    public Transform object3; // dummy 1
    public Transform object4; // result
    public Transform object5; // dummy 2

    [Range(0f, 1f)]
    public float halfLife = 0.1f;
    [Range(1f, 25f)]
    public float rotationDecay = 16f;
    [Range(0f, 10f)]
    public float timeScale = 1f;

    public bool doTransition;
    public float transitionTime;

    private float elapsedTime = 0f;


    public float target3Vel = 15f;
    // Track weight
    public float weight;
    public bool followTarget1;

    private Vector3 offsetPos;
    private Quaternion offsetQuat;

    private Vector3 offsetVel;
    private Vector3 quatOffsetVel;

    private Vector3 v1;
    private Vector3 v2;

    private Vector3 offsetPosLerp;
    private Quaternion offsetQuatLerp;
    private Quaternion target3Rotation;
    private Quaternion target3OffsetQuat;
    private Vector3 target3OffsetQuatVel;
    void Awake()
    {
        offsetQuat = Quaternion.identity;
        target3Rotation = Quaternion.identity;
        target3OffsetQuat = Quaternion.identity;
    }

    void Update()
    {
        // Animation simulation
        float dt = Time.deltaTime * timeScale;
        elapsedTime += dt;

        Vector3 posBefore1 = animatedTarget1.position;
        Vector3 posBefore2 = animatedTarget2.position;
        Quaternion rotBefore1 = animatedTarget1.rotation;
        Quaternion rotBefore2 = animatedTarget2.rotation;

        Vector3 newPos1;
        Quaternion newQuat1;
        AnimateFirst(posBefore1, elapsedTime, out newPos1, out newQuat1);

        Vector3 newPos2;
        Quaternion newQuat2;
        AnimateSecond(posBefore2, elapsedTime, out newPos2, out newQuat2);

        Vector3 newPos3;

        AnimateThird(animatedTarget3.position, target3Rotation, target3Vel, out newPos3, out target3Rotation);

        animatedTarget1.position = newPos1;
        animatedTarget1.rotation = newQuat1;
        animatedTarget2.position = newPos2;
        animatedTarget2.rotation = newQuat2;
        animatedTarget3.position = newPos3;
        animatedTarget3.rotation = target3Rotation * target3OffsetQuat;



        // Compute velocities track spring implementation
        v1 = Mathf.Approximately(dt, 0f) ? Vector3.zero : (newPos1 - posBefore1) / dt;
        v2 = Mathf.Approximately(dt, 0f) ? Vector3.zero : (newPos2 - posBefore2) / dt;

        // Compute angular velocities track spring implementation
        Quaternion delta1 = Quaternion.Inverse(rotBefore1) * newQuat1;
        Quaternion delta2 = Quaternion.Inverse(rotBefore2) * newQuat2;

        Vector3 av1 = ExtractAngularVelocity(delta1, dt);
        Vector3 av2 = ExtractAngularVelocity(delta2, dt);


        // Spring for third target offset rotation when shortening
        SimpleSpringDamperExactQuat2(target3OffsetQuat, target3OffsetQuatVel, halfLife, dt,
            out target3OffsetQuat, out target3OffsetQuatVel);

        // Setup track spring when transition is active - initializing track spring
        
        bool transitionStarted = doTransition;

        if (doTransition)
        {
            doTransition = false;
            followTarget1 = !followTarget1;

            // Reset offsets based on the new target track weight
            // provide spring to post track spring velocity
            // We want to zero out the velocity of the spring (x = ax + bv)
            // as tscale gets smaller the force on the velocity is bigger    
            if (followTarget1)
            {
                offsetPos = object4.position - animatedTarget1.position;
                offsetVel = v2 - v1;
                quatOffsetVel = av2 - av1; // provide spring to post track spring velocity

                // spring to the root
                Debug.Log("GetShortestDifference");
                offsetQuat = GetShortestDifference(animatedTarget1.rotation, object4.rotation);
                offsetPosLerp = offsetPos;
            }
            else
            {
                offsetPos = object4.position - animatedTarget2.position;
                offsetVel = v1 - v2;
                quatOffsetVel = av1 - av2; // provide spring to post track spring velocity

                //  spring to the root
                offsetQuat = GetShortestDifference(animatedTarget2.rotation, object4.rotation);
                offsetQuatLerp = offsetQuat;
            }

            // Transition the third rotation from identity
            target3Rotation = Quaternion.identity;

            target3OffsetQuat = GetShortestDifference(target3Rotation, animatedTarget3.rotation);

            // the quaternion spring needs its velocities changed too
            float lastTarget3 = target3Vel;

            target3Vel = Math.Abs(target3Vel - 30f) < 0.01f ? 15 : 30;

            target3OffsetQuatVel = Vector3.up * (lastTarget3 - target3Vel);
        }

        // Transition weight for the next set of deltas

        // Once the elapsed time is equals to reach the target
        // we can set the weight to 0 or 1. Imagine a hinge 
        // from 1 -> 0 or 0 -> 1. We are lifting/down that hinge
        float weightDiffPerSec = 1.0f / transitionTime;
        weight = followTarget1 ? 
            math.max(0.0f, weight - weightDiffPerSec * dt) :
            math.min(1.0f, weight + weightDiffPerSec * dt);

        // spring to the root track spring pos/transition
        Vector3 rootPos;
        Quaternion rootRot;



        object3.gameObject.SetActive(false);

        // Offset position
        rootPos = followTarget1 ? animatedTarget1.position : animatedTarget2.position;
        object4.position = rootPos + offsetPos;

        if (transitionStarted)
        {
            Debug.Log($"before: {object4.rotation.eulerAngles:f4}");
        }

        // Offset rotation
        rootRot = followTarget1 ? animatedTarget1.rotation : animatedTarget2.rotation;
        object4.rotation = rootRot * offsetQuat;

        if (transitionStarted)
        {
            Debug.Log($"after: {object4.rotation.eulerAngles:f4}");
        }

        // Decay offsets

        // spring back to identity
        DecaySpringDamperExact(offsetPos, offsetVel, halfLife, dt, out offsetPos, out offsetVel);
        SimpleSpringDamperExactQuat2(offsetQuat, quatOffsetVel, halfLife, dt, out offsetQuat, out quatOffsetVel);

        object5.gameObject.SetActive(false);

    }


    Quaternion GetShortestDifference(Quaternion q1, Quaternion q2)
    {
        if (Quaternion.Dot(q1, q2) < 0)
        {
            q2 = new Quaternion(-q2.x, -q2.y, -q2.z, -q2.w);
        }

        return Quaternion.Inverse(q1) * q2;
    }

    void SimpleSpringDamperExactQuat(
            Quaternion quat,
            Vector3 vel,
            Quaternion quatGoal,
            float halflife,
            float dt,
            out Quaternion newQuat,
            out Vector3 newVel)
    {
        float y = HalflifeToDamping(halflife) / 2.0f;

        Quaternion quatDif = Quaternion.Inverse(quatGoal) * quat;

        quatDif.ToAngleAxis(out float angle, out Vector3 axis);
        axis *= angle;

        Vector3 j1 = vel + axis * y;

        float eydt = FastNegexp(y * dt);

        Vector3 newOffset = eydt * (axis + j1 * dt);

        quatDif = Quaternion.AngleAxis(newOffset.magnitude, newOffset.normalized);

        newQuat = quatGoal * quatDif;
        newVel = eydt * (vel - j1 * y * dt);
    }

    void SimpleSpringDamperExactQuat2(
            Quaternion quat,
            Vector3 vel,
            float halflife,
            float dt,
            out Quaternion newQuat,
            out Vector3 newVel)
    {
        float y = HalflifeToDamping(halflife) / 2.0f;

        quat.ToAngleAxis(out float angle, out Vector3 axis);
        axis *= angle;

        Vector3 j1 = vel + axis * y;

        float eydt = FastNegexp(y * dt);

        Vector3 newOffset = eydt * (axis + j1 * dt);


        newQuat = Quaternion.AngleAxis(newOffset.magnitude, newOffset.normalized);
        newVel = eydt * (vel - j1 * (y * dt));
    }

    Vector3 ExtractAngularVelocity(Quaternion deltaRotation, float deltaTime)
    {
        if (Mathf.Approximately(deltaTime, 0f))
            return Vector3.zero;

        deltaRotation.ToAngleAxis(out float angle, out Vector3 axis);
        if (angle > 180f) angle -= 360f;

        return axis * angle / deltaTime;
    }



    void DecaySpringDamperExact(
        Vector3 x,
        Vector3 v,
        float halflife,
        float dt,
        out Vector3 newPos,
        out Vector3 newVel)
    {
        float y = HalflifeToDamping(halflife) / 2.0f;
        Vector3 j1 = v + x * y;
        float eydt = FastNegexp(y * dt);
        newPos = eydt * (x + j1 * dt);
        newVel = eydt * (v - j1 * (y * dt));
    }

    float FastNegexp(float x)
    {
        return 1.0f / (1.0f + x + 0.48f * x * x + 0.235f * x * x * x);
    }

    float HalflifeToDamping(float halflife, float eps = 1e-5f)
    {
        return (4.0f * 0.69314718056f) / (halflife + eps);
    }



    void AnimateFirst(Vector3 currentPos, float elapsedTime, out Vector3 newPos, out Quaternion newRotation)
    {
        // Animate position (sin wave)
        newPos = new Vector3(Mathf.Sin(elapsedTime * 2.0f) * 3.0f, currentPos.y, currentPos.z);

        // Animate rotation (sin wave on x axis)
        float rotationX = Mathf.Sin(elapsedTime) * 45.0f;
        newRotation = Quaternion.Euler(rotationX, 0, 0);
    }

    void AnimateSecond(Vector3 currentPos, float elapsedTime, out Vector3 newPos, out Quaternion newRotation)
    {
        // Animate position (different sin wave)
        newPos = new Vector3(currentPos.x, Mathf.Sin(elapsedTime * 1.0f) * 4.0f, currentPos.z);

        // Animate rotation (different sin wave on y axis)
        float rotationX = Mathf.Sin(elapsedTime) * 45.0f;
        float rotationY = Mathf.Cos(elapsedTime * 2.0f) * 45.0f;
        newRotation = Quaternion.Euler(0, rotationY, rotationX);
    }

    void AnimateThird(Vector3 currentPos, Quaternion currentRotation, float vel, out Vector3 newPos, out Quaternion newRotation)
    {
        // Position stays unchanged
        newPos = currentPos;

        // Animate rotation (constant spin around y axis)
        newRotation = currentRotation * Quaternion.Euler(0, vel * Time.deltaTime * timeScale, 0);
    }

}
