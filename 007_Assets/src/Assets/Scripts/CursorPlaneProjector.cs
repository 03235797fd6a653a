/*
 * Intersects the camera ray through a screen point with a plane placed at an anchor, returning the
 * hit and the plane used. Missing objects, non-finite or off-viewport points, a degenerate normal,
 * or a ray that misses the plane all return false. A hit can then be pulled back to a maximum
 * in-plane radius around the plane point.
 */
using UnityEngine;

/// <summary>
/// Ray–plane intersection from a camera at a 2D screen point.
/// Used by cursor drivers that move a transform on an oriented plane.
/// </summary>
public static class CursorPlaneProjector
{
    public struct Options
    {
        public bool planeNormalIsCameraForward;
        public Vector3 customPlaneNormal;
        public Vector3 planePointOffset;
        public float planeOffsetAlongNormal;
        public float maxRadialOffsetFromAnchor;
        public bool skipWhenHitBehindRayOrigin;
    }

    public static bool TryProject(
        Camera camera,
        Transform planeAnchor,
        Vector2 screenPoint,
        in Options options,
        out Vector3 worldPos,
        out Vector3 planePoint,
        out Vector3 planeNormal)
    {
        // Outs are zeroed first, so every false return leaves them at default.
        worldPos = default;
        planePoint = default;
        planeNormal = default;

        if (camera == null || planeAnchor == null)
            return false;

        if (!IsFinite(screenPoint.x) || !IsFinite(screenPoint.y))
            return false;

        var viewport = camera.pixelRect;
        if (viewport.width <= 0f || viewport.height <= 0f)
            return false;

        if (!viewport.Contains(screenPoint))
            return false;

        // A custom normal is normalized here, so a zero vector stays zero and fails the check
        // below.
        planeNormal = options.planeNormalIsCameraForward
            ? camera.transform.forward
            : options.customPlaneNormal.normalized;

        if (planeNormal.sqrMagnitude < 1e-6f)
            return false;

        // Plane point is the anchor plus the world offset, then pushed along the normal by
        // planeOffsetAlongNormal.
        planePoint = planeAnchor.position
                   + options.planePointOffset
                   + planeNormal * options.planeOffsetAlongNormal;

        var ray = camera.ScreenPointToRay(screenPoint);
        var plane = new Plane(planeNormal, planePoint);

        if (!plane.Raycast(ray, out float enter))
            return false;

        if (options.skipWhenHitBehindRayOrigin && enter < 0f)
            return false;

        worldPos = ray.GetPoint(enter);

        if (options.maxRadialOffsetFromAnchor > 0f)
        {
            // Only the in-plane component counts; with maxR 0.5 and a hit 2 units away, the point
            // is moved to 0.5 along the same direction.
            var delta = Vector3.ProjectOnPlane(worldPos - planePoint, planeNormal);
            float sqrDist = delta.sqrMagnitude;
            float maxR = options.maxRadialOffsetFromAnchor;

            if (sqrDist > maxR * maxR)
                worldPos = planePoint + (delta / Mathf.Sqrt(sqrDist)) * maxR;
        }

        return true;
    }

    private static bool IsFinite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
}
