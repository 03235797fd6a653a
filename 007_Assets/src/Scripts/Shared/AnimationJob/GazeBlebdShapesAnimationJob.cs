/*
 * Drives eye gaze from eye-look blend shapes. Each frame it reads the four look weights per eye
 * and turns them into world gaze targets. For random timed spans it may replace those targets with
 * the camera direction. It eases the right eye toward its target and gives the left eye a parallel
 * gaze, then rotates both eye bones. Finally it converts the eased gaze back into blend shape
 * weights and writes them to the stream. Gaze state lives in a NativeReference that is read at the
 * start of each frame and written back at the end; GazeBlendShapesJobUtil binds the handles and
 * builds the per-eye data.
 */
using UnityEngine;
using UnityEngine.Animations;
using Unity.Burst;
using Unity.Mathematics;
using Unity.Collections;

[BurstCompile]
public struct GazeBlendShapesAnimationJob : IAnimationJob {
    /// <summary>
    /// Blend shape properties bound by GazeBlendShapesJobUtil.BindEyeBlendShape; stream values use
    /// a 0..100 scale.
    /// </summary>
    [NoAlias] public PropertyStreamHandle eyeLookDownLeft;
    [NoAlias] public PropertyStreamHandle eyeLookInLeft;
    [NoAlias] public PropertyStreamHandle eyeLookOutLeft;
    [NoAlias] public PropertyStreamHandle eyeLookUpLeft;
    [NoAlias] public PropertyStreamHandle eyeLookDownRight;
    [NoAlias] public PropertyStreamHandle eyeLookInRight;
    [NoAlias] public PropertyStreamHandle eyeLookOutRight;
    [NoAlias] public PropertyStreamHandle eyeLookUpRight;

    [NoAlias] public GazeEyeJobData leftEye;
    [NoAlias] public GazeEyeJobData rightEye;

    [NoAlias] public TransformSceneHandle cameraHandle;

    /// <summary>
    /// Cone half-angle in degrees: camera looking is allowed only when the camera lies within it of
    /// the animated gaze direction.
    /// </summary>
    [NoAlias] public float toCameraAngle;
    /// <summary>
    /// Rate for the exponential easing of the right eye's current gaze toward its target.
    /// </summary>
    [NoAlias] public float decay;
    /// <summary>
    /// Min/max seconds for a camera look, and for the break after one, each drawn at random.
    /// </summary>
    [NoAlias] public float minGazeToCameraDuration;
    [NoAlias] public float maxGazeToCameraDuration;
    [NoAlias] public float minBreakDuration;
    [NoAlias] public float maxBreakDuration;
    /// <summary>
    /// Distance from eye or pivot at which gaze target points are placed.
    /// </summary>
    [NoAlias] public float gazeDistance;

    [NoAlias, ReadOnly] public NativeReference<bool> enabled;
    [NoAlias, ReadOnly] public NativeReference<float> currentTime;
    /// <summary>
    /// Persists targets, current gaze points and camera timers between frames.
    /// </summary>
    [NoAlias] public NativeReference<BlendShapesGazeJobState> gazeState;
    [NoAlias, ReadOnly] public NativeReference<bool> canLookAtCamera;

    /// <summary>
    /// Seeded from the current time on the first processed frame.
    /// </summary>
    Unity.Mathematics.Random random;
    private bool stateInited;

    public void ProcessRootMotion(AnimationStream stream) {
    }

