using Unity.Mathematics;
using UnityEngine.Animations;

/// <summary>
/// One leg's bind-pose correction for RestOffsetJob: the foot and ball
/// rotation deltas and their bone indices. Plain data.
/// </summary>
public struct RestOffsetLeg {
    public int footIndex;
    public int ballIndex;
    public quaternion footDelta;
    public quaternion ballDelta;
    public bool present;
    public TransformStreamHandle foot;
    public TransformStreamHandle ball;
}
