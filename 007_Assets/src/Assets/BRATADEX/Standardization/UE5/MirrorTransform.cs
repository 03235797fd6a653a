/*
 * Mirrors this transform's rotation, and optionally its position, onto mirrorTarget across the
 * plane given by planeNormal. Init must run first. It records the source's local X and Z axes, and
 * where their reflected world directions lie in the target's local space in the current pose.
 * Mirror then reflects the source's current axes and rotates the target until its recorded axes
 * follow them.
 */
using UnityEngine;

[ExecuteInEditMode]
public class MirrorTransform : MonoBehaviour
{
	public Transform mirrorTarget;
	public Vector3 planeNormal;
	
	public bool mirrorPositions = false;
	
	[HideInInspector] public bool inited;
	
	public Vector3 sourceLocalAxis1;
	public Vector3 sourceLocalAxis2;
	public Vector3 targetLocalAxis1;
	public Vector3 targetLocalAxis2;
	
	[HideInInspector]public Matrix4x4 sourceLocalSpaceToTargetLocalSpace;
	[HideInInspector]public Vector3 localPlaneNormal;

	public Vector3 centerPos;
	private Vector3 reflect;
	private Vector3 reflect2;

	public void Init(Vector3 planeNormal)
	{
		Transform sourceTransform = transform;
		this.planeNormal = planeNormal;
		
		sourceLocalAxis1 = new Vector3(1,0,0);
		var worldAxis1 = sourceTransform.TransformDirection(sourceLocalAxis1);
		var mirroredAxis1 = GetReflectDir(planeNormal, worldAxis1).normalized;
		targetLocalAxis1 = mirrorTarget.InverseTransformDirection(mirroredAxis1);
		
		sourceLocalAxis2 = new Vector3(0,0,1);
		var worldAxis2 = sourceTransform.TransformDirection(sourceLocalAxis2);
		var mirroredAxis2 = GetReflectDir(planeNormal, worldAxis2).normalized;
		targetLocalAxis2 = mirrorTarget.InverseTransformDirection(mirroredAxis2);
		
		// Maps points from the source's local space into the target's local space, as the two
		// stood at Init.
		sourceLocalSpaceToTargetLocalSpace = mirrorTarget.worldToLocalMatrix * sourceTransform.localToWorldMatrix;
		localPlaneNormal = sourceTransform.InverseTransformDirection(planeNormal);

		if (mirrorPositions)
		{
			// The mirror centre is the midpoint of the two positions at Init and stays fixed
			// afterwards.
			centerPos = (sourceTransform.position + mirrorTarget.position) * 0.5f;
		}

		inited = true;
	}

	public void Mirror()
	{
		// A missing target clears inited, so Init must run again once a target is assigned.
		if (mirrorTarget == null)
		{
			inited = false;
			return;
		}
		
		if (!inited)
		{
			Debug.LogError("MirrorTransform is not inited");
			return;
		}
		Mirror(planeNormal, transform, sourceLocalAxis1, sourceLocalAxis2, mirrorTarget, targetLocalAxis1, targetLocalAxis2);

		if (mirrorPositions)
		{
			// For example, with centre (0, 1, 0), normal (1, 0, 0) and the source at (0.2, 1, 0),
			// the offset flips to (-0.2, 0, 0) and the target moves to (-0.2, 1, 0).
			Vector3 reflect = transform.position - centerPos;
			reflect = GetReflectDir(planeNormal, reflect);
			mirrorTarget.position = centerPos + reflect;
		}
	}

	static void Mirror(Vector3 planeNormal,
		Transform source,
		Vector3 sourceLocalAxis1,
		Vector3 sourceLocalAxis2,
		Transform target,
		Vector3 targetLocalAxis1,
		Vector3 targetLocalAxis2)
	{
		var sourceGlobalAxis1 = source.TransformDirection(sourceLocalAxis1);
		var sourceGlobalAxis2 = source.TransformDirection(sourceLocalAxis2);

		var reflect = GetReflectDir(planeNormal, sourceGlobalAxis1);
		var reflect2 = GetReflectDir(planeNormal, sourceGlobalAxis2);

		var targetLocalSpace1 = target.InverseTransformDirection(reflect);
		// The first rotation turns the target's recorded axis 1 onto the reflected source axis 1;
		// the second then turns axis 2 onto its reflection.
		target.localRotation *= Quaternion.FromToRotation(targetLocalAxis1, targetLocalSpace1);

		var targetLocalSpace2 = target.InverseTransformDirection(reflect2);
		target.localRotation *= Quaternion.FromToRotation(targetLocalAxis2, targetLocalSpace2);
	}

	public static Vector3 GetReflectDir(Vector3 planeNormal, Vector3 dirToReflect)
	{
		// The direction splits into a normal part and an in-plane part along p. Reflecting its
		// negation about p keeps the in-plane part and negates the normal part, so (1, 1, 0) with
		// normal (1, 0, 0) becomes (-1, 1, 0). A direction along the normal has no in-plane part
		// and is simply negated.
		var projectInPlane = Vector3.ProjectOnPlane(dirToReflect, planeNormal).normalized;
		return Vector3.Reflect(-dirToReflect, projectInPlane);
	}
}
