using Unity.Burst;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Animations;

// Play the review buffers at currentPlaybackProgress 0..1 (negative = off)
[BurstCompile]
public struct PlaybackAnimationJob : IAnimationJob
{
    [ReadOnly] public NativeList<float> positions;
    [ReadOnly] public NativeList<float> rotations;
    [ReadOnly] public NativeReference<float> currentPlaybackProgress;

    public Vector3 frame1Position;
    public NativeArray<float> frame1Rotations;

    public Vector3 frame2Position;
    public NativeArray<float> frame2Rotations;

    public NativeArray<float> frameRotations;
    public NativeReference<Vector3> framePosition;

    public NativeArray<TransformHandleDriver> drivers;
    public NativeArray<TransformStreamHandle> transformHandles;

    public void ProcessAnimation(AnimationStream stream)
    {
        float progress = currentPlaybackProgress.Value;
        if (progress < 0f || progress > 1f) return;

        int rotationsFrameLength = frameRotations.Length;
        int frameCount = positions.Length / 3;
        if (frameCount <= 0 || rotations.Length < frameCount * rotationsFrameLength) return;

        float frame = progress * (frameCount - 1);
        int frame1Index = (int)frame;
        int frame2Index = Mathf.Min(frame1Index + 1, frameCount - 1);
        float t = frame - frame1Index;

        frame1Position = ReadPosition(frame1Index);
        frame2Position = ReadPosition(frame2Index);
        frame1Rotations.CopyFrom(rotations.AsArray().GetSubArray(frame1Index * rotationsFrameLength, rotationsFrameLength));
        frame2Rotations.CopyFrom(rotations.AsArray().GetSubArray(frame2Index * rotationsFrameLength, rotationsFrameLength));

        for (int i = 0; i < drivers.Length; i++)
        {
            var driver = drivers[i];
            int x = i * 4;
            var slerpRot = Quaternion.Slerp(
                AnimationUtil.ReadQuaternion(frame1Rotations, x),
                AnimationUtil.ReadQuaternion(frame2Rotations, x), t);
            AnimationUtil.WriteQuaternion(frameRotations, x, slerpRot);

            if (i == 0)
            {
                var pos = Vector3.Lerp(frame1Position, frame2Position, t);
                framePosition.Value = pos;
                AnimationUtil.ChangeBasisX(pos, slerpRot, out var newPos, out var newRot);
                driver.Update(newPos, newRot);
            }
            else
            {
                AnimationUtil.ChangeBasisX(slerpRot, out var newRot);
                driver.Update(driver.initSourceLocalPos, newRot);
            }

            transformHandles[i].SetLocalPosition(stream, driver.currentLocalPosition);
            transformHandles[i].SetLocalRotation(stream, driver.currentLocalRotation);
        }
    }

    private Vector3 ReadPosition(int frameIndex)
    {
        int index = frameIndex * 3;
        return new Vector3(positions[index], positions[index + 1], positions[index + 2]);
    }

    public void ProcessRootMotion(AnimationStream stream)
    {
    }
}
