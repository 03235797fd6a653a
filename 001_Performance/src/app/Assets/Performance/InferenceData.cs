using UnityEngine;

public class InferenceData : MonoBehaviour
{
    public bool isTimingEnabled;
    public bool isAnimationRolloutActive;
    public bool isInBetweenRolloutActive;
    public float animationMs = -1f;
    public float inBetweenMs = -1f;
}
