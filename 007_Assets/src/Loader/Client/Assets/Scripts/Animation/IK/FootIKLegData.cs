using Unity.Mathematics;
using UnityEngine.Animations;

// One leg's bind-time data for FootIKAnimationJob: character handles, Obtebex bone offsets and rest heights.
public struct FootIKLegData
{
    public TransformStreamHandle charThigh;
    public TransformStreamHandle charCalf;
    public TransformStreamHandle charFoot;
    public TransformStreamHandle charBall;

    public float3 kneeAxisThighLocal;

    public int pelvisIndex;
    public int thighIndex;
    public int calfIndex;
    public int footIndex;

    public float3 obtebexThighOffset;
    public float3 obtebexCalfOffset;
    public float3 obtebexFootOffset;
    public float3 obtebexBallOffset;
    public float obtebexRestBallY;
    public float charBallBindY;

    public float legScale;
    public float obtebexLegLength;
    public float charLegLength;

    public float3 footDownLocal;
    public float ankleBindY;

    public float3 heelBackLocalDir;
    public float3 ballDownLocal;
    public float3 toeTipLocal;
    public float toeTipBindY;
    public bool hasToe;
}
