using UnityEngine;
using Unity.Cinemachine;

// Drives the shared screen-edge fade global for a character camera. The value follows the live weight of this
// camera's virtual camera under the active Cinemachine blend. "_ScreenEdgeFade" is the single shader global it writes.
[RequireComponent(typeof(CinemachineVirtualCameraBase))]
[DefaultExecutionOrder(1000)]
public class ScreenEdgeFade : MonoBehaviour
{
    private static readonly int ScreenEdgeFadeId = Shader.PropertyToID("_ScreenEdgeFade");

    private CinemachineVirtualCameraBase virtualCamera;

    // Combined weight of all instances for the current frame, so no instance overwrites another's contribution.
    private static float accumulatedWeight;

    private void Awake()
    {
        virtualCamera = GetComponent<CinemachineVirtualCameraBase>();
    }

    // Every Update runs before any LateUpdate, so the sum starts afresh each frame.
    private void Update()
    {
        accumulatedWeight = 0f;
    }

    // Runs late in the frame so the sampled weight comes after other components' updates.
    private void LateUpdate()
    {
        // Each instance writes the running total, so the last to run leaves the full sum: weights
        // 0.3 and 0.5 write 0.3, then 0.8. The clamp caps overlapping shots at 1.
        accumulatedWeight = Mathf.Clamp01(accumulatedWeight + LiveWeight(BrainFor(virtualCamera), virtualCamera));
        Shader.SetGlobalFloat(ScreenEdgeFadeId, accumulatedWeight);
    }

    // A deactivated shot must not keep its last non-zero weight on the global.
    private void OnDisable()
    {
        // Clears the global even while other instances still contribute; they write it again in
        // their next LateUpdate.
        Shader.SetGlobalFloat(ScreenEdgeFadeId, 0f);
    }

    // The brain currently driving this vcam's channel: live child, else a channel-valid sibling.
    private static CinemachineBrain BrainFor(CinemachineVirtualCameraBase camera)
    {
        int brainCount = CinemachineBrain.ActiveBrainCount;
        CinemachineBrain fallback = null;

        for (int i = 0; i < brainCount; i++)
        {
            CinemachineBrain candidate = CinemachineBrain.GetActiveBrain(i);
            // Brains without an output camera are skipped.
            if (candidate == null || candidate.OutputCamera == null) continue;
            if (candidate.IsLiveChild(camera)) return candidate;
            // Only the first brain with a valid channel is kept as the fallback.
            if (fallback == null && candidate.IsValidChannel(camera)) fallback = candidate;
        }

        return fallback;
    }

    // The overall liveness of this camera's vcam right now, read from the brain's current blend tree (nested
    // blends included). Without an active blend, the camera is fully live only if it is the brain's active one.
    private static float LiveWeight(CinemachineBrain activeBrain, CinemachineVirtualCameraBase camera)
    {
        if (activeBrain == null) return 0f;

        // While a solo camera is set, a camera is fully live only if it is the soloed one.
        ICinemachineCamera solo = CinemachineCore.SoloCamera;
        if (solo != null) return ReferenceEquals(solo, camera) ? 1f : 0f;

        CinemachineBlend activeBlend = activeBrain.ActiveBlend;
        if (activeBlend != null) return WeightInBlend(activeBlend, camera);

        return ReferenceEquals(activeBrain.ActiveVirtualCamera, camera) ? 1f : 0f;
    }

    private static float WeightInBlend(CinemachineBlend blend, ICinemachineCamera camera)
    {
        if (blend == null) return 0f;
        float bw = blend.BlendWeight;
        // CamB takes the blend weight and CamA the rest: at 0.25, this camera as CamB gets 0.25,
        // and as CamA gets 0.75.
        return WeightOnSide(blend.CamB, bw, camera) + WeightOnSide(blend.CamA, 1f - bw, camera);
    }

    private static float WeightOnSide(ICinemachineCamera side, float sideWeight, ICinemachineCamera camera)
    {
        if (ReferenceEquals(side, camera)) return sideWeight;
        // Nested blends multiply down. CamA holding a nested blend of weight 0.4, with this camera
        // as its CamB, gives 0.75 × 0.4 = 0.3.
        if (side is NestedBlendSource nested) return sideWeight * WeightInBlend(nested.Blend, camera);
        return 0f;
    }
}