    public void ProcessAnimation(AnimationStream stream) {
        // When disabled, neither the eyes nor the blend shapes are touched, so the animated values
        // pass through.
        if (!enabled.Value) {
            return;
        }

        var state = gazeState.Value;
        var time = currentTime.Value;
        var dt = stream.deltaTime;
        // Animated weights on the 0..100 scale; they define this frame's target gaze before any
        // camera override.
        float eyeLookDownLeftWeight = eyeLookDownLeft.GetFloat(stream);
        float eyeLookInLeftWeight = eyeLookInLeft.GetFloat(stream);
        float eyeLookOutLeftWeight = eyeLookOutLeft.GetFloat(stream);
        float eyeLookUpLeftWeight = eyeLookUpLeft.GetFloat(stream);
        float eyeLookDownRightWeight = eyeLookDownRight.GetFloat(stream);
        float eyeLookInRightWeight = eyeLookInRight.GetFloat(stream);
        float eyeLookOutRightWeight = eyeLookOutRight.GetFloat(stream);
        float eyeLookUpRightWeight = eyeLookUpRight.GetFloat(stream);

        state.leftTargetGazePos = GetGazePosFromBlendShapes(stream, leftEye, eyeLookInLeftWeight, eyeLookOutLeftWeight, eyeLookUpLeftWeight, eyeLookDownLeftWeight);
        state.rightTargetGazePos = GetGazePosFromBlendShapes(stream, rightEye, eyeLookInRightWeight, eyeLookOutRightWeight, eyeLookUpRightWeight, eyeLookDownRightWeight);


        if (!stateInited) {
            // A seed of zero is not accepted by Unity.Mathematics.Random, so the time is taken in
            // milliseconds plus one, and a wrap to zero is forced to 1. For example, time 2.5 s
            // gives seed 2501.
            var timeSeed = (uint)(currentTime.Value * 1000 + 1);
            if (timeSeed == 0) {
                timeSeed = 1;
            }
            random = new Unity.Mathematics.Random(timeSeed);
            // On the first frame the current gaze snaps to the target, so easing does not start
            // from a zero position.
            state.leftCurrentGazePos = state.leftTargetGazePos;
            state.rightCurrentGazePos = state.rightTargetGazePos;
            stateInited = true;
        }

        // The camera override runs before easing, so the eyes ease toward whichever target it
        // leaves.
        TryLookAtCamera(stream, time, ref state);

        UpdateCurrentGazePosesAndRotateEyes(stream, dt, ref state);


        float leftDownWeight;
        float leftInWeight;
        float leftOutWeight;
        float leftUpWeight;
        // Turns the eased gaze back into weights, so the blend shapes match the rotated eye bones.
        GetBlendShapesByGazePos(stream, leftEye, state.leftCurrentGazePos, out leftDownWeight, out leftInWeight, out leftOutWeight, out leftUpWeight);

        float rightDownWeight;
        float rightInWeight;
        float rightOutWeight;
        float rightUpWeight;
        GetBlendShapesByGazePos(stream, rightEye, state.rightCurrentGazePos, out rightDownWeight, out rightInWeight, out rightOutWeight, out rightUpWeight);

        // GetWeight yields 0..1, so each value is scaled back to the 0..100 stream scale.
        eyeLookDownLeft.SetFloat(stream, leftDownWeight * 100);
        eyeLookInLeft.SetFloat(stream, leftInWeight * 100);
        eyeLookOutLeft.SetFloat(stream, leftOutWeight * 100);
        eyeLookUpLeft.SetFloat(stream, leftUpWeight * 100);
        eyeLookDownRight.SetFloat(stream, rightDownWeight * 100);
        eyeLookInRight.SetFloat(stream, rightInWeight * 100);
        eyeLookOutRight.SetFloat(stream, rightOutWeight * 100);
        eyeLookUpRight.SetFloat(stream, rightUpWeight * 100);

        gazeState.Value = state;
    }

