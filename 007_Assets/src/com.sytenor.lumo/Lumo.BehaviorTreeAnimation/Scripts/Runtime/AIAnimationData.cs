/*
 * Holds body animation as flat position and rotation float arrays plus a frame count. Its builders
 * read baked assets, copy into caller-owned arrays, repeat a single frame, or copy into two static
 * shared lists. The shared lists are created on first use, cleared and refilled by each shared
 * call, and freed only by DisposeShared, so a shared result is valid only until the next such
 * call. Instances built with Copy or the frame-repeat Create own their arrays and must be released
 * with Dispose.
 */
using System;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;

public struct AIAnimationData
{
    /// <summary>
    /// Default arrays and framesCount -1 mark missing animation data.
    /// </summary>
    public static AIAnimationData EMPTY = new(default, default, -1);
    
    public NativeArray<float> positions;
    public NativeArray<float> rotations;
    public int framesCount;
    
    public static NativeList<float> TEMP_POSITIONS;
    public static NativeList<float> TEMP_ROTATIONS;

    public AIAnimationData(NativeArray<float> positions, NativeArray<float> rotations, int framesCount)
    {
        this.positions = positions;
        this.rotations = rotations;
        this.framesCount = framesCount;
    }
    
    public static AIAnimationData Create(BakedAnimation bakedAnimation)
    {
        if (bakedAnimation == null || bakedAnimation.bakedPositions == null || bakedAnimation.bakedRotations == null)
        {
            Debug.LogError("BakedAnimation '" + (bakedAnimation != null ? bakedAnimation.name : "null") + "' is missing bakedPositions/bakedRotations; returning EMPTY.");
            return EMPTY;
        }
        var positions = bakedAnimation.bakedPositions.GetData<float>();
        var rotations = bakedAnimation.bakedRotations.GetData<float>();
        // Frames are counted from positions at 3 floats each, e.g. 900 floats give 300 frames, and
        // rotations are expected to hold the same number of frames.
        var framesCount = positions.Length / CharacterAnimationData.POSITIONS_FRAME_LENGTH;
        return new AIAnimationData(positions, rotations, framesCount);
    }
    
    public static AIAnimationData Copy(AIAnimationData aiAnimationData, Allocator allocator)
    {
        // Copies into new arrays on the given allocator; the caller owns them and must Dispose
        // them.
        var positions = new NativeArray<float>(aiAnimationData.positions, allocator);
        var rotations = new NativeArray<float>(aiAnimationData.rotations, allocator);
        var framesCount = aiAnimationData.framesCount;
        return new AIAnimationData(positions, rotations, framesCount);
    }
    
    public static void DisposeShared()
    {
        if (TEMP_POSITIONS.IsCreated)
            TEMP_POSITIONS.Dispose();
        if (TEMP_ROTATIONS.IsCreated)
            TEMP_ROTATIONS.Dispose();
    }
    
    public static unsafe AIAnimationData CreateOnSharedArrays(float[] positions, float[] rotations, int frameCount, int positionFrameLength, int rotationFrameLength)
    {
        // These are counts of floats to copy, e.g. 10 frames of length 3 give 30, and each source
        // array must hold at least that many.
        int totalPositionsByteCount = positionFrameLength * frameCount;
        int totalRotationByteCount = rotationFrameLength * frameCount;
        if (!TEMP_POSITIONS.IsCreated)
            TEMP_POSITIONS = new NativeList<float>(totalPositionsByteCount, Allocator.Persistent);
        TEMP_POSITIONS.Clear();
        if (!TEMP_ROTATIONS.IsCreated)
            TEMP_ROTATIONS = new NativeList<float>(totalRotationByteCount, Allocator.Persistent);
        TEMP_ROTATIONS.Clear();
        
        // Pinning lets the managed arrays be copied in bulk through a pointer without an
        // intermediate native array.
        fixed(float* p_positions = positions)
            TEMP_POSITIONS.AddRange(p_positions, totalPositionsByteCount);
        fixed(float* p_rotations = rotations)
            TEMP_ROTATIONS.AddRange(p_rotations, totalRotationByteCount);

        return new AIAnimationData
        {
            positions = TEMP_POSITIONS.AsArray(),
            rotations = TEMP_ROTATIONS.AsArray(),
            framesCount = frameCount
        };
    }
    
