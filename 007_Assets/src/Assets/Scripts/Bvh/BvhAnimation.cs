/*
 * Parses BVH motion text with BVHParser, indexes every bone by name, and samples per-frame local
 * positions and rotations from each bone's six channels. Channels 0–2 give the position when
 * channel 0 is enabled, otherwise the bone offset is used; channels 3–5 are X, Y and Z angles
 * combined as Z·X·Y, and positions are scaled by 0.01. Frame sampling can be resampled from the
 * file's own rate to a caller-chosen fps. The results are packed into flat buffers: three floats
 * of root position per frame and four quaternion floats per bone per frame. Name-based lookups
 * need the constructor's bone index, and AdjustPositions also needs a bone named "Hips".
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;


public class BvhAnimation {
    /// <summary>
    /// Filled only by the constructor through AddBone; CreateFirstFrameHierarchy parses again but
    /// does not add to it.
    /// </summary>
    private Dictionary<string, BVHParser.BVHBone> bvhBones;
    public int FrameCount { get; private set; }

    public float FrameTime { get; }

    public BvhAnimation(string bvh) {
        var parser = new BVHParser(bvh);

        FrameCount = parser.frames;
        
        bvhBones = new Dictionary<string, BVHParser.BVHBone>();
        // Walks the whole tree from the root, so every bone becomes reachable by name for GetFrame
        // and AdjustPositions.
        AddBone(parser.root);
        
        FrameTime = parser.frameTime;
    }

    public Transform CreateFirstFrameHierarchy(string bvh) {
        var parser = new BVHParser(bvh);

        FrameCount = parser.frames;
        
        var rootTransform = new GameObject("BVHHierarchy").transform;

        CreateBoneObject(parser.root, rootTransform);
        
        return rootTransform;
    }
    
    
    /// <summary>
    /// Recursively builds one GameObject per bone from frame 0, parented under the caller's
    /// transform. The raw position and rotation go through ChangeBasisZ before the 0.01 scale is
    /// applied, unlike the static GetFrame.
    /// </summary>
    private void CreateBoneObject(BVHParser.BVHBone bone, Transform parent) {
        var t = new GameObject();
        t.transform.SetParent(parent);
        t.name = bone.name;
        
        var pos = bone.channels[0].enabled ? new Vector3(bone.channels[0].values[0], bone.channels[1].values[0], bone.channels[2].values[0]) : new Vector3(bone.offsetX, bone.offsetY, bone.offsetZ);
        var qX = Quaternion.AngleAxis(bone.channels[3].values[0], new Vector3(1f, 0f, 0f));
        var qY = Quaternion.AngleAxis(bone.channels[4].values[0], new Vector3(0f, 1f, 0f));
        var qZ = Quaternion.AngleAxis(bone.channels[5].values[0], new Vector3(0f, 0f, 1f));

        // Multiplies in the order Z, X, Y, matching GetFrame; changing the order changes every
        // pose.
        var rotation = qZ * qX * qY;
        
        AnimationUtil.ChangeBasisZ(pos, rotation, out var newPos, out var newRot);

        t.transform.localRotation = newRot;
        t.transform.localPosition = newPos * 0.01f;
        
        
        for (int i = 0; i < bone.children.Count; i++) {
            CreateBoneObject(bone.children[i], t.transform);
        }
    }

    private void AddBone(BVHParser.BVHBone bone) {
        // Dictionary.Add throws on a repeated bone name, so bone names in the BVH must be unique.
        bvhBones.Add(bone.name, bone);
        
        for (int i = 0; i < bone.children.Count; i++) {
            AddBone(bone.children[i]);
        }
    }

    /// <summary>
    /// Maps an output frame at fps to a source frame, truncating. For example, with FrameTime 1/120
    /// the rate is 120, so fps 30 and frame 10 give 10·120/30 = 40.
    /// </summary>
    public int GetFrameIndex(int fps, int frame) {
        var frameRate = 1f / FrameTime;
        return (int)((frame * frameRate) / fps);
    }

    /// <summary>
    /// Length of the clip in output frames, rounded. For example, 30 fps · 240 frames · 1/120 s =
    /// 60.
    /// </summary>
    public static int GetFrameCount(BvhAnimation bvhAnimation, int fps) {
        return Mathf.RoundToInt(fps * bvhAnimation.FrameCount * bvhAnimation.FrameTime);
    }
    
    public void GetFrame(int fps, int frame, string boneName, out Vector3 localPosition, out Quaternion localRotation) {
        if (bvhBones.TryGetValue(boneName, out var bone)) {
            frame = GetFrameIndex(fps, frame);
            GetFrame(frame, bone, out localPosition, out localRotation);
        } else {
            // Throws for any name missing from bvhBones, so every skeletonDef bone must exist in
            // the BVH.
            throw new Exception($"Not found bone with name {boneName}");
        }
    }
    
    /// <summary>
    /// Uses the raw BVH frame index with no fps resampling.
    /// </summary>
    public void GetFrame(int frame, string boneName, out Vector3 localPosition, out Quaternion localRotation) {
        if (bvhBones.TryGetValue(boneName, out var bone)) {
            GetFrame(frame, bone, out localPosition, out localRotation);
        } else {
            throw new Exception($"Not found bone with name {boneName}");
        }
    }

    /// <summary>
    /// Expects at least six channels, with per-frame values indexable by frame. No basis change is
    /// done here.
    /// </summary>
    public static void GetFrame(int frame, BVHParser.BVHBone bvhBone, out Vector3 localPosition, out Quaternion localRotation) {
        var pos = bvhBone.channels[0].enabled ? new Vector3(bvhBone.channels[0].values[frame], bvhBone.channels[1].values[frame], bvhBone.channels[2].values[frame]) :  new Vector3(bvhBone.offsetX, bvhBone.offsetY, bvhBone.offsetZ);
        var qX = Quaternion.AngleAxis(bvhBone.channels[3].values[frame], new Vector3(1f, 0f, 0f));
        var qY = Quaternion.AngleAxis(bvhBone.channels[4].values[frame], new Vector3(0f, 1f, 0f));
        var qZ = Quaternion.AngleAxis(bvhBone.channels[5].values[frame], new Vector3(0f, 0f, 1f));
        
        var rotation = qZ * qX * qY;

        localPosition = pos  * 0.01f;
        localRotation = rotation;
    }
    
    /// <summary>
    /// Rotation layout is frame-major: bone j of frame i starts at (i·boneCount + j)·4. For
    /// example, with two bones, frame 1 and bone 1 start at 12.
    /// </summary>
    public static void WriteToBuffer(int fps, BvhAnimation bvhAnimation, SkeletonDef skeletonDef, out float[] positions, out float[] rotations) {
        var framesCount = GetFrameCount(bvhAnimation, fps);
        
        var positionsCount = framesCount * 3;
        var rotationsCount = framesCount * skeletonDef.bones.Count * 4;
        
        positions = new float[positionsCount];
        rotations = new float[rotationsCount];

        int posIndex = 0;
        int rotIndex = 0;
        
        for (int i = 0; i < framesCount; i++) {
            for (int j = 0; j < skeletonDef.bones.Count; j++) {
                var boneName = skeletonDef.bones[j].name;
                bvhAnimation.GetFrame(fps, i, boneName, out var pos, out var rot);

                // Only the first skeletonDef bone contributes a position, which is why the
                // positions buffer holds three floats per frame.
                if (j == 0) {
                    positions[posIndex + 0] = pos.x;
                    positions[posIndex + 1] = pos.y;
                    positions[posIndex + 2] = pos.z;

                    posIndex += 3;
                }

                rotations[rotIndex + 0] = rot.x;
                rotations[rotIndex + 1] = rot.y;
                rotations[rotIndex + 2] = rot.z;
                rotations[rotIndex + 3] = rot.w;

                rotIndex += 4;
            }
        }

    }
    
    /// <summary>
    /// Reads count consecutive raw frames starting at frame. The caller must keep frame + count
    /// within the BVH frame range.
    /// </summary>
    public static void WriteToBuffer(int frame, int count, BvhAnimation bvhAnimation, SkeletonDef skeletonDef, out float[] positions, out float[] rotations) {
        var framesCount = count;
        
        var positionsCount = framesCount * 3;
        var rotationsCount = framesCount * skeletonDef.bones.Count * 4;
        
        positions = new float[positionsCount];
        rotations = new float[rotationsCount];

        int posIndex = 0;
        int rotIndex = 0;
        
        for (int i = 0; i < framesCount; i++) {
            for (int j = 0; j < skeletonDef.bones.Count; j++) {
                var boneName = skeletonDef.bones[j].name;
                bvhAnimation.GetFrame(frame + i, boneName, out var pos, out var rot);

                if (j == 0) {
                    positions[posIndex + 0] = pos.x;
                    positions[posIndex + 1] = pos.y;
                    positions[posIndex + 2] = pos.z;

                    posIndex += 3;
                }

                rotations[rotIndex + 0] = rot.x;
                rotations[rotIndex + 1] = rot.y;
                rotations[rotIndex + 2] = rot.z;
                rotations[rotIndex + 3] = rot.w;

                rotIndex += 4;
            }
        }

    }


    public void AdjustPositionsAndWriteToBuffer(int fps, SkeletonDef skeletonDef, List<Transform> poseBones, out float[] positions, out float[] rotations) {
        WriteToBuffer(fps, this, skeletonDef, out positions, out rotations);
        
        AdjustPositions(positions, poseBones);
    }

    /// <summary>
    /// Shifts every root position by one delta, so that the BVH Hips offset (scaled by 0.01) lands
    /// on the pose's first bone local position after ChangeBasisX. Expects positions to hold x, y
    /// and z triples, and poseBones to be non-empty.
    /// </summary>
    public void AdjustPositions(float[] positions, List<Transform> poseBones) {
        var hips = bvhBones["Hips"];
        var bvhBasePosition = new Vector3(hips.offsetX, hips.offsetY, hips.offsetZ) * 0.01f;

        var shouldBasePosition = poseBones[0].localPosition;
        
        AnimationUtil.ChangeBasisX(shouldBasePosition, Quaternion.identity, out shouldBasePosition,
            out var shouldBaseRotation);

        var delta = shouldBasePosition - bvhBasePosition;
        
        for (int i = 0; i < positions.Length; i += 3) {
            positions[i + 0] += delta.x;
            positions[i + 1] += delta.y;
            positions[i + 2] += delta.z;
        }
    }
}
