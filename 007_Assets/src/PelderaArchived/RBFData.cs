/*
 * Holds one solved RBF model: serialized sizes, options and bone list, plus a binary asset whose
 * bytes are read as floats. LoadData builds persistent native weights, control points and bone
 * indices from it. IsValid only passes after LoadData, and Destroy frees those buffers. LoadData
 * calls Destroy first, so reloading replaces the previous buffers rather than leaking them.
 */
using System;
using UnityEngine;
using Unity.Collections;

[Serializable]
public class RBFData
{
    public TextAsset data;
    public int pointsDimension;
    public int controlPointsCount;
    public RBFOptions options;

    // pointBones[i] = 第 i 块点(CharacterRBFData.FloatsPerBone 浮点)来自 rotations 中的骨骼索引.
    // null(旧数据)回退 DefaultPointBones.Arms 以读旧资产
    public int[] pointBones;

    [NonSerialized] public NativeArray<float> weights;
    [NonSerialized] public NativeArray<float> controlPoints;
    [NonSerialized] public NativeArray<int> pointBonesNative;

    public void LoadData()
    {
        Destroy();

        var floatArray = data.GetData<float>();
        // The file stores weights first, then control points, each controlPointsCount *
        // pointsDimension floats; example: 10 control points of dimension 18 give 180 floats each.
        var totalSize = controlPointsCount * pointsDimension;

        weights = new NativeArray<float>(totalSize, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
        controlPoints = new NativeArray<float>(totalSize, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);

        weights.CopyFrom(floatArray.GetSubArray(0, totalSize));
        // CopyFrom needs equal lengths, so the asset must hold exactly 2 * totalSize floats or
        // this copy throws.
        controlPoints.CopyFrom(floatArray.GetSubArray(totalSize, floatArray.Length - totalSize));

        var bones = (pointBones == null || pointBones.Length == 0) ? DefaultPointBones.Arms : pointBones;
        pointBonesNative = new NativeArray<int>(bones, Allocator.Persistent);
    }

    public void Destroy()
    {
        // The IsCreated checks let Destroy run before LoadData, or twice, without error.
        if (weights.IsCreated) weights.Dispose();
        if (controlPoints.IsCreated) controlPoints.Dispose();
        if (pointBonesNative.IsCreated) pointBonesNative.Dispose();
    }

    public bool IsValid()
    {
        // These checks only test for empty or missing buffers; they don't compare buffer lengths
        // with controlPointsCount or pointsDimension.
        if (!weights.IsCreated || weights.Length == 0)
        {
            Debug.LogError("RBFData: invalid weights");
            return false;
        }

        if (!controlPoints.IsCreated || controlPoints.Length == 0)
        {
            Debug.LogError("RBFData: invalid controlPoints");
            return false;
        }

        if (pointsDimension <= 0)
        {
            Debug.LogError($"RBFData: invalid pointsDimension {pointsDimension}");
            return false;
        }

        if (!pointBonesNative.IsCreated || pointBonesNative.Length == 0)
        {
            Debug.LogError("RBFData: invalid pointBones (call LoadData first)");
            return false;
        }

        return true;
    }

    public bool IsValid(CharacterRBFData.CharacterRBFPointType pointType)
    {
        if (!IsValid()) return false;

        // Example: six bones with RAW_LOCAL_SPACE expect pointsDimension 24, so an asset solved at
        // 18 fails here.
        var expectedDim = CharacterRBFData.PointDimension(pointType, pointBonesNative.Length);
        if (pointsDimension != expectedDim)
        {
            Debug.LogError(
                $"RBFData: pointsDimension {pointsDimension} does not match " +
                $"pointBones.Length ({pointBonesNative.Length}) * floatsPerBone " +
                $"({CharacterRBFData.FloatsPerBone(pointType)}) = {expectedDim} for {pointType}. " +
                $"The asset needs re-solving.");
            return false;
        }

        return true;
    }
}
