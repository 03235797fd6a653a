/*
 * Eases the two-child mixing camera's weight toward targetWeight each frame. Child 0 gets the
 * weight and child 1 gets the rest.
 */
using Unity.Cinemachine;
using Unity.Mathematics;
using UnityEngine;

public class CameraDistanceController : MonoBehaviour
{
    public CinemachineMixingCamera mixingCamera;

    [Range(1, 25)] public int decay;
    [Range(0f, 1f)] public float targetWeight = 1f;
    private float currentWeight = 1f;

    public void Awake()
    {
        // Starts at the target, so no blend plays on the first frame.
        currentWeight = targetWeight;
    }

    public void Update()
    {
        currentWeight = math.lerp(currentWeight, targetWeight, AnimationUtil.GetInterpolationFactor(decay));

        mixingCamera.SetWeight(0, currentWeight);
        mixingCamera.SetWeight(1, 1f - currentWeight);
    }
}
