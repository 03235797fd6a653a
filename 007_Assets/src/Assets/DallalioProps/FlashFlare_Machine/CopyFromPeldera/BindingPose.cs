/*
 * Writes one animation frame onto the bone list. The first three position floats go through
 * AnimationUtil.ChangeBasisX and become the first bone's local position, and each bone's local
 * rotation comes from four floats converted the same way. The NativeArray overload only packs the
 * position into a Vector3 and passes it on.
 */
using Unity.Collections;
using UnityEngine;

public class BindingPose : MonoBehaviour
{
    public SkeletonDef skeletonDef;
    public System.Collections.Generic.List<Transform> bones;

    public void Animate(NativeArray<float> framePositions, NativeArray<float> frameRotations)
    {
        Vector3 framePos = new Vector3(
            framePositions[0],
            framePositions[1],
            framePositions[2]);

        Animate(framePos, frameRotations);
    }

    public void Animate(Vector3 framePos, NativeArray<float> frameRotations)
    {
        Vector3 newPos;
        Quaternion newRot;
        AnimationUtil.ChangeBasisX(framePos, Quaternion.identity, out newPos, out newRot);
        bones[0].localPosition = newPos;

        for (int i = 0; i < bones.Count; i++)
        {
            // frameRotations holds four floats per bone in list order, so it needs at least 4 *
            // bones.Count entries.
            int rotationIndex = i * 4;
            Vector3 framePos2 = Vector3.zero;
            Quaternion frameRot2 = new Quaternion(
                frameRotations[rotationIndex],
                frameRotations[rotationIndex + 1],
                frameRotations[rotationIndex + 2],
                frameRotations[rotationIndex + 3]);

            AnimationUtil.ChangeBasisX(framePos2, frameRot2, out Vector3 newPos2, out Quaternion newRot2);
            Transform bone = bones[i];

            bone.localRotation = newRot2;
        }
    }
}
