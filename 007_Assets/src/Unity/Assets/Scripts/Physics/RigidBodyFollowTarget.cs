/*
 * Moves a rigidbody to the target's position on every physics step, starting exactly at the
 * target, with its rotation set to identity.
 */
using Unity.Mathematics;
using UnityEngine;

public class RigidBodyFollowTarget : MonoBehaviour
{
    public float followSpeed = 5f;
    public Transform targetTransform;
    private Rigidbody rb;
    
    private void Awake()
    {
        rb = GetComponent<Rigidbody>();
        // Snapping to the target in Awake avoids a first-step jump from the object's scene
        // position.
        rb.position = targetTransform.position;
    }
    public void FixedUpdate()
    {
        rb.Move(targetTransform.position, Unity.Mathematics.quaternion.identity);
    }
}
