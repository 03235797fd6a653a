using System.Collections.Generic;
using Unity.Cinemachine;
using UnityEngine;
using static AICharacterController;
using HumanoidBone = BoneTypeObtebex;

/// <summary>Captures a Follow camera's framing on the reference binding pose and
/// reproduces it on a target character.</summary>
public static class RenderAppCameraFraming
{
    /// <summary>Reads the reference pose the Follow camera was tuned on: which virtual bone it
    /// tracks, the whole-mesh height, and where the tracked bone sits within that height.</summary>
    public static CameraFramingReference CaptureFollowReference(CinemachineCamera followCamera,
        BindingPose referenceBindingPose)
    {
        Bounds bounds = CharacterMeshBounds.Measure(referenceBindingPose.gameObject, null);
        Transform trackingTarget = followCamera.Target.TrackingTarget;
        return new CameraFramingReference
        {
            followBoneIndex = referenceBindingPose.bones.IndexOf(trackingTarget),
            height = bounds.size.y,
            followAnchorHeightRatio = (trackingTarget.position.y - bounds.min.y) / bounds.size.y,
            followDistance = followCamera.GetComponent<CinemachinePositionComposer>().CameraDistance,
            followNearClip = followCamera.Lens.NearClipPlane,
        };
    }

    /// <summary>Re-frames the Follow camera for the current target character, so the same
    /// normalized portion of the frame stays occupied at any character height.</summary>
    public static void FitFollowCamera(CinemachineCamera followCamera,
        CameraFramingReference reference, CharacterData characterData)
    {
        BonesMapping bonesMapping = characterData.animationData.bonesMapping;
        Bounds targetBounds = CharacterMeshBounds.Measure(characterData.gameObject,
            bonesMapping.bindingPose.transform);
        // Distance and near clip scale linearly with height, so at a fixed field of view the
        // character fills the same share of the frame. A 0.9 character against a 1.8 reference
        // gives 0.5, turning a distance of 3 into 1.5.
        float scale = targetBounds.size.y / reference.height;
        Debug.Log($"[RenderApp] Character height {targetBounds.size.y:f3}, reference {reference.height:f3}, " +
                  $"camera scale {scale:f3}, follow bone {reference.followBoneIndex}");

        // Every call instantiates a new camera skeleton and anchor; nothing here removes the ones
        // from earlier calls.
        List<Transform> cameraRigBones = CloneVirtualSkeleton(bonesMapping);

        float anchorHeight =
            targetBounds.min.y + reference.followAnchorHeightRatio * targetBounds.size.y;
        Transform followedBone = cameraRigBones[reference.followBoneIndex];
        Vector3 followAnchorPosition = followedBone.position;
        // Only the height is replaced; x and z come from the cloned bone, and the anchor is
        // parented to it so it moves with that bone.
        followAnchorPosition.y = anchorHeight;
        followCamera.Target.TrackingTarget =
            CreateAnchor(followCamera.name, followedBone, followAnchorPosition);

        followCamera.GetComponent<CinemachinePositionComposer>().CameraDistance =
            reference.followDistance * scale;
        followCamera.Lens.NearClipPlane = reference.followNearClip * scale;
    }

    /// <summary>Supports closeup head framing with same aspect ratio on the final render.<br/>
    /// Also makes the camera follow the head.</summary>
    /// <param name="headFrameFraction">Head size relative to frame height</param>
    public static void FitFaceCamera(CinemachineCamera faceCamera, float headFrameFraction, CharacterData characterData)
    {
        Transform anchor = CreateFaceCameraAnchor(faceCamera, headFrameFraction, characterData);
        Transform cameraTransform = faceCamera.transform;
        // Parenting without keeping world position, then zeroing the local pose, puts the camera
        // exactly on the anchor. The camera then inherits the anchor's rotation and movement.
        cameraTransform.SetParent(anchor, false);
        cameraTransform.localPosition = Vector3.zero;
        cameraTransform.localRotation = Quaternion.identity;
    }
    
    /// <summary>Positions an anchor so the character's head is centered and framed at <paramref name="headFrameFraction"/>
    /// of the vertical view.</summary>
    /// <remarks>The anchor's direction matches the face camera's look direction.</remarks>
    public static Transform CreateFaceCameraAnchor(CinemachineCamera faceCamera, float headFrameFraction, CharacterData characterData)
    {
        BonesMapping bonesMapping = characterData.animationData.bonesMapping;
        Transform head = bonesMapping.targetBones[(int)HumanoidBone.HEAD];
        Bounds headBounds = MeasureHeadVertices(characterData.gameObject,
            bonesMapping.bindingPose.transform, head);
        // Frame height at unit distance. With a 60° field of view this is 2·tan30° ≈ 1.155, so a
        // 0.25 head at fraction 0.75 needs a distance of 0.25 / 0.866 ≈ 0.289. A fraction of zero
        // divides by zero.
        float verticalViewSize = 2f * Mathf.Tan(faceCamera.Lens.FieldOfView * 0.5f * Mathf.Deg2Rad);
        float distance = headBounds.size.y / (headFrameFraction * verticalViewSize);
        Debug.Log($"[RenderApp] Head height {headBounds.size.y:f3}, face camera distance {distance:f3}");

        Quaternion lookDirection = faceCamera.transform.rotation;
        Transform anchor = CreateAnchor(faceCamera.name, head, headBounds.center);
        anchor.rotation = lookDirection;
        anchor.position = headBounds.center - lookDirection * Vector3.forward * distance;
        return anchor;
    }

