/*
 * Turns character poses into Obtebex-basis root positions and bone rotations in flat float
 * buffers. Every frame follows the same order. First the virtual bones are refreshed from their
 * sources. Then each bone's local pose goes through its driver and AnimationUtil.ChangeBasisX.
 * Finally four floats are stored per bone, plus three for the root. The float[] overload handles
 * one live frame and corrects the feet right away. The NativeArray overload replays a recorded
 * clip in place and corrects the feet over the whole clip at the end.
 */
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

public static class BackRetargetingTool
{
	// Read the character pose from the live skeleton and write each Obtebex bone's rotation and the root position
	// of the given frame.
	public static void Write(BackRetargetingData data, float[] positions, float[] rotations, int frame)
	{
		List<TransformHandleDriver> drivers = data.drivers;
		// This refresh makes the virtual bones reflect the live skeleton before their local poses
		// are read.
		BonesMapping.UpdateVirtualBonesSourcesTransform(data.virtualBones);
		// Rotations hold bones * 4 floats per frame and positions hold 3. With 50 bones, frame 2
		// starts at rotation 400 and position 6, and bone 3's quaternion fills indices 412 to 415.
		int rotationsFrameOffset = frame * data.targetBones.Count * 4;
		int positionsOffset = frame * 3;
		for (int i = 0; i < data.virtualBones.Count; i++)
		{
			Transform virtualBone = data.virtualBones[i];
			TransformHandleDriver driver = drivers[i];

			(Vector3 position, Quaternion rotation) = driver.Transform(virtualBone.localPosition, virtualBone.localRotation);

			AnimationUtil.ChangeBasisX(position, rotation, out Vector3 positionNewBasis, out Quaternion rotationNewBasis);
			int offset = rotationsFrameOffset + (i * 4);
			rotations[offset] = rotationNewBasis.x;
			rotations[offset + 1] = rotationNewBasis.y;
			rotations[offset + 2] = rotationNewBasis.z;
			rotations[offset + 3] = rotationNewBasis.w;
			// Only bone 0, the root, contributes a position.
			if (i == 0)
			{
				positions[positionsOffset] = positionNewBasis.x;
				positions[positionsOffset + 1] = positionNewBasis.y;
				positions[positionsOffset + 2] = positionNewBasis.z;
			}
		}

		// Foot-height correction against the live character ball heights, run last.
		if (data.correctFoot)
		{
			// This runs after every bone is written because it reads and rewrites this frame's leg
			// rotations.
			BackRetargetingFootCorrector.ApplyFrame(data.footCorrectorData, positions, rotations, frame, 3, data.targetBones.Count * 4);
		}
	}

	/// <summary>
	/// Replay of a recorded clip held in contiguous bone-layout buffers: per frame, pose the character bones from
	/// the buffers, retarget, and write the frame's positions and rotations back. The foot correction then runs
	/// over the whole clip.
	/// </summary>
	public static void Write(BackRetargetingData data, Unity.Collections.NativeArray<float> positions, Unity.Collections.NativeArray<float> rotations, int frameCount)
	{
		List<TransformHandleDriver> drivers = data.drivers;
		int boneCount = data.virtualBones.Count;
		// This is integer division, so frameCount must be positive and positions should hold whole
		// frames.
		int positionsFrameLength = positions.Length / frameCount;
		int rotationsFrameLength = boneCount * 4;

		// The height table grows when a clip has more frames than the current table holds. A
		// larger table is kept, since Run copies only the rows it needs.
		if (data.correctFoot && data.footCorrectorData.ballHeights.Length < frameCount * data.footCorrectorData.legs.Length)
		{
			data.footCorrectorData.ballHeights = new float[frameCount * data.footCorrectorData.legs.Length];
		}

		for (int frame = 0; frame < frameCount; frame++)
		{
			int positionsFrameOffset = frame * positionsFrameLength;
			int rotationsFrameOffset = frame * rotationsFrameLength;
			for (int i = 0; i < boneCount; i++)
			{
				Transform characterBone = data.characterBones[i];
				// Bones with no character side are skipped and keep whatever pose they already
				// have.
				if (characterBone == null)
				{
					continue;
				}

				// At this point the buffers still hold the input clip. Its root position and
				// rotations pose the character before they are overwritten below.
				if (i == 0)
				{
					Vector3 rootPosition = new Vector3(positions[positionsFrameOffset], positions[positionsFrameOffset + 1], positions[positionsFrameOffset + 2]);
					characterBone.localPosition = rootPosition;
				}

				int offset = rotationsFrameOffset + (i * 4);
				characterBone.localRotation = new Quaternion(rotations[offset], rotations[offset + 1], rotations[offset + 2], rotations[offset + 3]);
			}

			// The refresh comes after posing, so the retarget pass reads this frame's pose.
			BonesMapping.UpdateVirtualBonesSourcesTransform(data.virtualBones);
			for (int i = 0; i < boneCount; i++)
			{
				// This pass writes over the same slots read above, so the buffers end up holding
				// the retargeted clip.
				int offset = rotationsFrameOffset + (i * 4);
				Transform virtualBone = data.virtualBones[i];
				TransformHandleDriver driver = drivers[i];

				(Vector3 position, Quaternion rotation) = driver.Transform(virtualBone.localPosition, virtualBone.localRotation);

				AnimationUtil.ChangeBasisX(position, rotation, out Vector3 positionNewBasis, out Quaternion rotationNewBasis);
				rotations[offset] = rotationNewBasis.x;
				rotations[offset + 1] = rotationNewBasis.y;
				rotations[offset + 2] = rotationNewBasis.z;
				rotations[offset + 3] = rotationNewBasis.w;
				if (i == 0)
				{
					positions[positionsFrameOffset] = positionNewBasis.x;
					positions[positionsFrameOffset + 1] = positionNewBasis.y;
					positions[positionsFrameOffset + 2] = positionNewBasis.z;
				}
			}

			if (data.correctFoot)
			{
				// Heights are sampled while the character still holds this frame's pose; the next
				// frame poses it again.
				BackRetargetingFootCorrector.SampleBallHeights(data.footCorrectorData, frame);
			}
		}

		if (data.correctFoot)
		{
			// This runs once after all frames, because it needs every frame's ball heights.
			BackRetargetingFootCorrector.Run(data.footCorrectorData, positions, rotations, frameCount, positionsFrameLength, rotationsFrameLength);
		}
	}
}
