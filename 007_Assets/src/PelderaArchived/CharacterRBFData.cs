/*
 * Translates between a flat rotation array holding four quaternion floats per bone and an RBF
 * feature point, and stores a solved RBF asset with its options and point type. GetPoint and
 * GetPointJob read each listed bone with ReadLocal and flip its sign toward qRef. WriteBoneToPoint
 * then stores it as four raw floats or as a three-float log vector relative to qRef. SetPointJob
 * runs the same path backwards and overwrites those bones in the rotation array. Block k of the
 * point belongs to pointBones[k], so encoding and decoding must use the same bone list, point type
 * and qRef.
 */
using System;
using Unity.Collections;
using UnityEngine;

[CreateAssetMenu(fileName = "CharacterRBFData", menuName = "Peldera/CharacterRBFData", order = 1)]
public class CharacterRBFData : ScriptableObject
{
    public int lastSolveHash;
    public RBFData rbfData;
    /// <summary>
    /// RBFOptions is a struct, so each new asset holds its own copy of the default, and editing it
    /// leaves DEFAULT unchanged.
    /// </summary>
    public RBFOptions options = RBFOptions.DEFAULT;

    public CharacterRBFPointType pointType;

    // 可动画骨骼在 rotations 平铺数组中的索引.
    // null/empty 表示沿用 DefaultPointBones.Arms 旧布局
    public int[] pointBones;

    public int[] GetPointBones()
    {
        return (pointBones == null || pointBones.Length == 0) ? DefaultPointBones.Arms : pointBones;
    }

    public static int FloatsPerBone(CharacterRBFPointType pointType)
    {
        // Only the two declared enum values map to a size; any other stored value, such as 1,
        // throws.
        return pointType switch
        {
            CharacterRBFPointType.RAW_LOCAL_SPACE => 4, // 每骨 1 个归一化旋转四元数(sign-normalize 消除歧义)
            CharacterRBFPointType.ENCODE_TO_3D => 3,    // 每骨 1 个切平面 log 向量(quaternion-vector)
            _ => throw new ArgumentOutOfRangeException(nameof(pointType), pointType, null)
        };
    }

    public static int PointDimension(CharacterRBFPointType pointType, int boneCount)
    {
        // Example: the six default arm bones give 6 * 4 = 24 floats for RAW_LOCAL_SPACE and 6 * 3
        // = 18 for ENCODE_TO_3D.
        return boneCount * FloatsPerBone(pointType);
    }

    public static double[] ToDoubleArray(NativeArray<float> point)
    {
        var result = new double[point.Length];
        for (var i = 0; i < point.Length; i++) result[i] = point[i];
        return result;
    }

    // frameOffset 默认 0: 读取 frame0, 即回退旧行为
    public static NativeArray<float> GetPoint(CharacterRBFPointType pointType, float[] rotations, int[] pointBones, Quaternion qRef, int frameOffset = 0)
    {
        // The temporary copies of rotations and bones are disposed here, but the returned point
        // stays allocated and the caller owns its disposal.
        var rot = new NativeArray<float>(rotations, Allocator.TempJob);
        var bones = new NativeArray<int>(pointBones, Allocator.TempJob);
        var p = GetPointJob(pointType, rot, bones, qRef, frameOffset);
        rot.Dispose();
        bones.Dispose();
        return p;
    }

    public static NativeArray<float> GetPoint(CharacterRBFPointType pointType, float[] rotations, Quaternion qRef,
        int frameOffset = 0)
        => GetPoint(pointType, rotations, DefaultPointBones.Arms, qRef, frameOffset);

