/*
 * Provides static helpers for flat float frame buffers, mirroring transforms and exponential
 * damping. Vectors are packed as xyz and quaternions as xyzw in consecutive floats, with four
 * floats per bone in rotation frames. The ChangeBasis methods conjugate a TRS matrix by a diagonal
 * sign-flip matrix, mirroring it across the Z or X axis. The damping helpers turn a half-life into
 * a decay rate, then use a polynomial approximation of e^-x to produce a per-frame lerp factor.
 */
using UnityEngine;
using Unity.Collections;

public static class AnimationUtil
{
    /// <summary>
    /// Each matrix negates a single axis and is its own inverse, so M * T * M expresses T in the
    /// mirrored basis.
    /// </summary>
    private static readonly Matrix4x4 CHANGE_BASIS_Z_MATRIX = new(
        new Vector4(1f, 0f, 0f, 0f),
        new Vector4(0f, 1f, 0f, 0f),
        new Vector4(0f, 0f, -1f, 0f),
        new Vector4(0f, 0f, 0f, 1f)
    );
    private static readonly Matrix4x4 CHANGE_BASIS_X_MATRIX = new(
        new Vector4(-1f, 0f, 0f, 0f),
        new Vector4(0f, 1f, 0f, 0f),
        new Vector4(0f, 0f, 1f, 0f),
        new Vector4(0f, 0f, 0f, 1f)
    );

    public static void ChangeBasisZ(Vector3 localPosition, out Vector3 newPosition)
    {
        Matrix4x4 localPositionMatrix = Matrix4x4.TRS(localPosition, Quaternion.identity, Vector3.one);
        // Translation maps through the flip: position (1, 2, 3) becomes (1, 2, -3).
        localPositionMatrix = CHANGE_BASIS_Z_MATRIX * localPositionMatrix * CHANGE_BASIS_Z_MATRIX;
        newPosition = localPositionMatrix.GetPosition();
    }

    public static void ChangeBasisZ(Quaternion localRotation, out Quaternion newRotation)
    {
        Matrix4x4 localRotationMatrix = Matrix4x4.TRS(Vector3.zero, localRotation, Vector3.one);
        // The two reflections cancel each other's determinant, so the result is still a proper
        // rotation that .rotation can extract.
        localRotationMatrix = CHANGE_BASIS_Z_MATRIX * localRotationMatrix * CHANGE_BASIS_Z_MATRIX;
        newRotation = localRotationMatrix.rotation;
    }

    public static void ChangeBasisZ(Vector3 localPosition, Quaternion localRotation, out Vector3 newPosition, out Quaternion newRotation)
    {
        Matrix4x4 localPositionMatrix = Matrix4x4.TRS(localPosition, localRotation, Vector3.one);
        localPositionMatrix = CHANGE_BASIS_Z_MATRIX * localPositionMatrix * CHANGE_BASIS_Z_MATRIX;
        newPosition = localPositionMatrix.GetPosition();
        newRotation = localPositionMatrix.rotation;
    }

    public static void ChangeBasisX(Vector3 localPosition, out Vector3 newPosition)
    {
        Matrix4x4 localPositionMatrix = Matrix4x4.TRS(localPosition, Quaternion.identity, Vector3.one);
        // Position (1, 2, 3) becomes (-1, 2, 3).
        localPositionMatrix = CHANGE_BASIS_X_MATRIX * localPositionMatrix * CHANGE_BASIS_X_MATRIX;
        newPosition = localPositionMatrix.GetPosition();
    }

    public static void ChangeBasisX(Quaternion localRotation, out Quaternion newRotation)
    {
        Matrix4x4 localRotationMatrix = Matrix4x4.TRS(Vector3.zero, localRotation, Vector3.one);
        localRotationMatrix = CHANGE_BASIS_X_MATRIX * localRotationMatrix * CHANGE_BASIS_X_MATRIX;
        newRotation = localRotationMatrix.rotation;
    }

