/*
 * Builds the state that BackRetargetingTool reads each frame. This is one TransformHandleDriver
 * per virtual bone, each pairing that bone's pose with the matching binding-pose bone's pose. It
 * also holds the character bone behind each virtual bone and, when correctFoot is set, the foot
 * corrector's data.
 */
using System.Collections.Generic;
using UnityEngine;

public class BackRetargetingData
{
	public List<TransformHandleDriver> drivers;
	public List<Transform> virtualBones;
	public List<Transform> targetBones;
	public List<Transform> characterBones; //The character sides of the VirtualBoneDrivers, or null.
	public bool correctFoot;
	public BackRetargetingFootCorrectorData footCorrectorData;

	/// <summary>
	/// virtualBones and bindingPoseBones are paired by index, so they need the same order, and
	/// bindingPoseBones needs at least as many entries. Each driver gets the reciprocal of the
	/// measured position scale; for example, (2, 2, 2) becomes (0.5, 0.5, 0.5).
	/// </summary>
	public static BackRetargetingData Create(List<Transform> virtualBones, List<Transform> bindingPoseBones, bool correctFoot = true)
	{
		BackRetargetingData data = new BackRetargetingData();

		List<TransformHandleDriver> drivers = new List<TransformHandleDriver>();
		Vector3 positionScale = AICharacterController.GetPositionScale(virtualBones, bindingPoseBones);
		for (int i = 0; i < virtualBones.Count; i++)
		{
			Transform virtualBone = virtualBones[i];
			Transform bindingPoseBone = bindingPoseBones[i];

			TransformHandleDriver driver = new TransformHandleDriver(bindingPoseBone.localPosition, bindingPoseBone.localRotation, bindingPoseBone.position, bindingPoseBone.rotation, virtualBone.localPosition, virtualBone.localRotation, virtualBone.position, virtualBone.rotation, new Vector3(1 / positionScale.x, 1 / positionScale.y, 1 / positionScale.z), false);
			drivers.Add(driver);
		}

		data.virtualBones = virtualBones;
		data.targetBones = bindingPoseBones;
		data.drivers = drivers;

		// The foot corrector indexes this list by BoneTypeObtebex, so the leg and ball bones need
		// a VirtualBoneDriver with a target.
		data.characterBones = CollectCharacterBones(virtualBones);

		data.correctFoot = correctFoot;
		// With correctFoot false, footCorrectorData stays null, and both Write overloads skip
		// every foot step.
		if (correctFoot)
		{
			data.footCorrectorData = BackRetargetingFootCorrector.Create(data.characterBones, bindingPoseBones);
		}

		return data;
	}

	// VirtualBoneDriver.target of each virtual bone, null where the bone has no VirtualBoneDriver.
	private static List<Transform> CollectCharacterBones(List<Transform> virtualBones)
	{
		List<Transform> characterBones = new List<Transform>(virtualBones.Count);
		foreach (Transform virtualBone in virtualBones)
		{
			VirtualBoneDriver driver = virtualBone.GetComponent<VirtualBoneDriver>();
			characterBones.Add(driver == null ? null : driver.target);
		}

		return characterBones;
	}
}
