using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;

/// <summary>
/// Main-thread side of the bind-pose correction: native data the job reads
/// each frame (per-leg deltas and the pelvis lift), the captured scene
/// defaults, and the derived world-space lift for PropsRoot.
/// </summary>
public class RestOffsetJobData {

    public const int LEFT = 0;
    public const int RIGHT = 1;

    /// <summary>The two legs the job corrects, LEFT then RIGHT.</summary>
    public NativeArray<RestOffsetLeg> legs;
    public NativeReference<float3> pelvisLocalLift;
    /// <summary>
    /// Written on the main thread by SetLift. The job does not read it.
    /// </summary>
    public float3 worldLift;

    /// <summary>Feet bind pose of the scene's own Animator bones.</summary>
    public FeetRestPose defaultPose;

    /// <summary>Releases the native legs and lift.</summary>
    public void Destroy() {
        // Disposing while a graph still runs the job leaves the job with freed memory, so destroy
        // the graph first.
        if (legs.IsCreated) {
            legs.Dispose();
        }
        if (pelvisLocalLift.IsCreated) {
            pelvisLocalLift.Dispose();
        }
    }
}
