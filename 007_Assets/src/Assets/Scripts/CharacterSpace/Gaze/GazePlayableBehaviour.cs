/*
 * Drives eye gaze once per playable frame, unless review playback is paused. It derives target
 * gaze poses from blend shapes, lets TryLookAtCamera act, updates the current poses and eyes, then
 * writes gaze blend shapes.
 */
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Playables;

public class GazePlayableBehaviour : PlayableBehaviour
{
	public Transform camera;
	private float dotThreshold = math.cos(math.radians(8));
	public CharacterData characterData;

	public override void ProcessFrame(Playable playable, FrameData info, object playerData)
	{
		base.ProcessFrame(playable, info, playerData);

		if (characterData.reviewModeData.reviewAnimationMode && characterData.reviewModeData.reviewPlaybackPaused)
		{
			return;
		}

		var blendShapesGazeData = characterData.gazeData.blendShapesGazeData;

		AICharacterController.UpdateTargetGazePosesByBlendShapes(characterData);
		AICharacterController.TryLookAtCamera(characterData, camera);
		AICharacterController.UpdateCurrentGazePosesAndRotateEyes(characterData);
		AICharacterController.UpdateBlendShapesByGazePos(characterData, blendShapesGazeData.leftCurrentGazePos, blendShapesGazeData.rightCurrentGazePos);
	}
}
