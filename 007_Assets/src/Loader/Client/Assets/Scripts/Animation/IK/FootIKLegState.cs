using Unity.Mathematics;

// One leg's contact and lock state, carried between frames. The default value is a released foot.
public struct FootIKLegState
{
    public bool inContact;
    public bool locked;
    public bool lockBlocked;
    public float smoothedLift;
    public float smoothedSpeed;
    public float lockBlend;
    public float peakLift;
    public float peakSpeed;
    public float reachRatio;
    public float2 lockAnchor;
    public quaternion lockAnchorRotation;

    public bool hasLastObtebexBall;
    public float3 lastObtebexBall;
}
