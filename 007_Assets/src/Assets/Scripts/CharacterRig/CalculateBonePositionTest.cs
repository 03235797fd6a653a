/*
 * Editor gizmo check of the anchor and bone position helpers. It draws a sphere at the anchor
 * point computed from the first frame in the character's job buffers, mapped to world space. It
 * then places the two toe transforms at the ball bones' positions, computed from binding-pose
 * offsets with every rotation set to identity.
 */
using Unity.Collections;
using UnityEngine;

public class CalculateBonePositionTest : MonoBehaviour
{
    public CharacterData characterData;
    public Transform leftToe;
    public Transform rightToe;

    private void OnDrawGizmos()
    {
        if (characterData == null)
            return;

        var animData = characterData.animationData;
        if (animData.aiJobData == null)
            return;

        // The hip position is read from the start of the job positions, and only the first frame's
        // rotations are passed on.
        Vector3 hipsPos = AnimationUtil.ReadVector3(animData.aiJobData.jobPositions.AsArray(), index: 0);
        NativeArray<float> rotations = animData.aiJobData.jobRotations.AsArray()
            .GetSubArray(0, animData.RotationsFrameLength);
        SkeletonDef skeletonDef = animData.bonesMapping.bindingPose.skeletonDef;
        
        AICharacterController.CalculateAnchorPoint(skeletonDef, hipsPos, rotations, animData.bindingPoseOffsets, out var anchorPos, out var boneType);
        
        var worldPos = AICharacterController.AISpacePosToWorldPos(anchorPos, animData);
        Gizmos.color = new Color(0.5f, 0.5f, 0.9f);
        Gizmos.DrawSphere(worldPos, 0.1f);

        // Identity quaternions (0,0,0,1) for every bone, so the ball positions depend on the
        // binding offsets alone.
        NativeArray<float> zeroRot = new NativeArray<float>(rotations.Length, Allocator.Temp);
        for (int i = 0; i < zeroRot.Length; i += 4)
        {
            zeroRot[i + 0] = 0;
            zeroRot[i + 1] = 0;
            zeroRot[i + 2] = 0;
            zeroRot[i + 3] = 1;
        }
        hipsPos = new Vector3(animData.bindingPoseOffsets[0], animData.bindingPoseOffsets[1], animData.bindingPoseOffsets[2]);
        var pos1 = AICharacterController.CalculateBonePositionInHipsParentSpace(skeletonDef, BoneTypeObtebex.BALL_L, hipsPos, zeroRot, animData.bindingPoseOffsets);
        var pos2 = AICharacterController.CalculateBonePositionInHipsParentSpace(skeletonDef, BoneTypeObtebex.BALL_R, hipsPos, zeroRot, animData.bindingPoseOffsets);

        AnimationUtil.ChangeBasisX(pos1, out pos1);
        AnimationUtil.ChangeBasisX(pos2, out pos2);

        leftToe.localPosition = pos1;
        rightToe.localPosition = pos2;
    }
}
