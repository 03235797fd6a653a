/*
 * Carries a source bone's motion over to a target transform. The constructor captures the inverse
 * of the source's rest local transform, the target's world rotation relative to the source, and
 * the target's rest local transform. Update takes the source's change from rest, maps it through
 * that rotation and applies it on top of the target's rest pose.
 */
using UnityEngine;
using UnityEngine.Animations.Rigging;

public class TransformDriver
{
    public Transform target;
        
    private Quaternion sourceToPivotRot;
    private AffineTransform sourceInvLocal;
    private AffineTransform targetLocal;
    
    public TransformDriver(Transform target, Vector3 sourceLocalPos, Quaternion sourceLocalRotation, Vector3 sourceWorldPos, Quaternion sourceWorldRotation)
    {
        this.target = target;
        var sourceLocal = new AffineTransform(sourceLocalPos, sourceLocalRotation);
        sourceInvLocal = sourceLocal.Inverse();
        var sourceWorld = new AffineTransform(sourceWorldPos, sourceWorldRotation);
        var targetWorld = new AffineTransform(target.position, target.rotation);
        sourceToPivotRot = sourceWorld.InverseMul(targetWorld).rotation;
        
        targetLocal = new AffineTransform(target.localPosition, target.localRotation);
    }
    
    public void Update(Vector3 sourceLocalPos, Quaternion sourceLocalRotation)
    {
        // Calc frame source bone local transform
        var nextSourceLocal = new AffineTransform(sourceLocalPos, sourceLocalRotation);
        // Conjugating by the captured rotation moves the delta from the source's axes into the
        // target's. At the rest pose the delta is the identity, so the target returns to
        // targetLocal.
        var nextTargetLocal = Quaternion.Inverse(sourceToPivotRot) * (sourceInvLocal * nextSourceLocal) * sourceToPivotRot;
        nextTargetLocal = targetLocal * nextTargetLocal;
        target.localPosition = nextTargetLocal.translation;
        target.localRotation = nextTargetLocal.rotation;
    }
}
