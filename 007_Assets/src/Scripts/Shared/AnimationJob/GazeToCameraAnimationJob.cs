/*
 * Each frame, turns the left and right eye bones so their configured local forward axes point at
 * world gaze positions that other code writes into the two NativeReferences.
 */
using UnityEngine;
using UnityEngine.Animations;
using Unity.Burst;
using Unity.Collections;

[BurstCompile]
public struct GazeToCameraAnimationJob : IAnimationJob {
    [NoAlias] public TransformStreamHandle left;
    [NoAlias] public TransformStreamHandle right;

    [NoAlias] public Vector3 leftForwardDirLocalSpace;
    [NoAlias] public Vector3 rightForwardDirLocalSpace;


    // 需要Read，MonoBehaviour中设置Handle时要告诉Unity是写
    [NoAlias] public NativeReference<Vector3> rightGazePos;
    [NoAlias] public NativeReference<Vector3> leftGazePos;


    public void ProcessAnimation(AnimationStream stream) {
        RotateEye(stream, left, leftGazePos.Value, leftForwardDirLocalSpace);
        RotateEye(stream, right, rightGazePos.Value, rightForwardDirLocalSpace);
    }

    public void ProcessRootMotion(AnimationStream stream) {
        // NOOP
    }


    /// <summary>
    /// The world direction becomes a Vector4 with w = 0, so the matrices rotate it without
    /// translating it. It goes into the eye's local space and then into parent space. Undoing the
    /// current local rotation brings it back into eye space, where FromToRotation from the forward
    /// axis is appended to the current local rotation.
    /// </summary>
    private void RotateEye(AnimationStream stream, TransformStreamHandle eye, Vector3 gazePos, Vector3 forwardDirLocalSpace) {
        Vector3 pos = eye.GetPosition(stream);
        Vector3 dir = (gazePos - pos);
        // If the gaze position equals the eye position, Normalize yields zero.
        dir.Normalize();

        // 转换为average space内的朝向
        dir = eye.GetLocalToWorldMatrix(stream).inverse * (Vector4)dir;
        dir = eye.GetLocalToParentMatrix(stream) * (Vector4)dir;

        {
            var currentLocalRotation = eye.GetLocalRotation(stream);
            dir = Quaternion.Inverse(currentLocalRotation) * dir;
            var rotation = Quaternion.FromToRotation(forwardDirLocalSpace, dir);
            eye.SetLocalRotation(stream, currentLocalRotation * rotation);
        }
    }
}
