using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Reads the feet bind pose an outfit was authored in (e.g. heels) from the
/// outfit's own skeleton, matching bones by the character bones' names.
/// </summary>
public static class OutfitFeetRestPose {

    /// <summary>
    /// Fills the pelvis and both legs from the outfit's skeleton. Bones the
    /// outfit lacks are read as not present, which leaves them uncorrected.
    /// </summary>
    public static void Read(Outfit outfit, BonesMapping bonesMapping, FeetRestPose restPose) {
        List<Transform> target = bonesMapping.targetBones;
        FeetRestPoseReader.ReadLeg(Find(outfit, target[(int) BoneTypeObtebex.FOOT_L]), Find(outfit, target[(int) BoneTypeObtebex.BALL_L]), restPose.left);
        FeetRestPoseReader.ReadLeg(Find(outfit, target[(int) BoneTypeObtebex.FOOT_R]), Find(outfit, target[(int) BoneTypeObtebex.BALL_R]), restPose.right);
        FeetRestPoseReader.ReadPelvis(Find(outfit, target[(int) BoneTypeObtebex.PELVIS_TRANSLATION]), restPose);
    }

    /// <summary>The outfit bone named like the character bone, or null.</summary>
    private static Transform Find(Outfit outfit, Transform characterBone) {
        if (characterBone == null) {
            return null;
        }
        foreach (OutfitRenderData renderData in outfit.renderDatas) {
            if (renderData.rootBone == null) {
                continue;
            }
            foreach (Transform bone in renderData.rootBone.GetComponentsInChildren<Transform>(true)) {
                if (bone.name == characterBone.name) {
                    return bone;
                }
            }
        }
        return null;
    }
}
