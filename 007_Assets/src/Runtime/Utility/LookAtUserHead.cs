/*
 * Each frame, moves the target to the point where the pointer's camera ray crosses a plane. The
 * plane lies halfway between the camera and the head bone and faces along the camera-to-head line.
 */
using UnityEngine;


public class LookAtUserHead : MonoBehaviour
{
    public SceneData sceneData;
    public Transform target;

    private void Update()
    {
        Ray ray = sceneData.mainCamera.ScreenPointToRay(PointerInput.mousePosition);
        Plane intersectionPlane = GetPlane();

        // If the ray is parallel to the plane or meets it behind the camera, the target keeps its
        // last position.
        if (intersectionPlane.Raycast(ray, out var distance))
        {
            Vector3 intersectionPoint = ray.GetPoint(distance);
            target.position = intersectionPoint;
        }
    }

    private Plane GetPlane()
    {
        // The normal and midpoint follow the head each frame, so the plane moves with the
        // character.
        Transform headBone = sceneData.characterData.animationData.bonesMapping.targetBones[8];
        Vector3 normal = (headBone.position - sceneData.mainCamera.transform.position).normalized;
        Vector3 position = 0.5f * (headBone.position + sceneData.mainCamera.transform.position);
        return new Plane(normal, position);
    }
}
