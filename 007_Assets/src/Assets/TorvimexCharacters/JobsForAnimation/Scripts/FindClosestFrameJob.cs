/*
 * Picks the idle-clip frame whose pose is closest to the last frame produced by the AI. Idle
 * frames are laid out back to back with the same stride as the last AI frame: posLength floats for
 * position and rotLength floats for rotation. For each frame it builds a weighted sum of squared
 * differences over the first three position floats and two slices of rotation floats. It then
 * stores the start offsets of the frame with the smallest sum.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;

[BurstCompile]
public struct FindClosestFrameJob : IJob
{
    [ReadOnly]
    public NativeArray<float> lastAIFramePositions;
    [ReadOnly] 
    public NativeArray<float> lastAIFrameRotations;
    [ReadOnly]
    public NativeArray<float> idlePositions;
    [ReadOnly]
    public NativeArray<float> idleRotations;

    /// <summary>
    /// Start offsets of the best frame in idlePositions and idleRotations, or -1 when no frame was
    /// compared.
    /// </summary>
    public NativeReference<int> positionIndex;
    public NativeReference<int> rotationIndex;
    
    public void Execute()
    {
        int posLength = lastAIFramePositions.Length;
        int rotLength = lastAIFrameRotations.Length;
        var smallestSum = float.MaxValue;
        
        positionIndex.Value = -1;
        rotationIndex.Value = -1;
        // j and k advance together one frame at a time. Example: posLength 3 and rotLength 100 put
        // the third frame at j 6 and k 200.
        for (int j = 0, k = 0; j < idlePositions.Length && k < idleRotations.Length; j += posLength, k += rotLength)
        {
            var sum = 0f;

            for (int i = 0; i < 3; i++)
            {
                float delta = lastAIFramePositions[i] - idlePositions[j + i];
                sum += delta * delta;
            }
            
            // Rotation floats 3 to 6 count at half weight.
            for (int i = 3; i < 7; i++)
            {
                float rightHandQuaternionWeight = 0.5f;
                float delta = lastAIFrameRotations[i] - idleRotations[k + i];
                sum += delta * delta * rightHandQuaternionWeight;
            }
                
            //Left hand quaternion
            for (int i = rotLength - 32; i < rotLength; i++)
            {
                float leftHandWeight = 0.3f;
                float delta = lastAIFrameRotations[i] - idleRotations[k + i];
                sum += delta * delta * leftHandWeight;
            }
            // The strict comparison keeps the earliest frame when sums tie.
            if (sum < smallestSum)
            {
                smallestSum = sum;
                positionIndex.Value = j;
                rotationIndex.Value = k;
            }
        }
    }
}
