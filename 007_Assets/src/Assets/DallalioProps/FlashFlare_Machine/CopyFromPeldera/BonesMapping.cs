/*
 * Builds a virtual copy of the binding-pose skeleton beside a target skeleton, reshapes it to the
 * target's proportions, and gives a VirtualBoneDriver to each virtual bone whose target exists.
 * CreateVirtualBonesAndInit runs the steps in order. CreateVirtualBones clones the binding pose as
 * a shifted hierarchy, AdjustOffsetsToTargetBones moves legs, feet, spine, shoulders and hand
 * bones to target heights and lengths, and one bind-data entry per bone then goes into the given
 * VirtualBonesData. targetBones, the virtual list, the binding pose bones and the skeleton
 * definition share one index per BoneTypeObtebex value. The update methods later relay calls to
 * each driver they find.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Unity.Mathematics;
using Random = UnityEngine.Random;

public class BonesMapping : MonoBehaviour
{
    /// <summary>
    /// Source of the pose that the virtual skeleton copies: its bones give positions and rotations,
    /// and its skeletonDef gives names and parent indices.
    /// </summary>
    public BindingPose bindingPose;

    public bool bonesScaled100 = false;

    /// <summary>
    /// Indexed by BoneTypeObtebex value and may hold nulls. The adjustments below check for null
    /// before reading a target bone, except for the root and the two thighs, which must be present.
    /// </summary>
    public List<Transform> targetBones;
    /// <summary>
    /// Filled by CreateVirtualBonesAndInit with one transform per target slot; only the bones whose
    /// target existed carry a VirtualBoneDriver.
    /// </summary>
    public List<Transform> virtualBones;

    public bool validation = true;

    public int GetNotNullBonesCount()
    {
        int count = 0;
        foreach (Transform targetBone in targetBones)
        {
            if (targetBone != null)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Needs virtualBones[0] to carry a VirtualBoneDriver; HasVirtualBones tests that same
    /// condition.
    /// </summary>
    public VirtualBonesData GetVirtualBonesData()
    {
        return virtualBones[0].GetComponent<VirtualBoneDriver>().virtualBonesData;
    }
    
    /// <summary>
    /// The virtual bones are stored and adjusted before any driver is created, so Init runs only on
    /// the final adjusted pose.
    /// </summary>
    public static void CreateVirtualBonesAndInit(BonesMapping bonesMapping, VirtualBonesData virtualBonesData)
    {
        BindingPose bindingPose = bonesMapping.bindingPose;
        Transform targetRoot = bonesMapping.targetBones[0];
        Transform bindingRoot = bindingPose.bones[0];
        Transform targetParent = targetRoot.parent;
        
        // The virtual root is placed one unit along the binding root's world right axis away from
        // the target root, under the same parent, so the copy sits next to the target instead of
        // on it.
        List<Transform> virtualBones = CreateVirtualBones(
            targetRoot.position + bindingRoot.right, // in case of Dove, z-axis is reversed
            targetParent, bonesMapping);
        bonesMapping.virtualBones = virtualBones;
        bonesMapping.AdjustOffsetsToTargetBones(virtualBones);

        // Initialize VirtualBoneDriver for virtual bones
        virtualBonesData.bindDatas = new List<VirtualBoneBindData>();
        for (int i = 0; i < virtualBones.Count; i++)
        {
            Transform virtualBone = virtualBones[i];
            Transform targetBone = bonesMapping.targetBones[i];
            VirtualBoneBindData bindData = new()
            {
                drivePosition = (i == 0), // only root bone
            };
            virtualBonesData.bindDatas.Add(bindData);
            
            if (targetBone != null)
            {
                virtualBone.gameObject.AddComponent<VirtualBoneDriver>().Init(targetBone, virtualBone.transform, virtualBonesData, i);
            }
        }
    }
    
    /// <summary>
    /// Clones the binding pose as a new hierarchy. Each virtual bone copies its binding bone's
    /// world rotation and its world position shifted by one shared offset, so the copy is the
    /// binding pose translated to the given position. It creates targetBones.Count bones, so
    /// skeletonDef.bones and bindingPose.bones need at least that many entries.
    /// </summary>
    public static List<Transform> CreateVirtualBones(Vector3 position, Transform parent, BonesMapping bonesMapping)
    {
        List<Transform> bindingPoseBones = new();

        BindingPose bindingPose = bonesMapping.bindingPose; 
        SkeletonDef skeletonDef = bindingPose.skeletonDef;
        GameObject folderObject = new GameObject(
            "Virtual " + skeletonDef.bones[0].name);
        Transform result = folderObject.transform;
        // SetParent keeps the world scale, so the root's local scale may cancel the parent's
        // scale. It is reset to one only after every child is placed; that applies the parent's
        // scale to the whole copy and scales the children's offsets about the root.
        result.SetParent(parent);
        result.position = position;
        Transform bindingRootTransform = bindingPose.bones[0];
        result.rotation = bindingRootTransform.rotation;
        bindingPoseBones.Add(result);
        
        // Calculate offset
        Vector3 offset = result.position - bindingRootTransform.position;

        // Parents come from skeletonDef.GetParentIndex, which looks only at earlier indices, so
        // each parent already exists in the list; every bone after the first needs a parent in the
        // definition.
        for (int i = 1; i < bonesMapping.targetBones.Count; i++)
        {
            GameObject virtualBoneObject = new GameObject(
                "Virtual " + skeletonDef.bones[i].name);
            int parentIndex = skeletonDef.GetParentIndex(i);
            Transform virtualBoneTransform = virtualBoneObject.transform;
            Transform parentTransform = bindingPoseBones[parentIndex];
            virtualBoneTransform.SetParent(parentTransform.transform);
            bindingPoseBones.Add(virtualBoneTransform);
            Transform bindingPoseBoneTransform = bindingPose.bones[i];
            // Example: a binding root at (0, 1, 0) and a virtual root at (2, 1, 0) give the offset
            // (2, 0, 0), so a binding bone at (0, 1.5, 0.1) is copied to (2, 1.5, 0.1).
            virtualBoneTransform.position = bindingPoseBoneTransform.position + offset;
            virtualBoneTransform.rotation = bindingPoseBoneTransform.rotation;
        }
        // apply scale
        result.localScale = Vector3.one;
        return bindingPoseBones;
    }

    /// <summary>
    /// Reshapes the virtual skeleton in place, working outward from the hips. Moving a transform
    /// drags its descendants, so each step moves parents before children, and later steps measure
    /// bones that earlier steps have already moved.
    /// </summary>
    public void AdjustOffsetsToTargetBones(List<Transform> bindingPoseBones)
    {
        #region Adjust for hip (pelvis) and legs
        Transform bindingHips = bindingPoseBones[0];
        Transform targetHips = targetBones[0];
        // With the layout from CreateVirtualBonesAndInit, this equals the binding root's right
        // vector. Its y is added to the target heights copied by AdjustY and by the foot step.
        Vector3 offsetToHip = bindingHips.position - targetHips.position;

        Transform targetLeftKnee = targetBones[(int)BoneTypeObtebex.THIGH_R];
        Transform targetLeftAnkle = targetBones[(int)BoneTypeObtebex.THIGH_L];
        // Here targetBoneLength is the spacing between the target's two thigh bones.
        float targetBoneLength = Vector3.Distance(targetLeftKnee.position, targetLeftAnkle.position);
        Transform bindingPoseLeftKnee = bindingPoseBones[(int)BoneTypeObtebex.THIGH_R];
        Transform bindingPoseLeftAnkle = bindingPoseBones[(int)BoneTypeObtebex.THIGH_L];
        Vector3 hipPosition = bindingHips.position;
        Vector3 dir0 = (bindingPoseLeftKnee.position - hipPosition).normalized; // z-axis forward
        Vector3 dir1 = (bindingPoseLeftAnkle.position - hipPosition).normalized; // z-axis forward
        float fromAttrToAnkle = Vector3.Angle(dir0, dir1);
        // Both thighs keep their directions from the hip and get the same distance d, so their
        // spacing 2·d·sin(θ/2) matches the target's. Example: a spacing of 0.2 and an angle of 60°
        // give d = 0.1 / sin 30° = 0.2. The two directions must differ, because the sine of zero
        // is zero.
        float distance = targetBoneLength * 0.5f / math.sin(0.5f * fromAttrToAnkle * Mathf.PI / 180);
        bindingPoseLeftKnee.position = hipPosition + distance * dir0;
        bindingPoseLeftAnkle.position = hipPosition + distance * dir1;

        AdjustY(BoneTypeObtebex.CALF_R, bindingPoseBones, offsetToHip.y);
        AdjustY(BoneTypeObtebex.CALF_L, bindingPoseBones, offsetToHip.y);

        // The foot step runs only when both target balls exist. Each virtual foot then takes the
        // height of the target ball with the same suffix, plus the hip offset.
        Transform targetFootLeft = targetBones[(int)BoneTypeObtebex.BALL_R];
        Transform targetFootRight = targetBones[(int)BoneTypeObtebex.BALL_L];

        // For the instance of Mei
        // foot bone position is not correct, so we need to calculate heel position
        if (targetFootLeft != null && targetFootRight != null)
        {
            // Unlike AdjustY, this sets the height directly and keeps x and z, so the calf-to-foot
            // direction can change; the foot's children move with it.
            Transform bindingPoseFootLeft = bindingPoseBones[(int)BoneTypeObtebex.FOOT_R];
            Transform bindingPoseFootRight = bindingPoseBones[(int)BoneTypeObtebex.FOOT_L];
            Vector3 bindingHeelPositionLeft = bindingPoseFootLeft.position;
            bindingHeelPositionLeft.y = targetFootLeft.position.y + offsetToHip.y;
            Vector3 bindingHeelPositionRight = bindingPoseFootRight.position;
            bindingHeelPositionRight.y = targetFootRight.position.y + offsetToHip.y;
            bindingPoseFootLeft.position = bindingHeelPositionLeft;
            bindingPoseFootRight.position = bindingHeelPositionRight;
        }

        // Adjust spine
        AdjustY(BoneTypeObtebex.SPINE_01, bindingPoseBones, offsetToHip.y);
        // Each spine bone slides along the line to its parent until it reaches the target height.
        // Bones with no target are skipped here and filled in by the interpolation that follows.
        AdjustY(BoneTypeObtebex.SPINE_02, bindingPoseBones, offsetToHip.y);
        AdjustY(BoneTypeObtebex.SPINE_03, bindingPoseBones, offsetToHip.y);
        AdjustY(BoneTypeObtebex.SPINE_04, bindingPoseBones, offsetToHip.y);
        AdjustY(BoneTypeObtebex.NECK_01, bindingPoseBones, offsetToHip.y);
        AdjustY(BoneTypeObtebex.HEAD, bindingPoseBones, offsetToHip.y);
        // Assumption: missing bones may be between two available bones 
        InterpolateYOfMissingBones(BoneTypeObtebex.SPINE_01, BoneTypeObtebex.HEAD, bindingPoseBones);

        AdjustY(BoneTypeObtebex.CLAVICLE_R, bindingPoseBones, offsetToHip.y);
        AdjustY(BoneTypeObtebex.CLAVICLE_L, bindingPoseBones, offsetToHip.y);

        Transform targetShoulderLeft = targetBones[(int)BoneTypeObtebex.UPPERARM_R];
        Transform targetShoulderRight = targetBones[(int)BoneTypeObtebex.UPPERARM_L];
        if (targetShoulderLeft != null && targetShoulderRight != null)
        {
            // Half the spacing difference is added on each side. Example: a target spacing of 0.40
            // and a virtual spacing of 0.36 leave 0.02 per side, so with a parent-to-upper-arm
            // length of 0.15 both upper arms end 0.17 from their parents, along their old
            // directions.
            targetBoneLength = Vector3.Distance(targetShoulderLeft.position, targetShoulderRight.position);
            Transform bindingPoseShoulderLeft = bindingPoseBones[(int)BoneTypeObtebex.UPPERARM_R];
            Transform bindingPoseShoulderRight = bindingPoseBones[(int)BoneTypeObtebex.UPPERARM_L];
            // Calc delta of Y in binding bone
            targetBoneLength -= Vector3.Distance(bindingPoseShoulderLeft.position, bindingPoseShoulderRight.position);
            // Divide by two because the movement toward x-direction half is applied to the upperarm
            targetBoneLength *= 0.5f;
            // Add delta of binding bone
            targetBoneLength += Vector3.Distance(bindingPoseShoulderLeft.position, bindingPoseShoulderLeft.parent.position); // whichever is same
            
            // Both sides receive the length derived on the UPPERARM_R side.
            dir0 = (bindingPoseShoulderLeft.position - bindingPoseShoulderLeft.parent.position).normalized; // z-axis forward
            dir1 = (bindingPoseShoulderRight.position - bindingPoseShoulderRight.parent.position).normalized; // z-axis forward
            bindingPoseShoulderLeft.position = bindingPoseShoulderLeft.parent.position + dir0 * targetBoneLength;
            bindingPoseShoulderRight.position = bindingPoseShoulderRight.parent.position + dir1 * targetBoneLength;
        }
        #endregion

        #region Adjust for hand and fingers

        // Lower arms, hands, and the _01 to _03 bones of each finger and thumb on both sides. Each
        // call rewrites only one bone's local offset, so the order of this list does not change
        // the result.
        List<BoneTypeObtebex> processedBones = new();
        processedBones.Add(BoneTypeObtebex.LOWERARM_R);
        processedBones.Add(BoneTypeObtebex.LOWERARM_L);
        processedBones.Add(BoneTypeObtebex.HAND_R);
        processedBones.Add(BoneTypeObtebex.HAND_L);
        processedBones.Add(BoneTypeObtebex.INDEX_01_L);
        processedBones.Add(BoneTypeObtebex.INDEX_02_L);
        processedBones.Add(BoneTypeObtebex.INDEX_03_L);
        processedBones.Add(BoneTypeObtebex.MIDDLE_01_L);
        processedBones.Add(BoneTypeObtebex.MIDDLE_02_L);
        processedBones.Add(BoneTypeObtebex.MIDDLE_03_L);
        processedBones.Add(BoneTypeObtebex.PINKY_01_L);
        processedBones.Add(BoneTypeObtebex.PINKY_02_L);
        processedBones.Add(BoneTypeObtebex.PINKY_03_L);
        processedBones.Add(BoneTypeObtebex.RING_01_L);
        processedBones.Add(BoneTypeObtebex.RING_02_L);
        processedBones.Add(BoneTypeObtebex.RING_03_L);
        processedBones.Add(BoneTypeObtebex.THUMB_01_L);
        processedBones.Add(BoneTypeObtebex.THUMB_02_L);
        processedBones.Add(BoneTypeObtebex.THUMB_03_L);
        processedBones.Add(BoneTypeObtebex.INDEX_01_R);
        processedBones.Add(BoneTypeObtebex.INDEX_02_R);
        processedBones.Add(BoneTypeObtebex.INDEX_03_R);
        processedBones.Add(BoneTypeObtebex.MIDDLE_01_R);
        processedBones.Add(BoneTypeObtebex.MIDDLE_02_R);
        processedBones.Add(BoneTypeObtebex.MIDDLE_03_R);
        processedBones.Add(BoneTypeObtebex.PINKY_01_R);
        processedBones.Add(BoneTypeObtebex.PINKY_02_R);
        processedBones.Add(BoneTypeObtebex.PINKY_03_R);
        processedBones.Add(BoneTypeObtebex.RING_01_R);
        processedBones.Add(BoneTypeObtebex.RING_02_R);
        processedBones.Add(BoneTypeObtebex.RING_03_R);
        processedBones.Add(BoneTypeObtebex.THUMB_01_R);
        processedBones.Add(BoneTypeObtebex.THUMB_02_R);
        processedBones.Add(BoneTypeObtebex.THUMB_03_R);
        
        // Assume hand and fingers
        foreach (BoneTypeObtebex bone in processedBones)
        {
            AdjustBoneLength(bone, bindingPoseBones);
        }

        // All six metacarpals are scaled by one ratio taken from the right middle metacarpal,
        // which keeps their lengths in proportion to one another.
        Transform targetRingLeft = targetBones[(int)BoneTypeObtebex.MIDDLE_METACARPAL_R];

        if (targetRingLeft != null)
        {
            float localPosition0 = targetRingLeft.localPosition.magnitude;
            
            float localPosition1 = bindingPoseBones[(int)BoneTypeObtebex.MIDDLE_METACARPAL_R].localPosition.magnitude;
            
            // Example: a target offset of 0.05 and a virtual offset of 0.04 give a scale of 1.25,
            // so each metacarpal offset grows by a quarter. The virtual offset must be non-zero.
            float scale = localPosition0 / localPosition1;
            
            AdjustBoneLength(BoneTypeObtebex.MIDDLE_METACARPAL_R, bindingPoseBones, scale);
            AdjustBoneLength(BoneTypeObtebex.RING_METACARPAL_R, bindingPoseBones, scale);
            AdjustBoneLength(BoneTypeObtebex.PINKY_METACARPAL_R, bindingPoseBones, scale);
            AdjustBoneLength(BoneTypeObtebex.MIDDLE_METACARPAL_L, bindingPoseBones, scale);
            AdjustBoneLength(BoneTypeObtebex.RING_METACARPAL_L, bindingPoseBones, scale);
            AdjustBoneLength(BoneTypeObtebex.PINKY_METACARPAL_L, bindingPoseBones, scale);
        }

        #endregion
    }

    /// <summary>
    /// Slides a virtual bone along the line to its parent until its world height equals the target
    /// bone's height plus offset. The bone keeps its direction and only its length changes. A
    /// missing target leaves the bone untouched.
    /// </summary>
    void AdjustY(BoneTypeObtebex boneType, List<Transform> bones, float offset)
    {
        Transform sourceKnee = targetBones[(int)boneType];
        if (sourceKnee == null)
        {
            return;
        }
        Transform kneeTransform = bones[(int)boneType];
        Vector3 position = kneeTransform.position;
        Vector3 newPosition = position;
        newPosition.y = sourceKnee.position.y + offset;
        Vector3 diff = newPosition - position;
        float targetOffsetY = diff.magnitude;
        Vector3 normalizedDirInWorld = diff.normalized;
        // The direction points from the bone toward its parent, so a positive length moves the
        // bone toward the parent and shortens it.
        Vector3 boneDirInWorld = (kneeTransform.parent.position - position).normalized;
        float angleInRadian = Vector3.Angle(normalizedDirInWorld, boneDirInWorld);
        // Moving by L along that line changes the height by L·cos(angle), so L = |dy| / cos(angle)
        // lands exactly at the wanted height; Vector3.Angle gives degrees, which are converted
        // here. Example: with the parent straight above and a drop of 0.1, the angle is 180° and L
        // = -0.1, so the bone moves down 0.1 and grows by 0.1. The bone must not be level with its
        // parent.
        float targetBoneLength = targetOffsetY / math.cos(angleInRadian * Mathf.PI / 180);
        kneeTransform.position = position + boneDirInWorld * targetBoneLength;
    }

    /// <summary>
    /// Treats every index from startBone to endBone as one chain. Virtual bones whose target is
    /// missing get heights spaced evenly between the nearest present target bones on either side. A
    /// run that touches either end of the span has no neighbour on that side and is left as it is.
    /// </summary>
    private void InterpolateYOfMissingBones(BoneTypeObtebex startBone, BoneTypeObtebex endBone, List<Transform> bones)
    {
        int processedBoneCount = endBone - startBone + 1;
        // Saved first because moving a bone with no target also drags its descendants, including
        // bones that AdjustY has already placed.
        Vector3[] originalBonePositions = SaveOriginalBonePositions(startBone, processedBoneCount, bones);
        List<BoneRange> missingBoneRanges = FindMissingBoneRanges(startBone, processedBoneCount, targetBones);
        ClearInvalidRanges(missingBoneRanges, startBone, processedBoneCount);
        
        if (missingBoneRanges.Count == 0) return;

        // Heights come straight from the neighbouring target bones, without the hip offset that
        // AdjustY adds.
        InterpolateWithinRanges(missingBoneRanges, bones, targetBones);
        // Puts each bone that has a target back at its saved world position, in ascending index
        // order, which undoes the drag from its moved ancestors.
        RestoreUnaffectedBones(startBone, processedBoneCount, bones, targetBones, originalBonePositions);
        return;

        Vector3[] SaveOriginalBonePositions(BoneTypeObtebex start, int boneCount, List<Transform> bindBones)
        {
            var positions = new Vector3[boneCount];
            for (int i = 0; i < boneCount; i++)
            {
                int index = (int)start + i;
                positions[i] = bindBones[index].position;
            }
            return positions;
        }
        // Collects maximal runs of consecutive null targets as half-open ranges. Example: a span
        // from 10 to 15 with nulls at 10, 12 and 13 gives [10,11) and [12,14); a null at 14 as
        // well would extend the second run to [12,15).
        List<BoneRange> FindMissingBoneRanges(BoneTypeObtebex start, int boneCount, List<Transform> targetBones)
        {
            var ranges = new List<BoneRange>();
        
            for (int i = 0; i < boneCount; i++)
            {
                int index = (int)start + i;
                
                if (targetBones[index] != null) continue;
                
                if (ranges.Count > 0)
                {
                    var last = ranges[^1];
                    if (last.toExclusive == index)
                    {
                        ranges[^1] = new BoneRange(last.from, last.toExclusive + 1);
                        continue;
                    }
                }
                ranges.Add(new BoneRange(index, index + 1));
            }
            return ranges;
        }
        // In the example, [10,11) starts at the span's first index and is dropped, while [12,14)
        // ends before 16 and stays. A single run covering the whole span is removed by the first
        // check.
        void ClearInvalidRanges(List<BoneRange> ranges, BoneTypeObtebex start, int boneCount)
        {
            // Remove boundary ranges
            if (ranges.Count > 0 && ranges[0].from == (int)start)
                ranges.RemoveAt(0);
            if (ranges.Count > 0 && ranges[^1].toExclusive == (int)start + boneCount)
                ranges.RemoveAt(ranges.Count - 1);
        }
        // The bones at from - 1 and toExclusive always have targets, because runs are maximal and
        // edge runs were removed. Only y changes. Example: neighbours at heights 1.0 and 1.3
        // around a run of two give t = 1/3 and 2/3, so the heights become 1.1 and 1.2.
        void InterpolateWithinRanges(List<BoneRange> ranges, List<Transform> bindBones, List<Transform> targetBones)
        {
            foreach (var range in ranges)
            {
                var start = targetBones[range.from - 1];
                var end = targetBones[range.toExclusive];
                float startY = start.position.y;
                float endY = end.position.y;
                int length = range.toExclusive - range.from;

                for (int j = 0; j < length; j++)
                {
                    float t = (j + 1) / (float)(length + 1);
                    var bone = bindBones[range.from + j];
                    var pos = bone.position;
                    pos.y = math.lerp(startY, endY, t);
                    bone.position = pos;
                }
            }
        }
        void RestoreUnaffectedBones(BoneTypeObtebex start, int boneCount, List<Transform> bindBones, List<Transform> targetBones, Vector3[] original)
        {
            for (int i = 0; i < boneCount; i++)
            {
                int index = (int)start + i;
                if (targetBones[index] != null)
                    bindBones[index].position = original[i];
            }
        }
    }

    /// <summary>
    /// Sets a virtual bone's local offset to the world distance between its target bone and that
    /// bone's parent, keeping the offset's direction. The parent comes from skeletonDef, the same
    /// rule CreateVirtualBones used, so both lengths span the same pair of bones. The bone needs a
    /// parent in the definition.
    /// </summary>
    private void AdjustBoneLength(BoneTypeObtebex boneType, List<Transform> bones)
    {
        int boneIndex = (int)boneType;
        Transform sourceBone = targetBones[boneIndex];
        if (sourceBone == null)
        {
            return;
        }
        int parentIndex = bindingPose.skeletonDef.GetParentIndex(boneIndex);
        Transform sourceParentBone = targetBones[parentIndex];
        if (sourceBone == null || sourceParentBone == null)
        {
            return;
        }

        float length = Vector3.Distance(sourceParentBone.position, sourceBone.position);
        Transform bone = bones[boneIndex];
        bone.localPosition = bone.localPosition.normalized * length;
    }

    /// <summary>
    /// Multiplies a bone's local offset length by scale and keeps its direction; no target bone is
    /// read.
    /// </summary>
    void AdjustBoneLength(BoneTypeObtebex boneType, List<Transform> bones, float scale)
    {
        Transform targetBone0 = bones[(int)boneType];
        Vector3 localPosition0 = targetBone0.localPosition;
        float magnitude0 = localPosition0.magnitude;
        float target0 = (magnitude0 * scale);
        Vector3 localDirection0 = localPosition0.normalized;
        localPosition0 = localDirection0 * target0;
        targetBone0.localPosition = localPosition0;
    }

    /// <summary>
    /// Only the first bone is checked by the guard; bones created without a target have no driver
    /// and are skipped.
    /// </summary>
    public void UpdateTargetBonesTransforms()
    {
        if (HasVirtualBones())
        {
            for (int i = 0; i < virtualBones.Count; i++)
            {
                VirtualBoneDriver driver = virtualBones[i].GetComponent<VirtualBoneDriver>();
                if (driver != null)
                {
                    driver.UpdateTargetTransform();
                }
            }
        }
    }

    public static void UpdateVirtualBonesSourcesTransform(List<Transform> virtualBones)
    {
        if (AreVirtualBonesValid(virtualBones))
        {
            for (int i = 0; i < virtualBones.Count; i++)
            {
                VirtualBoneDriver driver = virtualBones[i].GetComponent<VirtualBoneDriver>();
                if (driver != null)
                {
                    driver.UpdateSourceTransform();
                }
            }
        }
    }

    /// <summary>
    /// True only when the list is non-empty and its first bone has a driver with data; later bones
    /// are not checked. HasVirtualBones runs the same test on this component's own list.
    /// </summary>
    public static bool AreVirtualBonesValid(List<Transform> virtualBones)
    {
        return virtualBones != null &&
               virtualBones.Count > 0 &&
               virtualBones[0].GetComponent<VirtualBoneDriver>() != null &&
               virtualBones[0].GetComponent<VirtualBoneDriver>().virtualBonesData != null;
    }

    public bool HasVirtualBones()
    {
        return virtualBones != null &&
               virtualBones.Count > 0 &&
               virtualBones[0].GetComponent<VirtualBoneDriver>() != null &&
               virtualBones[0].GetComponent<VirtualBoneDriver>().virtualBonesData != null;
    }

    /// <summary>
    /// Swaps _L and _R for each paired type that has a case. Any other type, such as the spine or
    /// head, comes back unchanged, so mirroring twice returns the input.
    /// </summary>
    public static BoneTypeObtebex MirrorBoneType(BoneTypeObtebex bone)
    {
        switch(bone){
            case BoneTypeObtebex.CLAVICLE_L:
                return BoneTypeObtebex.CLAVICLE_R;
            case BoneTypeObtebex.CLAVICLE_R:
                return BoneTypeObtebex.CLAVICLE_L;
            case BoneTypeObtebex.UPPERARM_L:
                return BoneTypeObtebex.UPPERARM_R;
            case BoneTypeObtebex.UPPERARM_R:
                return BoneTypeObtebex.UPPERARM_L;
            case BoneTypeObtebex.LOWERARM_L:
                return BoneTypeObtebex.LOWERARM_R;
            case BoneTypeObtebex.LOWERARM_R:
                return BoneTypeObtebex.LOWERARM_L;
            case BoneTypeObtebex.HAND_L:
                return BoneTypeObtebex.HAND_R;
            case BoneTypeObtebex.HAND_R:
                return BoneTypeObtebex.HAND_L;
            case BoneTypeObtebex.THUMB_01_L:
                return BoneTypeObtebex.THUMB_01_R;
            case BoneTypeObtebex.THUMB_01_R:
                return BoneTypeObtebex.THUMB_01_L;
            case BoneTypeObtebex.THUMB_02_L:
                return BoneTypeObtebex.THUMB_02_R;
            case BoneTypeObtebex.THUMB_02_R:
                return BoneTypeObtebex.THUMB_02_L;
            case BoneTypeObtebex.THUMB_03_L:
                return BoneTypeObtebex.THUMB_03_R;
            case BoneTypeObtebex.THUMB_03_R:
                return BoneTypeObtebex.THUMB_03_L;
            case BoneTypeObtebex.INDEX_01_L:
                return BoneTypeObtebex.INDEX_01_R;
            case BoneTypeObtebex.INDEX_01_R:
                return BoneTypeObtebex.INDEX_01_L;
            case BoneTypeObtebex.INDEX_02_L:
                return BoneTypeObtebex.INDEX_02_R;
            case BoneTypeObtebex.INDEX_02_R:
                return BoneTypeObtebex.INDEX_02_L;
            case BoneTypeObtebex.INDEX_03_L:
                return BoneTypeObtebex.INDEX_03_R;
            case BoneTypeObtebex.INDEX_03_R:
                return BoneTypeObtebex.INDEX_03_L;
            case BoneTypeObtebex.MIDDLE_METACARPAL_L:
                return BoneTypeObtebex.MIDDLE_METACARPAL_R;
            case BoneTypeObtebex.MIDDLE_METACARPAL_R:
                return BoneTypeObtebex.MIDDLE_METACARPAL_L;
            case BoneTypeObtebex.MIDDLE_01_L:
                return BoneTypeObtebex.MIDDLE_01_R;
            case BoneTypeObtebex.MIDDLE_01_R:
                return BoneTypeObtebex.MIDDLE_01_L;
            case BoneTypeObtebex.MIDDLE_02_L:
                return BoneTypeObtebex.MIDDLE_02_R;
            case BoneTypeObtebex.MIDDLE_02_R:
                return BoneTypeObtebex.MIDDLE_02_L;
            case BoneTypeObtebex.MIDDLE_03_L:
                return BoneTypeObtebex.MIDDLE_03_R;
            case BoneTypeObtebex.MIDDLE_03_R:
                return BoneTypeObtebex.MIDDLE_03_L;
            case BoneTypeObtebex.RING_METACARPAL_L:
                return BoneTypeObtebex.RING_METACARPAL_R;
            case BoneTypeObtebex.RING_METACARPAL_R:
                return BoneTypeObtebex.RING_METACARPAL_L;
            case BoneTypeObtebex.RING_01_L:
                return BoneTypeObtebex.RING_01_R;
            case BoneTypeObtebex.RING_01_R:
                return BoneTypeObtebex.RING_01_L;
            case BoneTypeObtebex.RING_02_L:
                return BoneTypeObtebex.RING_02_R;
            case BoneTypeObtebex.RING_02_R:
                return BoneTypeObtebex.RING_02_L;
            case BoneTypeObtebex.RING_03_L:
                return BoneTypeObtebex.RING_03_R;
            case BoneTypeObtebex.RING_03_R:
                return BoneTypeObtebex.RING_03_L;
            case BoneTypeObtebex.PINKY_METACARPAL_L:
                return BoneTypeObtebex.PINKY_METACARPAL_R;
            case BoneTypeObtebex.PINKY_METACARPAL_R:
                return BoneTypeObtebex.PINKY_METACARPAL_L;
            case BoneTypeObtebex.PINKY_01_L:
                return BoneTypeObtebex.PINKY_01_R;
            case BoneTypeObtebex.PINKY_01_R:
                return BoneTypeObtebex.PINKY_01_L;
            case BoneTypeObtebex.PINKY_02_L:
                return BoneTypeObtebex.PINKY_02_R;
            case BoneTypeObtebex.PINKY_02_R:
                return BoneTypeObtebex.PINKY_02_L;
            case BoneTypeObtebex.PINKY_03_L:
                return BoneTypeObtebex.PINKY_03_R;
            case BoneTypeObtebex.PINKY_03_R:
                return BoneTypeObtebex.PINKY_03_L;
            case BoneTypeObtebex.THIGH_L:
                return BoneTypeObtebex.THIGH_R;
            case BoneTypeObtebex.THIGH_R:
                return BoneTypeObtebex.THIGH_L;
            case BoneTypeObtebex.CALF_L:
                return BoneTypeObtebex.CALF_R;
            case BoneTypeObtebex.CALF_R:
                return BoneTypeObtebex.CALF_L;
            case BoneTypeObtebex.FOOT_L:
                return BoneTypeObtebex.FOOT_R;
            case BoneTypeObtebex.FOOT_R:
                return BoneTypeObtebex.FOOT_L;
            case BoneTypeObtebex.BALL_L:
                return BoneTypeObtebex.BALL_R;
            case BoneTypeObtebex.BALL_R:
                return BoneTypeObtebex.BALL_L;
            default:
                return bone;
        }    }

    /// <summary>
    /// A half-open run of bone indices [from, toExclusive). Its fields are readonly, so extending a
    /// run means replacing it.
    /// </summary>
    private struct BoneRange
    {
        public readonly int from;
        public readonly int toExclusive;

        public BoneRange(int from, int toExclusive)
        {
            this.from = from;
            this.toExclusive = toExclusive;
        }
    }
}
