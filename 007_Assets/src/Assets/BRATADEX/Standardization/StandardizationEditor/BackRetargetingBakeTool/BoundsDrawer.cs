/*
 * Draws a filled green gizmo box over the world bounds of this GameObject's SkinnedMeshRenderer.
 */
using UnityEngine;

public class BoundsDrawer : MonoBehaviour
{
	public void OnDrawGizmos()
	{
		SkinnedMeshRenderer renderer = GetComponent<SkinnedMeshRenderer>();
		Gizmos.color = Color.green;
		Bounds bounds = renderer.bounds;
		Gizmos.DrawCube(bounds.center, bounds.size);
	}
}