    // 直接操作 NativeArray
    // frameOffset 默认 0: 读取 frame0, 即回退旧行为
    public static NativeArray<float> GetPointJob(CharacterRBFPointType pointType, NativeArray<float> rotations,
        NativeArray<int> pointBones, Quaternion qRef, int frameOffset = 0)
    {
        var floatsPerBone = FloatsPerBone(pointType);
        // Skipping the zero-fill is enough because the loop writes every slot: block k covers k *
        // floatsPerBone up to the start of the next block.
        var point = new NativeArray<float>(pointBones.Length * floatsPerBone, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
        for (var k = 0; k < pointBones.Length; k++)
        {
            // Flipping toward qRef first matters for ENCODE_TO_3D: for a unit qRef, the w of
            // Inverse(qRef) * q equals Dot(qRef, q), so a non-negative dot keeps the relative
            // angle at most 180 degrees in Log.
            var local = ReadLocal(rotations, pointBones[k], frameOffset, qRef);
            WriteBoneToPoint(point, k * floatsPerBone, local, qRef, pointType);
        }
        return point;
    }

    // frameOffset 默认 0: 读取 frame0, 即回退旧行为
    public static NativeArray<float> GetPointJob(CharacterRBFPointType pointType, NativeArray<float> rotations,
        NativeArray<int> pointBones, int frameOffset = 0)
        => GetPointJob(pointType, rotations, pointBones, Quaternion.identity, frameOffset);

    // frameOffset 默认 0: 写入/解码 frame0, 即回退旧行为
    public static void SetPointJob(CharacterRBFPointType pointType, NativeArray<float> rotations,
        NativeArray<int> pointBones, NativeArray<float> point, Quaternion qRef, int frameOffset = 0)
    {
        var floatsPerBone = FloatsPerBone(pointType);
        for (var k = 0; k < pointBones.Length; k++)
        {
            // The point may hold RBF output, so each raw quaternion is renormalized and each
            // encoded vector is decoded back to a rotation before it is written.
            var local = ReadBoneFromPoint(point, k * floatsPerBone, qRef, pointType);
            WriteLocal(rotations, pointBones[k], frameOffset, local);
        }
    }

    // frameOffset 默认 0: 写入/解码 frame0, 即回退旧行为
    public static void SetPointJob(CharacterRBFPointType pointType, NativeArray<float> rotations,
        NativeArray<int> pointBones, NativeArray<float> point, int frameOffset = 0)
        => SetPointJob(pointType, rotations, pointBones, point, Quaternion.identity, frameOffset);

    public static void SetPointJob(CharacterRBFPointType pointType, NativeArray<float> rotations,
        NativeArray<float> point, int frameOffset = 0)
    {
        // Same as the overload above, using the legacy arm bones and the identity reference; the
        // temporary bone list is freed after the write.
        var defaultBones = new NativeArray<int>(DefaultPointBones.Arms, Allocator.TempJob);
        SetPointJob(pointType, rotations, defaultBones, point, Quaternion.identity, frameOffset);
        defaultBones.Dispose();
    }

    // --- 点参数化: 每骨写入 / 读取 ---
    private static void WriteBoneToPoint(NativeArray<float> point, int offset, Quaternion local, Quaternion qRef,
        CharacterRBFPointType pointType)
    {
        switch (pointType)
        {
            case CharacterRBFPointType.RAW_LOCAL_SPACE:
                // ReadLocal has already flipped the sign, so for points read through GetPointJob
                // this leaves the sign unchanged and only renormalizes.
                local = NormalizeAgainstRef(local, qRef);
                point[offset + 0] = local.x;
                point[offset + 1] = local.y;
                point[offset + 2] = local.z;
                point[offset + 3] = local.w;
                return;
            case CharacterRBFPointType.ENCODE_TO_3D:
                var e = RBFUtil.Encode(local, qRef);
                point[offset + 0] = e.x;
                point[offset + 1] = e.y;
                point[offset + 2] = e.z;
                return;
            default:
                throw new ArgumentOutOfRangeException(nameof(pointType), pointType, null);
        }
    }

    private static Quaternion ReadBoneFromPoint(NativeArray<float> point, int offset, Quaternion qRef,
        CharacterRBFPointType pointType)
    {
        switch (pointType)
        {
            case CharacterRBFPointType.RAW_LOCAL_SPACE:
            {
                var q = new Quaternion(point[offset + 0], point[offset + 1], point[offset + 2], point[offset + 3]);
                return NormalizeAgainstRef(q, qRef);
            }
            case CharacterRBFPointType.ENCODE_TO_3D:
                return RBFUtil.Decode(new Vector3(point[offset + 0], point[offset + 1], point[offset + 2]), qRef);
            default:
                throw new ArgumentOutOfRangeException(nameof(pointType), pointType, null);
        }
    }

    private static Quaternion NormalizeAgainstRef(Quaternion q, Quaternion qRef)
    {
        // q and -q describe the same rotation; the flip puts q in qRef's hemisphere. Example: q =
        // (0, 0, 0, -1) with an identity qRef gives dot -1 and becomes (0, 0, 0, 1).
        if (Quaternion.Dot(q, qRef) < 0f)
        {
            q = new Quaternion(-q.x, -q.y, -q.z, -q.w);
        }
        q.Normalize();
        return q;
    }

    // --- 工具: 读/写 rotations（平铺: [骨X_q0, 骨X_q1, 骨X_q2, 骨X_q3] × boneCount）---
    private static void WriteLocal(NativeArray<float> rotations, int boneIdx, int frameOffset, Quaternion q)
    {
        // frameOffset is added in floats, not multiplied by a frame size. Example: bone 11 with
        // frameOffset 0 writes floats 44 to 47.
        var b = boneIdx * 4 + frameOffset;
        rotations[b + 0] = q.x;
        rotations[b + 1] = q.y;
        rotations[b + 2] = q.z;
        rotations[b + 3] = q.w;
    }

    // 读回时显式做 sign-normalize 到 qRef
    private static Quaternion ReadLocal(NativeArray<float> rotations, int boneIdx, int frameOffset, Quaternion qRef)
    {
        var b = boneIdx * 4 + frameOffset;
        var q = new Quaternion(rotations[b + 0], rotations[b + 1], rotations[b + 2], rotations[b + 3]);
        return NormalizeAgainstRef(q, qRef);
    }

    /// <summary>
    /// Only the values 0 and 2 are declared; FloatsPerBone and the per-bone switches throw for any
    /// other.
    /// </summary>
    public enum CharacterRBFPointType
    {
        RAW_LOCAL_SPACE = 0,
        ENCODE_TO_3D = 2
    }
}