    /// <summary>
    /// Each weight, divided by 100, scales the vector from the average offset to that direction's
    /// extreme offset, and the four vectors are summed. For example, in = 50 and up = 100 give avg
    /// + 0.5·(in−avg) + (up−avg). The point is then pushed to gazeDistance from the eye's local
    /// position, moved to world space through the eye parent, and adjusted for a rotation pivot.
    /// </summary>
    float3 GetGazePosFromBlendShapes(
        AnimationStream stream,
        GazeEyeJobData eyeData,
        float inWeight,
        float outWeight,
        float upWeight,
        float downWeight) {
        var gazeOffset = eyeData.gazeOffsetAverage;
        // blendshape中心对应的坐标

        float3 offset = float3.zero;
        {
            var gazePosIn = eyeData.gazeOffsetIn;
            // lerp from zero is just the vector scaled by the 0..1 weight.
            offset += math.lerp(float3.zero, gazePosIn - gazeOffset, inWeight * .01f);

        }
        {
            var gazePosOut = eyeData.gazeOffsetOut;
            offset += math.lerp(float3.zero, gazePosOut - gazeOffset, outWeight * .01f);
        }
        {
            var gazePosUp = eyeData.gazeOffsetUp;
            offset += math.lerp(float3.zero, gazePosUp - gazeOffset, upWeight * .01f);
        }
        {
            var gazePosDown = eyeData.gazeOffsetDown;
            offset += math.lerp(float3.zero, gazePosDown - gazeOffset, downWeight * .01f);
        }

        var gazePosAvg = gazeOffset + offset;

        float3 eyeHandlePos = eyeData.eyeHandle.GetLocalPosition(stream);
        // If the summed point equals the eye position, normalizesafe gives zero and the point
        // collapses onto the eye.
        gazePosAvg = eyeHandlePos + math.normalizesafe(gazePosAvg - eyeHandlePos) * gazeDistance;

        // The offsets and the eye's local position are in eye-parent space, so the parent's
        // local-to-world matrix moves the point into world space.
        gazePosAvg = ParentTransformPoint(stream, eyeData, gazePosAvg);

        gazePosAvg = ConvertPointOnForwardDirToGazePos(stream, eyeData, gazePosAvg);
        return gazePosAvg;
    }

    /// <summary>
    /// A two-state timer. While looking, the camera override holds as long as the camera stays in
    /// the cone and time is before endLookAtCameraTime; otherwise a break starts. While not
    /// looking, the override starts once the camera is in the cone and the break has ended. For
    /// example, at time 10 with breaks of 1..3 s, endBreakTime lands between 11 and 13.
    /// </summary>
    private void TryLookAtCamera(AnimationStream stream, float time, ref BlendShapesGazeJobState state) {
        float3 cameraPos = cameraHandle.GetPosition(stream);
        var leftPivotPos = GetGazePivotPosition(stream, leftEye);
        var rightPivotPos = GetGazePivotPosition(stream, rightEye);
        var eyeCenter = (leftPivotPos + rightPivotPos) * .5f; // 眼睛转动的旋转点
        // Measured from the animated targets, so the cone follows where the animation wants to
        // look, not the eased gaze.
        var eyeForward = math.normalizesafe((state.leftTargetGazePos + state.rightTargetGazePos) * .5f - eyeCenter);
        var faceToCamera = math.normalizesafe(cameraPos - eyeCenter);
        // The dot product is clamped because rounding can push it slightly outside [-1, 1], where
        // acos returns NaN.
        float angle = math.degrees(math.acos(math.clamp(math.dot(eyeForward, faceToCamera), -1.0f, 1.0f)));
        bool lookToCamera = canLookAtCamera.Value && angle < toCameraAngle;
        if (state.lookAtCamera) {
            if (lookToCamera && time < state.endLookAtCameraTime) {
                // Both eyes get the same direction from their own pivots, so the lines are
                // parallel rather than meeting at the camera.
                state.leftTargetGazePos = leftPivotPos + gazeDistance * faceToCamera;
                state.rightTargetGazePos = rightPivotPos + gazeDistance * faceToCamera;
            }
            else {
                state.endBreakTime = time + random.NextFloat(minBreakDuration, maxBreakDuration);
                state.lookAtCamera = false;
            }
        }
        else if (lookToCamera && time > state.endBreakTime) {
            state.leftTargetGazePos = leftPivotPos + gazeDistance * faceToCamera;
            state.rightTargetGazePos = rightPivotPos + gazeDistance * faceToCamera;
            state.lookAtCamera = true;
            state.endLookAtCameraTime = time + random.NextFloat(minGazeToCameraDuration, maxGazeToCameraDuration);
        }
    }

