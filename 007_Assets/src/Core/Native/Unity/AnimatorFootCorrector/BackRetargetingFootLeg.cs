using Unity.Mathematics;

// One Obtebex leg for the back-retargeting foot correction: bone indices and offsets, bind ball heights and the knee axis.
public struct BackRetargetingFootLeg
{
    public int thighIndex;
    public int calfIndex;
    public int footIndex;

    public float3 offThigh;
    public float3 offCalf;
    public float3 offFoot;
    public float3 offBall;

    public float charBallBindY;
    public float obtebexBallBindY;
    public float legScale;

    public float3 kneeAxisThighLocal;
}
