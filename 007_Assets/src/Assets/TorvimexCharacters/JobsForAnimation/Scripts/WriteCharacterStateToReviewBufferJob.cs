using Unity.Burst;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Animations;

// Record the evaluated character state, one frame per evaluation:
// [time][targets[0] local position][local rotation per target][blend shape weights][left eye rotation][right eye rotation]
[BurstCompile]
public struct WriteCharacterStateToReviewBufferJob : IAnimationJob
{
    public NativeList<float> reviewBuffer;
    [ReadOnly] public NativeArray<TransformStreamHandle> targets;
    public NativeReference<float> time;
    public int playbackBufferTimeLengthInSec;

    [ReadOnly] public NativeArray<PropertyStreamHandle> blendShapesHandles;
    [ReadOnly] public NativeArray<int> blendShapeMapping;
    public TransformStreamHandle leftEye;
    public TransformStreamHandle rightEye;
    public bool hasBlendShapes;
    public bool hasValidEyes;

    public static int GetFrameLength(int boneCount, int blendShapeCount, bool hasValidEyes)
    {
        return 4 + boneCount * 4 + blendShapeCount + (hasValidEyes ? 8 : 0);
    }

    public void ProcessAnimation(AnimationStream stream)
    {
        int blendShapeCount = blendShapeMapping.IsCreated ? blendShapeMapping.Length : 0;
        int frameLength = GetFrameLength(targets.Length, blendShapeCount, hasValidEyes);
        int start = reviewBuffer.Length;
        reviewBuffer.Resize(start + frameLength, NativeArrayOptions.ClearMemory);

        reviewBuffer[start] = time.Value;
        Vector3 position = targets[0].GetLocalPosition(stream);
        reviewBuffer[start + 1] = position.x;
        reviewBuffer[start + 2] = position.y;
        reviewBuffer[start + 3] = position.z;

        for (int i = 0; i < targets.Length; i++)
        {
            WriteRotation(start + 4 + i * 4, targets[i].GetLocalRotation(stream));
        }

        int padding = 0;
        if (hasBlendShapes)
        {
            int weightsStart = start + 4 + targets.Length * 4;
            for (int j = 0; j < blendShapeCount; j++)
            {
                reviewBuffer[weightsStart + j] = blendShapesHandles[blendShapeMapping[j]].GetFloat(stream);
            }
            padding = blendShapeCount;
        }

        if (hasValidEyes)
        {
            int eyesStart = start + 4 + targets.Length * 4 + padding;
            WriteRotation(eyesStart, leftEye.GetLocalRotation(stream));
            WriteRotation(eyesStart + 4, rightEye.GetLocalRotation(stream));
        }

        time.Value += stream.deltaTime;
        DropOldFrames(frameLength);
    }

    private void WriteRotation(int index, Quaternion rotation)
    {
        reviewBuffer[index] = rotation.x;
        reviewBuffer[index + 1] = rotation.y;
        reviewBuffer[index + 2] = rotation.z;
        reviewBuffer[index + 3] = rotation.w;
    }

    // Keep the frames of the last playbackBufferTimeLengthInSec seconds
    private void DropOldFrames(int frameLength)
    {
        float lastTime = reviewBuffer[reviewBuffer.Length - frameLength];
        int dropFrames = 0;
        int frameCount = reviewBuffer.Length / frameLength;
        while (dropFrames < frameCount - 1 &&
               lastTime - reviewBuffer[(dropFrames + 1) * frameLength] >= playbackBufferTimeLengthInSec)
        {
            dropFrames++;
        }

        if (dropFrames > 0)
        {
            reviewBuffer.RemoveRange(0, dropFrames * frameLength);
        }
    }

    public void ProcessRootMotion(AnimationStream stream)
    {
    }
}
