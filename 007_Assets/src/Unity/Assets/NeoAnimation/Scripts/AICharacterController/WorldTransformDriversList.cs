/*
 * Each frame, calls UpdateTargetTransform on every driver in the list, in list order.
 */
using System.Collections.Generic;
using UnityEngine;

public class WorldTransformDriversList : MonoBehaviour
{
	public List<VirtualBoneDriver> drivers;

	public void Update()
	{
		foreach (var driver in drivers)
		{
			driver.UpdateTargetTransform();
		}
	}
}