    public static AIAnimationData CreateEmptyOnSharedArrays(int frameCount, int positionFrameLength, int rotationFrameLength)
    {
        int totalPositionsByteCount = positionFrameLength * frameCount;
        int totalRotationByteCount = rotationFrameLength * frameCount;
        if (!TEMP_POSITIONS.IsCreated)
            TEMP_POSITIONS = new NativeList<float>(totalPositionsByteCount, Allocator.Persistent);
        if (!TEMP_ROTATIONS.IsCreated)
            TEMP_ROTATIONS = new NativeList<float>(totalRotationByteCount, Allocator.Persistent);
        // Clearing first makes every element new to Resize, so ClearMemory zeroes the whole span
        // rather than only the growth beyond the old length.
        TEMP_POSITIONS.Clear();
        TEMP_ROTATIONS.Clear();
        TEMP_POSITIONS.Resize(totalPositionsByteCount, NativeArrayOptions.ClearMemory);
        TEMP_ROTATIONS.Resize(totalRotationByteCount, NativeArrayOptions.ClearMemory);
        return new AIAnimationData
        {
            positions = TEMP_POSITIONS.AsArray(),
            rotations = TEMP_ROTATIONS.AsArray(),
            framesCount = frameCount
        };
    }
    
    public static AIAnimationData CreateOnSharedArrays(NativeArray<float> positions, NativeArray<float> rotations, int frameCount)
    {
        if (!TEMP_POSITIONS.IsCreated)
            TEMP_POSITIONS = new NativeList<float>(positions.Length, Allocator.Persistent);
        if (!TEMP_ROTATIONS.IsCreated)
            TEMP_ROTATIONS = new NativeList<float>(rotations.Length, Allocator.Persistent);
        TEMP_POSITIONS.Clear();
        TEMP_ROTATIONS.Clear();
        
        // Inputs may be slices of another buffer, and copying them here detaches the result from
        // that buffer.
        TEMP_POSITIONS.AddRange(positions);
        TEMP_ROTATIONS.AddRange(rotations);
        
        return new AIAnimationData
        {
            positions = TEMP_POSITIONS.AsArray(),
            rotations = TEMP_ROTATIONS.AsArray(),
            framesCount = frameCount
        };
    }
    
    public static AIAnimationData Create(CharacterAnimationData animationData, NativeArray<float> sourcePositions, NativeArray<float> sourceRotations, int frameIndex, int repeatCount, Allocator allocator)
    {
        var positionsFrameLength = animationData.PositionsFrameLength;
        var rotationsFrameLength = animationData.RotationsFrameLength;
        // Source frames are counted from positions, so rotations must hold at least as many
        // frames.
        var framesCount = sourcePositions.Length / positionsFrameLength;
        if (frameIndex >= framesCount || frameIndex < 0)
            throw new Exception($"Invalid frame index {frameIndex}, should be in range [0, {framesCount})");
        if(repeatCount <= 0)
            throw new Exception($"Invalid repeatCount {repeatCount}");
        var positions = new NativeArray<float>(positionsFrameLength * repeatCount, allocator, NativeArrayOptions.ClearMemory);
        var rotations = new NativeArray<float>(rotationsFrameLength * repeatCount, allocator, NativeArrayOptions.ClearMemory);
        // Each output frame i is a copy of source frame frameIndex, e.g. frameIndex 2 with 3
        // floats and repeatCount 2 gives source positions 6,7,8,6,7,8.
        for(var i = 0; i < repeatCount; i++)
        {
            for (var j = 0; j < positionsFrameLength; j++)
                positions[i * positionsFrameLength + j] = sourcePositions[frameIndex * positionsFrameLength + j];
            for (var j = 0; j < rotationsFrameLength; j++)
                rotations[i * rotationsFrameLength + j] = sourceRotations[frameIndex * rotationsFrameLength + j];
        }
        return new AIAnimationData
        {
            positions = positions,
            rotations = rotations,
            framesCount = repeatCount
        };
    }
    
    public void Dispose()
    {
        // Arrays that were never created, such as EMPTY's, are skipped.
        if (positions.IsCreated)
            positions.Dispose();
        if (rotations.IsCreated)
            rotations.Dispose();
    }

    public string TraceStr()
    {
        // Frames become seconds at the fixed FPS, e.g. 45 frames give 1.5.
        var animationDuration = framesCount * 1.0f/ CharacterAnimationData.FPS;
        return $"AIAnimationData: animationDuration: {animationDuration}";
    }
}