    /// <summary>Bounds of the renderer vertices weighted to the head bone.</summary>
    /// <remarks>Renderers under <paramref name="excludedSubtree"/> are skipped.<br/>
    /// Vertices below the neck bone are excluded.</remarks>
    private static Bounds MeasureHeadVertices(GameObject root, Transform excludedSubtree, Transform head)
    {
        float neckHeight = head.parent.position.y;
        bool found = false;
        // With no qualifying vertex, this default zero-size box at the origin is returned, which
        // yields a distance of zero in CreateFaceCameraAnchor.
        Bounds result = default;
        Mesh mesh = new Mesh();
        foreach (SkinnedMeshRenderer skinnedMeshRenderer in root.GetComponentsInChildren<SkinnedMeshRenderer>())
        {
            if (!skinnedMeshRenderer.enabled || skinnedMeshRenderer.transform.IsChildOf(excludedSubtree))
            {
                continue;
            }
            Transform[] bones = skinnedMeshRenderer.bones;
            bool[] bonesAreHead = new bool[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                // IsChildOf is also true for the head itself, so the head and everything below it
                // count; null bone slots never do.
                bonesAreHead[i] = bones[i] != null && bones[i].IsChildOf(head);
            }
            BoneWeight[] boneWeights = skinnedMeshRenderer.sharedMesh.boneWeights;
            skinnedMeshRenderer.BakeMesh(mesh);
            Vector3[] localVertices = mesh.vertices;
            Transform meshTransform = skinnedMeshRenderer.transform;
            Matrix4x4 pose = Matrix4x4.TRS(meshTransform.position, meshTransform.rotation, Vector3.one);
            for (int vertex = 0; vertex < boneWeights.Length; vertex++)
            {
                // Only the first bone influence of each vertex decides whether it belongs to the
                // head.
                if (!bonesAreHead[boneWeights[vertex].boneIndex0])
                {
                    continue;
                }
                Vector3 position = pose.MultiplyPoint3x4(localVertices[vertex]);
                if (position.y < neckHeight)
                {
                    continue;
                }
                if (found)
                {
                    result.Encapsulate(position);
                }
                else
                {
                    result = new Bounds(position, Vector3.zero);
                    found = true;
                }
            }
        }
        Object.Destroy(mesh);
        return result;
    }

    /// <summary>Creates an anchor transform under <paramref name="parent"/>.</summary>
    private static Transform CreateAnchor(string cameraName, Transform parent, Vector3 position)
    {
        Transform anchor = new GameObject("CameraAnchor " + cameraName).transform;
        anchor.SetParent(parent, false);
        anchor.position = position;
        return anchor;
    }

    /// <summary>Clones the virtual skeleton as a camera-only rig.<br/>
    /// Removes the virtual bone drivers.<br/>
    /// The returned bones are in virtual-bone order.</summary>
    private static List<Transform> CloneVirtualSkeleton(BonesMapping bonesMapping)
    {
        Transform rootBone = bonesMapping.virtualBones[0];
        GameObject cameraSkeletonPrism = Object.Instantiate(rootBone.gameObject, rootBone.parent);
        // Instantiate appends a suffix to the clone's name, so restoring the source name lets the
        // root be found by name below. It is renamed once the lookup is built.
        cameraSkeletonPrism.name = rootBone.name;
        foreach (VirtualBoneDriver virtualBoneDriver in cameraSkeletonPrism
                     .GetComponentsInChildren<VirtualBoneDriver>())
        {
            // Object.Destroy is deferred to the end of the frame, so the drivers still exist until
            // then.
            Object.Destroy(virtualBoneDriver);
        }
        Dictionary<string, Transform> boneByName = new Dictionary<string, Transform>();
        foreach (Transform candidate in cameraSkeletonPrism.GetComponentsInChildren<Transform>())
        {
            // Lookup is by name, so a duplicate name keeps the last transform found. A virtual
            // bone with no match throws KeyNotFoundException.
            boneByName[candidate.name] = candidate;
        }
        List<Transform> cameraRigBones = new List<Transform>(bonesMapping.virtualBones.Count);
        foreach (Transform virtualBone in bonesMapping.virtualBones)
        {
            cameraRigBones.Add(boneByName[virtualBone.name]);
        }
        cameraSkeletonPrism.name = "CameraSkeleton";
        // Weight point at the hips
        cameraRigBones[0].position = bonesMapping.targetBones[0].position;
        return cameraRigBones;
    }
}