    /// <summary>
    /// t = 1 − FastNegexp(decay·dt) is the fraction of the remaining distance covered this frame.
    /// For example, decay 10 and dt 0.02 give x = 0.2, FastNegexp ≈ 0.819 and t ≈ 0.181. With dt =
    /// 0 the gaze does not move.
    /// </summary>
    void UpdateCurrentGazePosesAndRotateEyes(AnimationStream stream, float dt, ref BlendShapesGazeJobState state) {
        // 先计算右眼的注意力目标点
        float t = 1.0f - FastNegexp(decay * dt);
        state.rightCurrentGazePos = math.lerp(state.rightCurrentGazePos, state.rightTargetGazePos, t);

        // 左眼的目标朝向根据右眼算

        // 像Unity默认，看向同一个方向，不根据注视点计算
        var rightPivotPos = GetGazePivotPosition(stream, rightEye);
        var leftPivotPos = GetGazePivotPosition(stream, leftEye);

        var delta = state.rightCurrentGazePos - rightPivotPos;
        // The left gaze is the right eye's pivot-to-gaze vector placed at the left pivot; the left
        // target only feeds the camera cone test.
        state.leftCurrentGazePos = leftPivotPos + delta;

        RotateEye(stream, leftEye, state.leftCurrentGazePos);
        RotateEye(stream, rightEye, state.rightCurrentGazePos);
    }

    /// <summary>
    /// With a pivot, the gaze point is first remapped onto the eye's own forward line. The world
    /// direction from the eye to that point is moved into parent space, and a look rotation is
    /// built around it with the rest-pose up. Multiplying by the inverse of the forward/up look
    /// rotation makes the eye's configured local forward axis, not +Z, point along the result.
    /// </summary>
    static void RotateEye(AnimationStream stream, GazeEyeJobData eyeData, float3 gazePos) {
        if (eyeData.hasRotationPivot) {
            // 根据新的眼睛转动点，以及正前方的位置，算出视线合理的注视点
            gazePos = ConvertGazePosToPointOnForwardDir(stream, eyeData, gazePos);
        }

        float3 eyePos = eyeData.eyeHandle.GetPosition(stream);
        var dir = math.normalizesafe(gazePos - eyePos);
        quaternion currentRotation = eyeData.eyeHandle.GetRotation(stream);
        quaternion currentLocalRotation = eyeData.eyeHandle.GetLocalRotation(stream);
        // currentRotation·inverse(localRotation) is the parent's world rotation; its inverse
        // carries the world direction into parent space.
        float3 resultLocalForward = math.mul(math.inverse(math.mul(currentRotation, math.inverse(currentLocalRotation))), dir);

        var forwardRotation = quaternion.LookRotation(eyeData.forwardDirLocalSpace, eyeData.upDirLocalSpace);

        // Up hint is the configured up axis under the origin local rotation, so roll follows the
        // rest pose, not the animated pose.
        float3 inPlaneUp = math.mul(eyeData.originLocalRotation, eyeData.upDirLocalSpace);
        var resultRotation = math.mul(quaternion.LookRotation(resultLocalForward, inPlaneUp), math.inverse(forwardRotation));

        eyeData.eyeHandle.SetLocalRotation(stream, resultRotation);
    }

    static float3 GetGazePivotPosition(AnimationStream stream, GazeEyeJobData eyeData) {
        // Without a valid pivot, the eye itself is the pivot.
        return eyeData.hasRotationPivot ? eyeData.rotationPivotHandle.GetPosition(stream) : eyeData.eyeHandle.GetPosition(stream);
    }

    static float3 ParentTransformPoint(AnimationStream stream, GazeEyeJobData eyeData, float3 localPoint) {
        return math.mul(eyeData.eyeParentHandle.GetLocalToWorldMatrix(stream), new float4(localPoint, 1.0f)).xyz;
    }

