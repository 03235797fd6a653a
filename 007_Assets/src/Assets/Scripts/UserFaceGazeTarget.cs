/*
 * Each frame places a point 4 units from the face tracker camera toward the user's face and moves
 * gazeTarget toward it by an interpolation factor.
 */
using Unity.Mathematics;
using UnityEngine;

public class UserFaceGazeTarget : MonoBehaviour
{
    public UserFace userFace;

    public Transform gazeTarget;

    public SceneData sceneData;

    private Vector3 gazeTargetPos;

    void Start()
    {
        gazeTargetPos = sceneData.mainCamera.transform.position;
    }

    void Update()
    {
        var userFacePosition = userFace.UserFacePosition;
        var faceTrackerCameraPosition = userFace.FaceTrackerCameraPosition;

        // Same as camera + (face − camera).normalized * 4, so a face 2 units ahead gives a target
        // past the face.
        gazeTargetPos = faceTrackerCameraPosition - (faceTrackerCameraPosition - userFacePosition).normalized * 4;

        float t = AnimationUtil.GetInterpolationFactor(12);

        gazeTarget.position = Vector3.Lerp(gazeTarget.position, gazeTargetPos, t);
    }
}
