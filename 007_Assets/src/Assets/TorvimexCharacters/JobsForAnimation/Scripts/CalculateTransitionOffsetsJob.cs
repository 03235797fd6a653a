/*
 * Measures how far a newly supplied animation segment lies from the one now playing, as offsets
 * for root position, per-bone rotation and both velocities. Execute copies two consecutive frames
 * from the current and the new buffers into temporary arrays. For position these are the
 * three-float blocks at offsets 0 and 3; for rotation they are the blocks of four floats per bone
 * at offsets 0 and bonesCount * 4. It then passes those arrays to CalculatePositionsOffset and
 * CalculateRotationsOffsets. Velocities come from the change between the two frames over dt.
 * Results go into the output references and arrays, and the rotation arrays must hold at least
 * bonesCount entries.
 */
using System;
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using Random = Unity.Mathematics.Random;

[BurstCompile]
public struct CalculateTransitionOffsetsJob : IJob
{
    /// <summary>
    /// Outputs: current minus new root position at the second frame, and the matching difference in
    /// linear velocity.
    /// </summary>
    public NativeReference<Vector3> offsets;
    /// <summary>
    /// Per-bone outputs, filled by CalculateRotationsOffsets at indices 0 to bonesCount - 1.
    /// </summary>
    public NativeArray<Quaternion> rotOffsets;
    public NativeReference<Vector3> velocityOffsets;
    public NativeArray<Vector3> rotVelocityOffsets;
    [ReadOnly]
    public NativeArray<float> newPositions;
    [ReadOnly]
    public NativeArray<float> newRotations;
    [ReadOnly]
    public NativeList<float> currentPositions;
    [ReadOnly]
    public NativeList<float> currentRotations;
    public int bonesCount;
    public float dt;
    
    public void Execute()
    {
        // One root position is three floats, so the second frame starts at index 3.
        const int floatCount = 3;
        var pos1 = new NativeArray<float>(floatCount, Allocator.Temp);
        var pos2 = new NativeArray<float>(floatCount, Allocator.Temp);
        var newPos = new NativeArray<float>(floatCount, Allocator.Temp);
        var newNewPos = new NativeArray<float>(floatCount, Allocator.Temp);
        
        AnimationUtil.ReadFrame(0, floatCount, currentPositions, pos1);
        AnimationUtil.ReadFrame(floatCount, floatCount, currentPositions, pos2);
        AnimationUtil.ReadFrame(0, floatCount, newPositions, newPos);
        AnimationUtil.ReadFrame(floatCount, floatCount, newPositions, newNewPos);
        CalculatePositionsOffset(pos1, pos2, newPos, newNewPos, dt, out var positionOffset, out var positionVelocityOffset);
        
        velocityOffsets.Value = positionVelocityOffset;
        offsets.Value = positionOffset;
        
        // Each bone rotation is stored as four quaternion floats, so one frame spans bonesCount *
        // 4 floats.
        int rotFloatCount = bonesCount * 4;
        var rot1 = new NativeArray<float>(rotFloatCount, Allocator.Temp);
        var rot2 = new NativeArray<float>(rotFloatCount, Allocator.Temp);
        var newRot1 = new NativeArray<float>(rotFloatCount, Allocator.Temp);
        var newRot2 = new NativeArray<float>(rotFloatCount, Allocator.Temp);
        
        // The block at offset 0 goes into rot2 and is passed below as firstFrameRot, so the
        // earlier frame is still the first argument despite the variable names.
        AnimationUtil.ReadFrame(0, rotFloatCount, currentRotations, rot2);
        AnimationUtil.ReadFrame(rotFloatCount, rotFloatCount, currentRotations, rot1);
        AnimationUtil.ReadFrame(0, rotFloatCount, newRotations, newRot2);
        AnimationUtil.ReadFrame(rotFloatCount, rotFloatCount, newRotations, newRot1);
        
        CalculateRotationsOffsets(rot2, rot1, newRot2, newRot1, bonesCount, dt,
            rotOffsets, rotVelocityOffsets);
    }
    