    static float3 ParentInverseTransformPoint(AnimationStream stream, GazeEyeJobData eyeData, float3 worldPoint) {
        // Inverse of ParentTransformPoint: world point into eye-parent space.
        return math.mul(math.inverse(eyeData.eyeParentHandle.GetLocalToWorldMatrix(stream)), new float4(worldPoint, 1.0f)).xyz;
    }

    /// <summary>
    /// Takes a point on a ray from the eye and finds the pupil position at originEyeToPupilDistance
    /// along that ray. It then returns the point at the same distance along the line from the
    /// rotation pivot through that pupil. This maps an eye-centred aim onto a pivot-centred gaze.
    /// </summary>
    static float3 ConvertPointOnForwardDirToGazePos(AnimationStream stream, GazeEyeJobData eyeData, float3 pointWorld) {
        if (!eyeData.hasRotationPivot) {
            // 没有眼睛转动点，不需要进行转换
            return pointWorld;
        }

        float3 eyePos = eyeData.eyeHandle.GetPosition(stream);
        var eyeToPoint = pointWorld - eyePos;
        float distance = math.length(eyeToPoint);

        // 先根据虹膜位置，转换成视线方向
        float3 pupillPosLook = eyePos + math.normalizesafe(eyeToPoint) * eyeData.originEyeToPupilDistance;
        // 眼球转动点到视线方向，并不是从眼球转动点指向眼睛
        float3 pivotPos = eyeData.rotationPivotHandle.GetPosition(stream);
        var pivotToEye = math.normalizesafe(pupillPosLook - pivotPos);
        return pupillPosLook + distance * pivotToEye;
    }

    /// <summary>
    /// Opposite direction to ConvertPointOnForwardDirToGazePos. The pupil is placed
    /// originPivotToPupilDistance from the pivot toward the gaze, and the result is the point at
    /// the original pivot distance along the eye-to-pupil direction.
    /// </summary>
    static float3 ConvertGazePosToPointOnForwardDir(AnimationStream stream, GazeEyeJobData eyeData, float3 gazePos) {
        if (!eyeData.hasRotationPivot) {
            // 没有眼睛转动点，不需要进行转换
            return gazePos;
        }

        float3 pivotPos = eyeData.rotationPivotHandle.GetPosition(stream);
        float3 eyePos = eyeData.eyeHandle.GetPosition(stream);

        var pivotToPoint = gazePos - pivotPos;
        var distance = math.length(pivotToPoint);
        // 视线差不多方向，转动点偏移指定距离
        var pupillPosLook = pivotPos + math.normalizesafe(pivotToPoint) * eyeData.originPivotToPupilDistance;

        // 转换成眼睛转动点指向的方向
        var forwardPos = math.normalizesafe(pupillPosLook - eyePos);
        return eyePos + distance * forwardPos;
    }

    /// <summary>
    /// Gaze is mapped onto the eye's forward line and into eye-parent space, the frame in which the
    /// offsets are stored, and then scored against each direction.
    /// </summary>
    static void GetBlendShapesByGazePos(AnimationStream stream, GazeEyeJobData eyeData, float3 gazePos,
        out float downWeight, out float inWeight, out float outWeight, out float upWeight) {
        gazePos = ConvertGazePosToPointOnForwardDir(stream, eyeData, gazePos);
        gazePos = ParentInverseTransformPoint(stream, eyeData, gazePos);
        // blendshape中心对应的坐标
        var gazeOffset = eyeData.gazeOffsetAverage;

        downWeight = GetWeight(gazePos, gazeOffset, eyeData.gazeOffsetDown);
        inWeight = GetWeight(gazePos, gazeOffset, eyeData.gazeOffsetIn);
        outWeight = GetWeight(gazePos, gazeOffset, eyeData.gazeOffsetOut);
        upWeight = GetWeight(gazePos, gazeOffset, eyeData.gazeOffsetUp);
    }

