/*
 * Maps a source bone's local pose onto a target bone. The constructor records the bind poses of
 * both bones. Transform takes the source's change from its bind local pose, turns it into the
 * target's axes and applies it on top of the target's bind local pose. InvTransform runs the same
 * mapping backwards, and Update stores Transform's result in the current fields. Position offsets
 * from the bind pose are scaled per axis by positionScale, and with bonesScaled100 target
 * positions are worked on at 100 times their size.
 */
using UnityEngine;
using UnityEngine.Animations.Rigging;

public struct TransformHandleDriver
{
	public TransformHandleDriver(Vector3 targetLocalPos, Quaternion targetLocalRotation, Vector3 targetWorldPos, Quaternion targetWorldRotation, Vector3 sourceLocalPos, Quaternion sourceLocalRotation, Vector3 sourceWorldPos, Quaternion sourceWorldRotation, Vector3 positionScale, bool bonesScaled100)
	{
		this.positionScale = positionScale;
		this.bonesScaled100 = bonesScaled100;
		initSourceLocalPos = sourceLocalPos; // store for position scaling
		if (bonesScaled100)
		{
			// The target bind position is kept in 100x units, so Transform's final 0.01 multiply
			// returns to the bone's own units; e.g. 0.02 is stored as 2.
			targetLocalPos *= 100f;
		}
		sourceLocalPos = ScalePos(sourceLocalPos, positionScale, initSourceLocalPos);
		AffineTransform sourceLocalTransform = new AffineTransform(sourceLocalPos, sourceLocalRotation);
		sourceInvLocal = sourceLocalTransform.Inverse();
		AffineTransform sourceWorldTransfrom = new AffineTransform(sourceWorldPos, sourceWorldRotation);
		AffineTransform targetWorldTransfrom = new AffineTransform(targetWorldPos, targetWorldRotation);
		// The target's world rotation relative to the source's world rotation; it carries the
		// source's local delta into the target's axes.
		sourceToPivotRot = sourceWorldTransfrom.InverseMul(targetWorldTransfrom).rotation;

		targetLocal = new AffineTransform(targetLocalPos, targetLocalRotation);

		currentLocalPosition = targetLocalPos;
		currentLocalRotation = targetLocalRotation;
	}

	public void Update(Vector3 sourceLocalPos, Quaternion sourceLocalRotation)
	{
		(currentLocalPosition, currentLocalRotation) = Transform(sourceLocalPos, sourceLocalRotation);
	}

	public (Vector3, Quaternion) Transform(Vector3 sourceLocalPos, Quaternion sourceLocalRotation)
	{
		AffineTransform sourceLocalTransform = new AffineTransform(sourceLocalPos, sourceLocalRotation);
		// The source's change since bind (sourceInvLocal times the current local pose) is
		// conjugated by sourceToPivotRot, so a turn about a source axis becomes a turn about the
		// matching target axis; an unmoved source gives identity and the target keeps its bind
		// pose.
		AffineTransform targetLocalTransform = Quaternion.Inverse(sourceToPivotRot) * (sourceInvLocal * sourceLocalTransform) * sourceToPivotRot;
		targetLocalTransform = targetLocal * targetLocalTransform;
		Vector3 updatedLocalPos = targetLocalTransform.translation;
		// Only the offset from the target bind position is scaled; e.g. bind (0,0,0), computed
		// (1,2,0) and positionScale (2,1,1) give (2,2,0).
		updatedLocalPos = ScalePos(updatedLocalPos, positionScale, targetLocal.translation);
		if (bonesScaled100)
		{
			updatedLocalPos *= 0.01f;
		}
		Quaternion updatedLocalRot = targetLocalTransform.rotation;
		return (updatedLocalPos, updatedLocalRot);
	}

	public (Vector3, Quaternion) InvTransform(Vector3 newLocalPos, Quaternion newLocalRotation)
	{
		if (bonesScaled100)
		{
			newLocalPos *= 100f;
		}
		// Reciprocal scale undoes Transform's scaling; a zero component in positionScale gives an
		// infinite reciprocal.
		Vector3 invScale = new Vector3(1f / positionScale.x, 1f / positionScale.y, 1f / positionScale.z);
		newLocalPos = ScalePos(newLocalPos, invScale, targetLocal.translation);
		AffineTransform sourceLocalTransform = new AffineTransform(newLocalPos, newLocalRotation);
		sourceLocalTransform = targetLocal.Inverse() * sourceLocalTransform;
		// Undoes the conjugation and reapplies the source bind local pose, mirroring Transform's
		// steps in reverse order.
		AffineTransform targetLocalTransform = sourceInvLocal.Inverse() * (sourceToPivotRot * sourceLocalTransform * Quaternion.Inverse(sourceToPivotRot));
		return (targetLocalTransform.translation, targetLocalTransform.rotation);
	}

	// cannot be a method of TransformDriver because it is a structure and with bursting will clone it inside every method
	private static Vector3 ScalePos(Vector3 localPos, Vector3 positionScale, Vector3 initLocalPos)
	{
		// Keeps initLocalPos fixed and stretches the offset from it; e.g. init (1,0,0), pos
		// (2,0,0) and scale (3,1,1) give (4,0,0).
		localPos = initLocalPos + Vector3.Scale(localPos - initLocalPos, positionScale);
		return localPos;
	}

	public AffineTransform targetLocal;    // target bone local pos and rotation
	public Quaternion sourceToPivotRot;
	public AffineTransform sourceInvLocal;
	public Vector3 currentLocalPosition;
	public Quaternion currentLocalRotation;

	// user facing settings
	public bool bonesScaled100; // i.e. the Rigify style skeleton, where the target position is multiplied by 100 
	public Vector3 positionScale;
	public Vector3 initSourceLocalPos; // local pos of the source affected when updating the GUI
}
