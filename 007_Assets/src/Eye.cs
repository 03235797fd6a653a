/*
 * Models one eye that is rotated to face a world-space gaze point. Init records the rest rotation
 * and, when both pivot and pupil are set, the rest forward and up directions and pupil distances;
 * rotation and conversion read these, so Init must run first. With a pivot, the visible gaze runs
 * from the pivot through the pupil, while rotation aims the eye transform's own forward. The two
 * Convert methods map points between these two lines, and without a pivot they return their input
 * unchanged.
 */
using System;
using UnityEngine;

[Serializable]
public class Eye
{
    public Transform eye;
    public Transform rotationPivot;
    public Transform pupil;
    [Header("Runtime data")]
    [HideInInspector] public Quaternion originLocalRotation;
    [HideInInspector] public Vector3 originPupilPositionWorldSpace;
    public float originPivotToPupilDistance;
    public float originEyeToPupilDistance;
    public Vector3 forwardDirLocalSpace = Vector3.forward;
    public Vector3 upDirLocalSpace = Vector3.up;

    /// <summary>
    /// Without a pivot and pupil, only the rest rotation is captured, and forward and up keep their
    /// serialized values.
    /// </summary>
    public void Init()
    {
        originLocalRotation = eye.localRotation;
        if (HasValidRotationPivot)
        {
            originPupilPositionWorldSpace = pupil.position;
            Vector3 eyeOrigin = eye.position;
            // Forward is the rest direction from the eye origin to the pupil, stored in eye-local
            // space. Up is world up at rest, also in eye-local space.
            forwardDirLocalSpace = eye.InverseTransformDirection((originPupilPositionWorldSpace - eyeOrigin).normalized);
            upDirLocalSpace = eye.InverseTransformDirection(Vector3.up);
            originPivotToPupilDistance = Vector3.Distance(originPupilPositionWorldSpace, rotationPivot.position);
            originEyeToPupilDistance = Vector3.Distance(originPupilPositionWorldSpace, eyeOrigin);
        }
    }

    public bool HasValidRotationPivot => rotationPivot != null && pupil != null;
    public Vector3 GazeDir => HasValidRotationPivot ? (pupil.position - rotationPivot.position).normalized : eye.TransformDirection(forwardDirLocalSpace);
    public Transform GazePivot => HasValidRotationPivot ? rotationPivot : eye;

    public void RotateEye(Vector3 gazePos)
    {
        if (HasValidRotationPivot)
        {
            gazePos = ConvertGazePosToPointOnForwardDir(gazePos);
            RotateEyeByGazePos(gazePos);
        }
        else
        {
            RotateEyeByGazePos(gazePos);
        }
    }

    private void RotateEyeByGazePos(Vector3 gazePos)
    {
        Vector3 GazeDirInWorldSpace = gazePos - eye.position;
        GazeDirInWorldSpace.Normalize();
        RotateEyeByGazeDir(GazeDirInWorldSpace);
    }

    /// <summary>
    /// The rest basis is built from the local forward and up. The target basis looks along the gaze
    /// in parent space, using the rest up. Multiplying by the inverse of the rest basis turns the
    /// eye's local forward onto the gaze. With forward +Z and up +Y the rest basis is identity, so
    /// the result is just LookRotation(gaze, up).
    /// </summary>
    private void RotateEyeByGazeDir(Vector3 gazeDirWorldSpace)
    {
        Vector3 gazeDirLocalSpace = eye.parent.InverseTransformDirection(gazeDirWorldSpace);
        Quaternion originRotation = Quaternion.LookRotation(forwardDirLocalSpace, upDirLocalSpace);
        Vector3 upDir = originLocalRotation * upDirLocalSpace;
        Quaternion newRotation = Quaternion.LookRotation(gazeDirLocalSpace, upDir);

        eye.localRotation = newRotation * Quaternion.Inverse(originRotation);
    }

    /// <summary>
    /// Places a temporary point at the rest eye-to-pupil distance along the line from the eye
    /// toward the input, which is where the pupil would sit. It then continues from that point,
    /// along the pivot-to-pupil direction, by the input's distance from the eye. A point 1 unit
    /// from the eye thus maps to a point 1 unit beyond that temporary pupil point.
    /// </summary>
    public Vector3 ConvertPointOnForwardDirToGazePos(Vector3 pointWorldSpace)
    {
        if (!HasValidRotationPivot) return pointWorldSpace;
        Vector3 forwardOrigin = eye.position;
        Vector3 forwardLine = pointWorldSpace - forwardOrigin;
        float pointDistToGazeOrigin = forwardLine.magnitude;
        Vector3 forwardOriginPointTemp = forwardOrigin + forwardLine.normalized * originEyeToPupilDistance;
        Vector3 pivotToPoint = (forwardOriginPointTemp - rotationPivot.position).normalized;
        Vector3 gazeLine =  forwardOriginPointTemp + pointDistToGazeOrigin * pivotToPoint;
        return gazeLine;
    }
    /// <summary>
    /// This is the opposite mapping. It places a temporary point at the rest pivot-to-pupil
    /// distance from the pivot, then extends from the eye through that point by the input's
    /// distance from the pivot.
    /// </summary>
    public Vector3 ConvertGazePosToPointOnForwardDir(Vector3 gazePos)
    {
        if (!HasValidRotationPivot) return gazePos;
        Vector3 gazeOrigin = rotationPivot.position;
        Vector3 gazeLine = gazePos - gazeOrigin;
        float pointDistToGazeOrigin = gazeLine.magnitude;
        Vector3 gazeOriginPointTemp = gazeOrigin + gazeLine.normalized * originPivotToPupilDistance;
        Vector3 eyePos = eye.position;
        Vector3 pivotToPoint = (gazeOriginPointTemp - eyePos).normalized;
        Vector3 forwardLine =  eyePos + pointDistToGazeOrigin * pivotToPoint;
        return forwardLine;
    }

    /// <summary>
    /// The point GAZE_DISTANCE ahead of the gaze pivot along the current gaze direction.
    /// </summary>
    public Vector3 CurrentGazePos => GazePivot.position + GazeDir * CharacterData.GAZE_DISTANCE;
}
