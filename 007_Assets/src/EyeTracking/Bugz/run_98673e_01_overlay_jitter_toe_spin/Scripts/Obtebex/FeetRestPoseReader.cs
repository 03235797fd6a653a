using UnityEngine;

/// <summary>
/// One foot's bind-pose values: the foot and ball bones' local rotations captured at a
/// known pose. Plain data.
/// </summary>
public class FeetRestPoseLeg {
    /// <summary>
    /// When false, the rotation fields keep whatever they held before, so readers must check
    /// present first.
    /// </summary>
    public bool present;
    public Quaternion footLocalRotation;
    public Quaternion ballLocalRotation;
}

/// <summary>
/// A scene's complete feet bind pose: one leg per foot plus pelvis. Plain data.
/// </summary>
public class FeetRestPose {
    public bool hasPelvis;
    public Vector3 pelvisLocalPosition;
    public FeetRestPoseLeg left = new FeetRestPoseLeg();
    public FeetRestPoseLeg right = new FeetRestPoseLeg();
}

/// <summary>
/// Reads feet bind-pose values from Unity transforms.
/// </summary>
public static class FeetRestPoseReader {

    /// <summary>Fills one leg from a foot bone and its ball child. Either null -> not present.</summary>
    public static void ReadLeg(Transform foot, Transform ball, FeetRestPoseLeg leg) {
        leg.present = foot != null && ball != null;
        if (!leg.present) {
            return;
        }
        leg.footLocalRotation = foot.localRotation;
        leg.ballLocalRotation = ball.localRotation;
    }

    /// <summary>Fills the pelvis from its bone. Null -> not present.</summary>
    public static void ReadPelvis(Transform pelvis, FeetRestPose pose) {
        // As with legs, pelvisLocalPosition is stale when hasPelvis is false.
        pose.hasPelvis = pelvis != null;
        if (!pose.hasPelvis) {
            return;
        }
        pose.pelvisLocalPosition = pelvis.localPosition;
    }
}