    /// <summary>
    /// q and -q encode the same rotation, so q2 is flipped when the dot product is negative. That
    /// makes the returned q2 * inverse(q1) take the shorter arc, whose angle is at most 180
    /// degrees.
    /// </summary>
    public static Quaternion GetShortestDifference(Quaternion q1, Quaternion q2)
    {
        if (Quaternion.Dot(q1, q2) < 0)
        {
            q2 = new Quaternion(-q2.x, -q2.y, -q2.z, -q2.w);
        }
        return q2 * Quaternion.Inverse(q1);
    }
    
    public static void CalculatePositionsOffset(
        NativeArray<float> firstFramePos, 
        NativeArray<float> secondFramePos, 
        NativeArray<float> newFirstFramePos, 
        NativeArray<float> newSecondFramePos, float dt,
        out Vector3 positionOffset, out Vector3 velocityOffset)
    {
        var posEnd = new Vector3(secondFramePos[0], secondFramePos[1], secondFramePos[2]);
        var posStart = new Vector3(firstFramePos[0], firstFramePos[1], firstFramePos[2]);
        // Example: start (0,0,0), end (1,0,0), dt 0.5 gives v (2,0,0). A new segment from (5,0,0)
        // to (5.5,0,0) gives newV (1,0,0), so velocityOffset is (1,0,0) and positionOffset is
        // (-4.5,0,0).
        var v = (posEnd - posStart) / dt;
        var newPosEnd = new Vector3(newSecondFramePos[0], newSecondFramePos[1], newSecondFramePos[2]);
        var newPosStart = new Vector3(newFirstFramePos[0], newFirstFramePos[1], newFirstFramePos[2]);
        var newV = (newPosEnd - newPosStart) / dt;
        
        velocityOffset = v - newV;
        positionOffset = posEnd - newPosEnd;
    }
    
    public static void CalculateRotationsOffsets(
        NativeArray<float> firstFrameRot, 
        NativeArray<float> secondFrameRot, 
        NativeArray<float> newFirstFrameRot, 
        NativeArray<float> newSecondFrameRot, int bonesCount,
        float dt,
        NativeArray<Quaternion> rotOffsets, 
        NativeArray<Vector3> rotVelocityOffsets)
    {
        for (int i = 0; i < bonesCount; i++)
        {
            var rotResult = AnimationUtil.ReadRotation(secondFrameRot, i);
            var rotVel = ExtractAngularVelocity(GetShortestDifference(AnimationUtil.ReadRotation(firstFrameRot, i), rotResult), dt);
            var rotNewResult = AnimationUtil.ReadRotation(newSecondFrameRot, i);
            var rotNewVel = ExtractAngularVelocity(GetShortestDifference(AnimationUtil.ReadRotation(newFirstFrameRot, i), rotNewResult), dt);

            rotVelocityOffsets[i] = rotVel - rotNewVel;
            // The stored rotation is the one that carries the new segment's second-frame pose onto
            // the current one's.
            rotOffsets[i] = GetShortestDifference(rotNewResult, rotResult);
        }
    }
    
    public static Vector3 ExtractAngularVelocity(Quaternion deltaRotation, float deltaTime)
    {
        // ToAngleAxis reports degrees, so the value is converted before dividing by time.
        deltaRotation.ToAngleAxis(out float angleInDegrees, out Vector3 rotationAxis);

        // Example: a 90 degree delta over 0.5 s becomes the axis scaled by about 3.14 rad/s;
        // angles below 1e-5 degrees yield zero.
        if (angleInDegrees < 1e-5f|| rotationAxis == Vector3.zero)
            return Vector3.zero; // No angular velocity if there's no meaningful rotation

        // Convert angle to radians and calculate angular velocity
        float angleInRadians = angleInDegrees * Mathf.Deg2Rad;
        return rotationAxis * (angleInRadians / deltaTime);
    }
}
