/*
 * Turns the dress cutscene camera on or off when dressOn changes, a flag that WardrobeOn and
 * WardrobeOff set. The first time it turns on, it measures the camera-to-character distance and
 * keeps that value. Review mode resets both flags every frame.
 */
using Unity.Cinemachine;
using UnityEngine;

public class GoToWardrobeEffect : MonoBehaviour
{
	// cutscene camera
	public CinemachineVirtualCameraBase dressCamera;
	public SceneData sceneData;

	public bool dressOn;
	public bool prevDressOn;
	public float distance = -1;

	public void Update()
	{
		if (sceneData.reviewModeData.reviewAnimationMode)
		{
			dressOn = false;
			prevDressOn = false;
			return;
		}
		if (dressOn != prevDressOn)
		{
			dressCamera.gameObject.SetActive(dressOn);
			// calculate only once, because the character distance from camera doesn't change during this effect
			if (dressOn && distance < 0)
			{
				var camera = sceneData.mainCamera;
				var characterMainBone = sceneData.characterData.animationData.bonesMapping.targetBones[0];
				distance = Vector3.Distance(camera.transform.position, characterMainBone.position);
			}
		}
		// Remembers this frame's value, so the camera toggles only on the next change.
		prevDressOn = dressOn;
	}
}
