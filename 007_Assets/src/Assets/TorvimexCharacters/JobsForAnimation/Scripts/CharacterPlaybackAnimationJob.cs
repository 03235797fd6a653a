/*
 * Replays a recorded pose history from reviewBuffer at a point chosen by playbackProgress between
 * 0 and 1. Each frame is a flat run of floats: time, then root position, then four floats per
 * target bone. Blend shape weights follow when present, then two eye quaternions when hasValidEyes
 * is set. ProcessAnimation finds the target time, binary-searches for the two recorded frames
 * around it and interpolates root position, bone rotations, blend shape weights and eye rotations
 * into the stream.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Animations;

// Play recorded data
[BurstCompile]
public struct CharacterPlaybackAnimationJob : IAnimationJob
{
    [ReadOnly] public NativeReference<float> playbackProgress;
    [ReadOnly] public NativeArray<TransformStreamHandle> targets;
    [ReadOnly] public NativeList<float> reviewBuffer;
    /// <summary>
    /// Upper limit, in seconds, on how much of the recorded history the progress range covers.
    /// </summary>
    public int playbackBufferTimeLengthInSec;

    public NativeArray<PropertyStreamHandle> blendShapesHandles;
    /// <summary>
    /// Maps the j-th recorded weight to an index in blendShapesHandles.
    /// </summary>
    [ReadOnly] public NativeArray<int> blendShapeMapping;
    public TransformStreamHandle leftEye;
    public TransformStreamHandle rightEye;
    public bool hasBlendShapes;
    public bool hasValidEyes;

    public void ProcessAnimation(AnimationStream stream)
    {
        if (reviewBuffer.Length <= 0) return;

        var p = playbackProgress.Value;
        // Progress outside 0 to 1 leaves the stream untouched.
        if (p < 0 || p > 1) return;
        
        int frameLength = WriteCharacterStateToReviewBufferJob.GetFrameLength(
            targets.Length, blendShapeMapping.Length, hasValidEyes);

        int frameCount = reviewBuffer.Length / frameLength;
        var startTime = ReadTime(0, frameLength);
        // The time span of the buffer; a single frame or non-increasing times give zero or less,
        // which stops playback.
        var duration = ReadTime(frameCount - 1, frameLength) - startTime;
        if (duration <= 0) return;
        duration = math.min(duration, playbackBufferTimeLengthInSec);

        // The target time counts back duration seconds from the last frame's time. Example: frames
        // from 10 s to 20 s with a 5 s limit give duration 5, and progress 0.2 gives time 16.
        var time = (reviewBuffer[reviewBuffer.Length - frameLength] - duration)
                   + playbackProgress.Value * duration;
        int frame1Index = 0;
        int frame2Index = frameCount - 1;

        // Narrows the pair of frame indices until they are adjacent, moving frame2 down when the
        // middle frame is later than the target time and frame1 up otherwise.
        while(frame2Index - frame1Index > 1)
        {
            int middleFrame = frame1Index + (frame2Index - frame1Index) / 2;
            if (middleFrame == frame1Index) middleFrame++;
            if (middleFrame == frame2Index) middleFrame--;
            
            if (ReadTime(middleFrame, frameLength) > time) frame2Index = middleFrame;
            else frame1Index = middleFrame;
        }
        
        var frame1Time = ReadTime(frame1Index, frameLength);
        var frame2Time = ReadTime(frame2Index, frameLength);
                    
        var t = (time - frame1Time) / (frame2Time - frame1Time);
        
        var lerpPos = Vector3.Lerp(ReadPosition(frame1Index, frameLength), 
            ReadPosition(frame2Index, frameLength), t);
        // Position is written only to the first target, the root; every target receives a
        // rotation.
        targets[0].SetLocalPosition(stream, lerpPos);

        for (int i = 0; i < targets.Length; i++)
        {
            var slerpRot = Quaternion.Slerp(
                ReadRotation(frame1Index, frameLength, i), 
                ReadRotation(frame2Index, frameLength, i), t);
                
            targets[i].SetLocalRotation(stream, slerpRot);
        }
            
        if (hasBlendShapes)
        {
            for (int i = blendShapeMapping.Length, j = 0; j < i; j++)
            {
                float frame1Weight = ReadBlendShapeWeight(frame1Index, frameLength, j);
                float frame2Weight = ReadBlendShapeWeight(frame2Index, frameLength, j);
                float lerpWeight = math.lerp(frame1Weight, frame2Weight, t);
                int handleIndex = blendShapeMapping[j];
                blendShapesHandles[handleIndex].SetFloat(stream, lerpWeight);   
            }
        }
        
        if (hasValidEyes)
        {
            var slerpRot = Quaternion.Slerp(ReadEyeRotation(frame1Index, frameLength, 0), 
                ReadEyeRotation(frame2Index, frameLength, 0), t);
            leftEye.SetLocalRotation(stream, slerpRot);
            var slerpRot2 = Quaternion.Slerp(ReadEyeRotation(frame1Index, frameLength, 1), 
                ReadEyeRotation(frame2Index, frameLength, 1), t);
            rightEye.SetLocalRotation(stream, slerpRot2);
        }
    }
    
    private Vector3 ReadPosition(int frameIndex, int frameLength)
    {
        // Offset 0 of each frame holds its time, so the position starts at offset 1.
        int readIndex = frameIndex * frameLength + 1;
        return new Vector3(reviewBuffer[readIndex], reviewBuffer[readIndex + 1], reviewBuffer[readIndex + 2]);
    }
    
    private Quaternion ReadRotation(int frameIndex, int frameLength, int boneIndex)
    {
        // Bone rotations start after the time and the three position floats, at offset 4.
        int readIndex = frameIndex * frameLength + 4 + boneIndex * 4;
        return new Quaternion(reviewBuffer[readIndex],
            reviewBuffer[readIndex + 1],
            reviewBuffer[readIndex + 2],
            reviewBuffer[readIndex + 3]);
    }

    private float ReadBlendShapeWeight(int frameIndex, int frameLength, int blendShapeIndex)
    {
        int readIndex = frameIndex * frameLength + 4 + targets.Length * 4 + blendShapeIndex;
        return reviewBuffer[readIndex];
    }
    private Quaternion ReadEyeRotation(int frameIndex, int frameLength, int eyeIndex)
    {
        // Eye rotations follow the blend shape weights, which take space only when hasBlendShapes
        // is set.
        int padding = hasBlendShapes ? blendShapeMapping.Length : 0;
        int readIndex = frameIndex * frameLength + 4 + targets.Length * 4 + padding + eyeIndex * 4;
        return new Quaternion(reviewBuffer[readIndex],
            reviewBuffer[readIndex + 1],
            reviewBuffer[readIndex + 2],
            reviewBuffer[readIndex + 3]);
    }

    private float ReadTime(int frameIndex, int frameLength)
    {
        int readIndex = frameIndex * frameLength;
        return reviewBuffer[readIndex];
    }

    public void ProcessRootMotion(AnimationStream stream)
    {
    }
}
