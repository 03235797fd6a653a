/*
 * Each frame, rotates the target by the source's local rotation change since Awake, expressed in
 * the target's axes; positions are not touched.
 */
using UnityEngine;

public class TransformTargetOnlyRotation : MonoBehaviour
{
	public Transform target;
	public Transform source;

	private Quaternion sourceToPivotRot;
	private Quaternion sourceInvLocal;
	private Quaternion targetLocal;

	public void Awake()
	{
		Quaternion sourceLocalRotation = source.localRotation;
		Quaternion sourceWorldRotation = source.rotation;
		sourceInvLocal = Quaternion.Inverse(sourceLocalRotation);
		sourceToPivotRot = Quaternion.Inverse(sourceWorldRotation) * target.rotation;
		targetLocal = target.localRotation;
	}

	public void Update()
	{
		Quaternion sourceLocalRotation = source.localRotation;
		// Conjugating by the source-to-target rotation from Awake turns a rotation about a source
		// axis into one about the matching target axis.
		Quaternion targetLocalRotation = Quaternion.Inverse(sourceToPivotRot) * (sourceInvLocal * sourceLocalRotation) * sourceToPivotRot;
		targetLocalRotation = targetLocal * targetLocalRotation;
		target.localRotation = targetLocalRotation;
	}
}
