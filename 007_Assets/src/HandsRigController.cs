/*
 * Blends the hand rig weight toward 1 while any trigger collider overlaps and toward 0 otherwise.
 * It counts trigger enters and exits, and eases the weight each frame by a factor from
 * AnimationUtil.
 */
using UnityEngine.Animations.Rigging;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Serialization;

public class HandsRigController : MonoBehaviour
{
    public Rig handRig;
    
    public float targetRigWeight;
    public int triggerCount;

    public void Update()
    {
        const float lerpSpeed = 12;
        var lerpFactor = AnimationUtil.GetInterpolationFactor(lerpSpeed);
        targetRigWeight = triggerCount > 0 ? 1 : 0;
        handRig.weight = math.lerp(handRig.weight, targetRigWeight, lerpFactor);
    }

    void OnTriggerEnter(Collider other)
    {
        triggerCount++;
    }
    
    void OnTriggerExit(Collider other)
    {
        triggerCount--;
    }
}
