using System;
using System.Buffers;
using Unity.Collections;

/// <summary>
/// Converts between the Unity frame layout (root position, 3 floats, and 61 local xyzw rotations, 244 floats,
/// per frame) and the generator's keyframe layout: 61 joint positions (183 floats) then 61 wxyz rotations
/// (244 floats). Both are in the generator's basis: the buffers hold the AI-space pose and the binding pose
/// offsets are already changed with AnimationUtil.ChangeBasisX.
/// </summary>
public static class AnimationGeneratorDataConverter
{
    private const int JOINT_COUNT = SkeletonConstants.BONE_COUNT;
    private const int KEYFRAME_POSITIONS_LENGTH = JOINT_COUNT * 3;
    private const int KEYFRAME_ROTATIONS_LENGTH = JOINT_COUNT * 4;

    public static int GetAIKeyframeLength()
    {
        return KEYFRAME_POSITIONS_LENGTH + KEYFRAME_ROTATIONS_LENGTH;
    }

    public static void WriteUnityFrameToAIKeyframeBuffer(float[] positions, float[] rotations,
        float[] bindingPoseOffsets, int sourceFrame, int positionsFrameLength, int rotationsFrameLength,
        float[] target, int targetFrame)
    {
        WriteFrame(positions, rotations, bindingPoseOffsets, sourceFrame, positionsFrameLength, rotationsFrameLength,
            target, targetFrame);
    }

    public static void WriteUnityFrameToAIKeyframeBuffer(NativeArray<float> positions, NativeArray<float> rotations,
        float[] bindingPoseOffsets, int sourceFrame, int positionsFrameLength, int rotationsFrameLength,
        float[] target, int targetFrame)
    {
        WriteFrame(positions.AsReadOnlySpan(), rotations.AsReadOnlySpan(), bindingPoseOffsets, sourceFrame,
            positionsFrameLength, rotationsFrameLength, target, targetFrame);
    }

    private static void WriteFrame(ReadOnlySpan<float> positions, ReadOnlySpan<float> rotations,
        float[] bindingPoseOffsets, int sourceFrame, int positionsFrameLength, int rotationsFrameLength,
        float[] target, int targetFrame)
    {
        int keyframe = targetFrame * GetAIKeyframeLength();
        int position = sourceFrame * positionsFrameLength;
        int rotation = sourceFrame * rotationsFrameLength;
        int jointCount = Math.Min(JOINT_COUNT, rotationsFrameLength / 4);

        // joint positions: the root moves, the other joints keep their binding pose offsets
        for (int joint = 0; joint < JOINT_COUNT; joint++)
        {
            for (int axis = 0; axis < 3; axis++)
            {
                float value = 0f;
                if (joint == 0)
                    value = positions[position + axis];
                else if (bindingPoseOffsets != null && joint * 3 + axis < bindingPoseOffsets.Length)
                    value = bindingPoseOffsets[joint * 3 + axis];
                target[keyframe + joint * 3 + axis] = value;
            }
        }

        // rotations: xyzw -> wxyz
        int rotations0 = keyframe + KEYFRAME_POSITIONS_LENGTH;
        for (int joint = 0; joint < JOINT_COUNT; joint++)
        {
            int t = rotations0 + joint * 4;
            if (joint >= jointCount)
            {
                target[t] = 1f;
                target[t + 1] = target[t + 2] = target[t + 3] = 0f;
                continue;
            }
            int s = rotation + joint * 4;
            target[t] = rotations[s + 3];
            target[t + 1] = rotations[s];
            target[t + 2] = rotations[s + 1];
            target[t + 3] = rotations[s + 2];
        }
    }

    /// <summary>
    /// Converts generated keyframes to the Unity frame layout. The output arrays are rented from
    /// ArrayPool&lt;float&gt;.Shared; the caller returns them.
    /// </summary>
    public static void ConvertGeneratedAnimation(float[] frames, int length,
        out float[] positions, out float[] rotations, out int frameCount)
    {
        int keyframeLength = GetAIKeyframeLength();
        frameCount = length / keyframeLength;
        positions = ArrayPool<float>.Shared.Rent(frameCount * 3);
        rotations = ArrayPool<float>.Shared.Rent(frameCount * KEYFRAME_ROTATIONS_LENGTH);

        for (int frame = 0; frame < frameCount; frame++)
        {
            int keyframe = frame * keyframeLength;
            positions[frame * 3] = frames[keyframe];
            positions[frame * 3 + 1] = frames[keyframe + 1];
            positions[frame * 3 + 2] = frames[keyframe + 2];

            int source = keyframe + KEYFRAME_POSITIONS_LENGTH;
            int target = frame * KEYFRAME_ROTATIONS_LENGTH;
            for (int joint = 0; joint < JOINT_COUNT; joint++, source += 4, target += 4)
            {
                rotations[target] = frames[source + 1];
                rotations[target + 1] = frames[source + 2];
                rotations[target + 2] = frames[source + 3];
                rotations[target + 3] = frames[source];
            }
        }
    }
}
