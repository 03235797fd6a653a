using Unity.Burst;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Animations;
using AI;

// Drives the character bones from the virtual bones. boneWeights is indexed by bone type (0 keeps the incoming pose),
// resultPositions by driver: the bone's world position before the rig.
[BurstCompile]
public struct VirtualBonesToCharacterBonesJob : IAnimationJob
{
    public NativeArray<VirtualBoneToCharacterBoneDriver> drivers;
    public NativeArray<Vector3> resultPositions;
    [ReadOnly] public NativeArray<float> boneWeights;

    public void ProcessAnimation(AnimationStream stream)
    {
        for (int i = 0; i < drivers.Length; i++)
        {
            VirtualBoneToCharacterBoneDriver driver = drivers[i];
            float weight = boneWeights[(int)driver.boneType];
            if (weight > 0f)
            {
                Vector3 position = driver.target.GetLocalPosition(stream);
                Quaternion rotation = driver.target.GetLocalRotation(stream);
                driver.Update(stream);
                if (weight < 1f)
                {
                    driver.target.SetLocalPosition(stream,
                        Vector3.Lerp(position, driver.target.GetLocalPosition(stream), weight));
                    driver.target.SetLocalRotation(stream,
                        Quaternion.Slerp(rotation, driver.target.GetLocalRotation(stream), weight));
                }
            }

            resultPositions[i] = driver.target.GetPosition(stream);
        }
    }

    public void ProcessRootMotion(AnimationStream stream)
    {
    }
}
