/*
 * Spins this object around its up axis while the pointer is dragged sideways, then lets the spin
 * coast down after release.
 */
using UnityEngine;

public class TouchRotation : MonoBehaviour
{
    [SerializeField] private float rotationSpeed = 0.5f;
    [SerializeField] private float inertiaFactor = 0.95f;
    [SerializeField] private float minInertiaThreshold = 0.01f;

    private Vector2 lastTouchPosition;
    private bool isDragging = false;
    private float currentInertia = 0f;
    private float lastDeltaX = 0f;

    private void Update()
    {
        // A new press clears the inertia, so touching the object stops any coasting.
        if (PointerInput.GetMouseButtonDown(0))
        {
            isDragging = true;
            lastTouchPosition = PointerInput.mousePosition;
            currentInertia = 0f;
        }
        else if (PointerInput.GetMouseButtonUp(0))
        {
            isDragging = false;
        }

        if (PointerInput.GetMouseButton(0) && isDragging)
        {
            Vector2 currentPosition = PointerInput.mousePosition;
            Vector2 delta = currentPosition - lastTouchPosition;
            
            transform.Rotate(Vector3.up, -delta.x * rotationSpeed);
            
            // The inertia holds only the last frame's rotation, so holding still just before
            // release leaves it at zero and no coasting follows.
            lastDeltaX = delta.x;
            currentInertia = lastDeltaX * rotationSpeed;
            lastTouchPosition = currentPosition;
        }

        // The spin decays frame by frame: a last drag of 20 px at speed 0.5 gives 10°, then 9.5°,
        // then about 9.03°, and so on until it drops below the threshold.
        if (!isDragging && Mathf.Abs(currentInertia) > minInertiaThreshold)
        {
            transform.Rotate(Vector3.up, -currentInertia);
            currentInertia *= inertiaFactor;
        }
    }
}
