using System.Collections.Generic;
using Unity.Cinemachine;
using Unity.Mathematics;
using UnityEngine;

/// <summary>
/// Marker: when the character's height changes, this virtual camera is shifted by Δheight along world Y only (x/z unchanged).
/// Add to a GameObject that has the <see cref="CinemachineVirtualCameraBase"/> — e.g. on the camera settings object next
/// to the camera holder.
/// </summary>
public class CameraFollowsHeightChange : MonoBehaviour { }

/// <summary>
/// Marker: when the character's height changes, this virtual camera's distance/ortho scaling reacts to the height ratio.
/// Currently applied by scaling <see cref="CinemachinePositionComposer.CameraDistance"/> on the camera component
/// (Ortho Height follows the composer distance).
/// </summary>
public class CameraKeepsCharacterHeight : MonoBehaviour { }

public static class CharacterHeightCamerasController {
    public const float SAME_OFFSET = 0.0001f;

    /// <summary>
    /// The applied offset is reset to zero, so the first Apply moves the cameras by the full
    /// offset. Inactive children are collected too. A marker without a virtual camera on its object
    /// adds a null entry.
    /// </summary>
    public static void Init(CharacterHeightCamerasData data, GameObject camerasRoot, float characterHeight) {
        data.characterHeight = characterHeight;
        data.appliedHeightOffset = float3.zero;
        
        data.followHeightChange.Clear();
        data.keepCharacterHeight.Clear();
        
        foreach (var f in camerasRoot.GetComponentsInChildren<CameraFollowsHeightChange>(true)) {
            data.followHeightChange.Add(f.GetComponent<CinemachineVirtualCameraBase>());
        }
        
        foreach (var f in camerasRoot.GetComponentsInChildren<CameraKeepsCharacterHeight>(true)) {
            data.keepCharacterHeight.Add(f.GetComponent<CinemachineVirtualCameraBase>());
        }
    }

    public static void Apply(CharacterHeightCamerasData data, float3 heightOffset) {
        var delta = heightOffset - data.appliedHeightOffset;

        // Squared lengths are compared, so no square root is needed. Offsets closer than 0.0001
        // count as unchanged, which skips small repeated updates.
        if (math.lengthsq(delta) < SAME_OFFSET * SAME_OFFSET) {
            return;
        }

        foreach (var camera in data.followHeightChange) {
            // A camera with no target is moved directly. A followed camera is warped instead, so
            // its damping does not smooth the jump.
            if (camera.Follow == null) {
                camera.transform.position += (Vector3)delta;
                continue;
            }

            camera.OnTargetObjectWarped(camera.Follow, delta);
        }

        // Relative to the last applied height, so repeated calls compose. Example: height 1.8
        // going from offset 0 to 0.2 gives 2.0 / 1.8 ≈ 1.11, and returning to 0 gives 1.8 / 2.0.
        var distanceMultiplier = (data.characterHeight + heightOffset.y) / (data.characterHeight + data.appliedHeightOffset.y);

        foreach (var camera in data.keepCharacterHeight) {
            // Requires a CinemachinePositionComposer on every camera in this list.
            camera.GetComponent<CinemachinePositionComposer>().CameraDistance *= distanceMultiplier;
            camera.OnTargetObjectWarped(camera.Follow, delta);
        }

        // Stored last so the next call's delta and ratio are measured from what was actually
        // applied.
        data.appliedHeightOffset = heightOffset;
    }
}

public class CharacterHeightCamerasData {
    public float characterHeight;
    public float3 appliedHeightOffset;

    public List<CinemachineVirtualCameraBase> followHeightChange = new();

    public List<CinemachineVirtualCameraBase> keepCharacterHeight = new();
}