    /// <summary>
    /// Projects the gaze point onto the plane through the parent origin spanned by avg and offset.
    /// It returns the signed angle from avg to that projection divided by the angle from avg to
    /// offset, clamped to 0..1. For example, offset 20° from avg and gaze 10° toward it gives 0.5;
    /// gaze on the far side gives a negative ratio and so 0.
    /// </summary>
    static float GetWeight(float3 gazePos, float3 avg, float3 offset) {
        var crossOffsetWithAvg = math.cross(avg, offset);
        var crossOffsetWithAvgSqrt = math.dot(crossOffsetWithAvg, crossOffsetWithAvg);
        float3 projectedPos = gazePos - math.dot(gazePos, crossOffsetWithAvg) / crossOffsetWithAvgSqrt * crossOffsetWithAvg;
        var offsetAngle = SignedAngle(avg, offset, crossOffsetWithAvg);
        var angle = SignedAngle(avg, projectedPos, crossOffsetWithAvg);
        return math.clamp(angle / offsetAngle, 0.0f, 1.0f);
    }

    /// <summary>
    /// Unsigned angle from acos of the normalized dot, given the sign of axis·cross(from, to).
    /// </summary>
    static float SignedAngle(float3 from, float3 to, float3 axis) {
        var fromNormalized = math.normalizesafe(from);
        var toNormalized = math.normalizesafe(to);
        var angle = math.acos(math.clamp(math.dot(fromNormalized, toNormalized), -1f, 1f));
        var sign = math.sign(math.dot(axis, math.cross(from, to)));
        return math.degrees(angle) * sign;
    }

    /// <summary>
    /// Rational approximation of exp(−x) for x ≥ 0: x = 0 gives 1, and x = 1 gives 1/2.715 ≈ 0.368.
    /// </summary>
    static float FastNegexp(float x) {
        return 1.0f / (1.0f + x + 0.48f * x * x + 0.235f * x * x * x);
    }
}

public static class GazeBlendShapesJobUtil {
    /// <summary>
    /// Looks up the blend shape name by index and binds it as the "blendShape.&lt;name&gt;"
    /// property of the face's SkinnedMeshRenderer.
    /// </summary>
    public static PropertyStreamHandle BindEyeBlendShape(Animator animator, SkinnedMeshRenderer face, Mesh mesh, int blendShapeIndex) {
        string eyeLookDownLeftName = mesh.GetBlendShapeName(blendShapeIndex);
        return animator.BindStreamProperty(face.transform, typeof(SkinnedMeshRenderer), "blendShape." + eyeLookDownLeftName);
    }

    /// <summary>
    /// Copies the eye's directions and distances and binds its stream handles. Without a valid
    /// pivot, rotationPivotHandle is bound to the eye itself, and hasRotationPivot = false keeps
    /// the pivot paths from using it. Offsets are copied as given, in eye-parent space.
    /// </summary>
    public static GazeEyeJobData CreateGazeEyeJobData(Animator animator, Eye eye, BlendShapesGazeOffsets offsets) {
        return new GazeEyeJobData {
            forwardDirLocalSpace = eye.forwardDirLocalSpace,
            upDirLocalSpace = eye.upDirLocalSpace,
            originLocalRotation = eye.originLocalRotation,
            originPivotToPupilDistance = eye.originPivotToPupilDistance,
            originEyeToPupilDistance = eye.originEyeToPupilDistance,
            hasRotationPivot = eye.HasValidRotationPivot,
            rotationPivotHandle = eye.HasValidRotationPivot ? animator.BindStreamTransform(eye.rotationPivot) : animator.BindStreamTransform(eye.eye),

            gazeOffsetIn = offsets.inOffset,
            gazeOffsetOut = offsets.outOffset,
            gazeOffsetUp = offsets.upOffset,
            gazeOffsetDown = offsets.downOffset,
            gazeOffsetAverage = offsets.average,
            eyeHandle = animator.BindStreamTransform(eye.eye),
            eyeParentHandle = animator.BindStreamTransform(eye.eye.parent),
        };
    }
}