    public static void ChangeBasisX(Vector3 localPosition, Quaternion localRotation, out Vector3 newPosition, out Quaternion newRotation)
    {
        Matrix4x4 localPositionMatrix = Matrix4x4.TRS(localPosition, localRotation, Vector3.one);
        localPositionMatrix = CHANGE_BASIS_X_MATRIX * localPositionMatrix * CHANGE_BASIS_X_MATRIX;
        newPosition = localPositionMatrix.GetPosition();
        newRotation = localPositionMatrix.rotation;
    }

    /// <summary>
    /// Reads index, index+1 and index+2. The caller must keep index+2 within the array.
    /// </summary>
    public static Vector3 ReadVector3(NativeArray<float> frame, int index)
    {
        return new(
        frame[index],
        frame[index+1],
        frame[index+2]
        );
    }

    public static Quaternion ReadQuaternion(NativeArray<float> frame, int index)
    {
         return new(
        frame[index],
        frame[index+1],
        frame[index+2],
        frame[index+3]
        );
    }

    public static void WriteVector3(NativeArray<float> frame, int index, Vector3 vector3)
    {
        frame[index] = vector3.x;
        frame[index+1] = vector3.y;
        frame[index+2] = vector3.z;
    }

    public static void WriteQuaternion(NativeArray<float> frame, int index, Quaternion quat)
    {
        frame[index] = quat.x;
        frame[index+1] = quat.y;
        frame[index+2] = quat.z;
        frame[index+3] = quat.w;
    }

    public static Quaternion ReadRotation(NativeArray<float> frameRotations, int boneIndex)
    {
        // Bone 3, for example, occupies floats 12 to 15.
        int index = boneIndex * 4;
        return ReadQuaternion(frameRotations,index);
    }

    public static void WriteRotation(NativeArray<float> frameRotations, int boneIndex, Quaternion quat)
    {
        WriteQuaternion(frameRotations,boneIndex * 4, quat);
    }

    /// <summary>
    /// NativeArray.CopyFrom requires equal lengths, so frame must be exactly frameLen long.
    /// </summary>
    public static void ReadFrame(int startIndex, int frameLen, NativeArray<float> source, NativeArray<float> frame)
    {
        frame.CopyFrom(source.GetSubArray(startIndex, frameLen));
    }

    /// <summary>
    /// Copies element by element, so frame may be longer than frameLen, but dest must have room up
    /// to startIndex + frameLen - 1.
    /// </summary>
    public static void WriteFrame(int startIndex, int frameLen, NativeArray<float> dest, NativeArray<float> frame)
    {
        for (int i = 0; i < frameLen; i++)
        {
            dest[startIndex + i] = frame[i];
        }
    }

    /// <summary>
    /// Returns 3 whatever bonesCount is, because a position frame holds a single Vector3.
    /// </summary>
    public static int GetPositionsFrameLength(int bonesCount)
    {
        return 3;
    }

    public static int GetRotationsFrameLength(int bonesCount)
    {
        return bonesCount * 4;
    }

    /// <summary>
    /// Approximates e^-x for x &gt;= 0. At x = 0 it returns 1, and at x = 1 it gives 1/2.715 ≈
    /// 0.368, against e^-1 ≈ 0.368.
    /// </summary>
    public static float FastNegexp(float x)
    {
        return 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
    }

    /// <summary>
    /// The half-life is clamped to eps to avoid dividing by zero. For example, a half-life of 0.1
    /// gives 27.73.
    /// </summary>
    public static float HalflifeToDamping(float halflife, float eps = 1e-5f)
    {
        var hl = Mathf.Max(halflife, eps);
        return (4f * 0.69314718056f) / hl; // = 2.77258872224 / hl
    }

    /// <summary>
    /// Uses the frame's Time.deltaTime. The overload below takes an explicit dt, for callers such
    /// as jobs that have their own delta.
    /// </summary>
    public static float GetInterpolationFactor(float decay)
    {
        return 1f - FastNegexp(decay * Time.deltaTime);
    }

    /// <summary>
    /// With decay 12 and dt 1/60, x = 0.2, FastNegexp ≈ 0.819, and the factor is ≈ 0.181.
    /// </summary>
    public static float GetInterpolationFactor(float decay, float dt)
    {
        return 1f - FastNegexp(decay * dt);
    }
}
