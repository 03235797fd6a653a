using Unity.Mathematics;

/// <summary>Gaze state kept between evaluations; job-side twin of GazeData.BlendShapesGazeData.</summary>
public struct BlendShapesGazeJobState {
    public float3 leftTargetGazePos;
    public float3 rightTargetGazePos;
    public float3 leftCurrentGazePos;
    public float3 rightCurrentGazePos;
    public bool lookAtCamera;
    public float endLookAtCameraTime;
    public float endBreakTime;
}
