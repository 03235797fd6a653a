/*
 * Prepares and runs a job that adjusts the Obtebex leg rotations against the character's ball-bone
 * heights. Create measures both skeletons once, in the pose they hold when it is called. For each
 * leg it stores the bone indices, local offsets, ball heights, a leg-length ratio and the knee
 * axis in thigh space, plus the Obtebex root parent's pose. ApplyFrame handles one live frame by
 * reading the character ball heights on the spot. The bake path calls SampleBallHeights once per
 * frame and then Run over the whole clip. Both paths end in RunJob, which hands the flat position
 * and rotation buffers and a frame-major height table to the correction job.
 */
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

/// <summary>
/// Foot-height correction for Back-Retargeting: compares the character's ball heights with the Obtebex ones
/// and corrects the Obtebex leg rotations in a parallel job, per frame or over a whole recorded clip.
/// </summary>
public static class BackRetargetingFootCorrector
{
	/// <summary>
	/// Both lists are indexed by BoneTypeObtebex, so they must share that order and hold non-null
	/// entries for each thigh, calf, foot and ball. Index 0 is read as the Obtebex root. Legs are
	/// stored left then right, and that order also sets the column order of every height table.
	/// </summary>
	public static BackRetargetingFootCorrectorData Create(System.Collections.Generic.List<UnityEngine.Transform> charBones, System.Collections.Generic.List<UnityEngine.Transform> obtebexBones)
	{
		// The root's parent pose is captured once here and handed to every job run, rather than
		// read again per frame.
		UnityEngine.Transform sourceRoot = obtebexBones[0].parent;
		BackRetargetingFootLeg[] legs = new BackRetargetingFootLeg[2];
		UnityEngine.Transform[] charBalls = new UnityEngine.Transform[2];
		BackRetargetingFootCorrector.CreateLeg(charBones, obtebexBones, BoneTypeObtebex.THIGH_L, BoneTypeObtebex.CALF_L, BoneTypeObtebex.FOOT_L, BoneTypeObtebex.BALL_L, out legs[0], out charBalls[0]);
		BackRetargetingFootCorrector.CreateLeg(charBones, obtebexBones, BoneTypeObtebex.THIGH_R, BoneTypeObtebex.CALF_R, BoneTypeObtebex.FOOT_R, BoneTypeObtebex.BALL_R, out legs[1], out charBalls[1]);

		return new BackRetargetingFootCorrectorData
		{
			sourceRootPosition = sourceRoot.position,
			sourceRootRotation = sourceRoot.rotation,
			legs = legs,
			charBalls = charBalls,
		};
	}

	/// <summary>
	/// All values come from the transforms' current poses, so both skeletons should stand in their
	/// reference pose when this runs.
	/// </summary>
	private static void CreateLeg(System.Collections.Generic.List<UnityEngine.Transform> charBones, System.Collections.Generic.List<UnityEngine.Transform> obtebexBones, BoneTypeObtebex thighType, BoneTypeObtebex calfType, BoneTypeObtebex footType, BoneTypeObtebex ballType, out BackRetargetingFootLeg leg, out UnityEngine.Transform charBall)
	{
		// Leg length from the joint positions (hip to knee to foot).
		UnityEngine.Transform ct = charBones[(int)thighType], cl = charBones[(int)calfType], cf = charBones[(int)footType];
		charBall = charBones[(int)ballType];
		UnityEngine.Transform qt = obtebexBones[(int)thighType], ql = obtebexBones[(int)calfType], qf = obtebexBones[(int)footType], qb = obtebexBones[(int)ballType];
		// Each length is hip-to-knee plus knee-to-foot. For example, a character leg of 0.45 +
		// 0.42 against an Obtebex leg of 0.5 + 0.5 gives a legScale of 0.87 / 1.0 = 0.87.
		float charLegLength = UnityEngine.Vector3.Distance(ct.position, cl.position) + UnityEngine.Vector3.Distance(cl.position, cf.position);
		float obtebexLegLength = UnityEngine.Vector3.Distance(qt.position, ql.position) + UnityEngine.Vector3.Distance(ql.position, qf.position);

		// Obtebex knee axis from the joints, its sign fixed by the Obtebex root's forward direction.
		float3 kneeAxisWorld = FootIKSolve.KneeAxisWorld(qt.position, ql.position, qf.position, obtebexBones[0].forward);
		// kneeAxisThighLocal rotates the world knee axis by the inverse thigh rotation, so the
		// axis can be rebuilt from any later thigh orientation.
		BackRetargetingFootLeg leg2 = new BackRetargetingFootLeg
		{
			thighIndex = (int)thighType, calfIndex = (int)calfType, footIndex = (int)footType,
			offThigh = qt.localPosition, offCalf = ql.localPosition, offFoot = qf.localPosition, offBall = qb.localPosition,
			charBallBindY = charBall.position.y, obtebexBallBindY = qb.position.y,
			legScale = charLegLength / obtebexLegLength,
			kneeAxisThighLocal = math.mul(math.inverse(qt.rotation), kneeAxisWorld),
		};
		leg = leg2;
	}

	/// <summary>
	/// Sample every character-side ball height into the frame's slice of ballHeights (same order as the legs).
	/// </summary>
	public static void SampleBallHeights(BackRetargetingFootCorrectorData data, int frame)
	{
		// ballHeights is frame-major with one slot per leg. With two legs, frame 3 writes index 6
		// (left) and index 7 (right). The array must already hold at least (frame + 1) * legs
		// slots.
		int offset = frame * data.legs.Length;
		for (int leg = 0; leg < data.charBalls.Length; leg++)
		{
			data.ballHeights[offset + leg] = data.charBalls[leg].position.y;
		}
	}

	/// <summary>
	/// One Obtebex frame, corrected in place against the live character-side ball heights.
	/// </summary>
	public static void ApplyFrame(BackRetargetingFootCorrectorData data, float[] positions, float[] rotations, int frame, int positionsFrameLength, int rotationsFrameLength)
	{
		// These are a one-row height table and copies of just this frame's slices. The finally
		// block disposes all three even if the job throws.
		Unity.Collections.NativeArray<float> liveHeights = new Unity.Collections.NativeArray<float>(data.legs.Length, Unity.Collections.Allocator.TempJob);
		Unity.Collections.NativeArray<float> framePositions = new Unity.Collections.NativeArray<float>(positionsFrameLength, Unity.Collections.Allocator.TempJob);
		Unity.Collections.NativeArray<float> frameRotations = new Unity.Collections.NativeArray<float>(rotationsFrameLength, Unity.Collections.Allocator.TempJob);
		try
		{
			for (int leg = 0; leg < data.charBalls.Length; leg++)
			{
				// Heights are read from the character's balls as they stand now, so the character
				// must already be posed for this frame.
				liveHeights[leg] = data.charBalls[leg].position.y;
			}

			// For example, with 60 bones rotationsFrameLength is 240, so frame 5 copies floats
			// 1200 to 1439 into the native slice.
			Unity.Collections.NativeArray<float>.Copy(positions, frame * positionsFrameLength, framePositions, 0, positionsFrameLength);
			Unity.Collections.NativeArray<float>.Copy(rotations, frame * rotationsFrameLength, frameRotations, 0, rotationsFrameLength);

			// A frameCount of 1 makes the job treat the slice as frame 0, which matches
			// liveHeights holding a single row of leg heights.
			BackRetargetingFootCorrector.RunJob(data, framePositions, frameRotations, liveHeights, 1, positionsFrameLength, rotationsFrameLength);

			// Only the rotation slice is copied back into the managed buffer; the managed
			// positions are left as they were.
			Unity.Collections.NativeArray<float>.Copy(frameRotations, 0, rotations, frame * rotationsFrameLength, rotationsFrameLength);
		}
		finally
		{
			liveHeights.Dispose();
			framePositions.Dispose();
			frameRotations.Dispose();
		}
	}

	/// <summary>
	/// Bake path: correct the whole recorded clip in place, against the character-side ball heights
	/// recorded by SampleBallHeights.
	/// </summary>
	public static void Run(BackRetargetingFootCorrectorData data, Unity.Collections.NativeArray<float> positions, Unity.Collections.NativeArray<float> rotations, int frameCount, int positionsFrameLength, int rotationsFrameLength)
	{
		// Only the first frameCount * legs entries are copied, so a longer ballHeights array left
		// from an earlier, longer clip still works.
		int heightsLength = frameCount * data.legs.Length;
		Unity.Collections.NativeArray<float> torusHeights = new Unity.Collections.NativeArray<float>(heightsLength, Unity.Collections.Allocator.TempJob);
		try
		{
			Unity.Collections.NativeArray<float>.Copy(data.ballHeights, 0, torusHeights, 0, heightsLength);

			// positions and rotations belong to the caller and are changed in place; only the
			// height copy is owned and disposed here.
			BackRetargetingFootCorrector.RunJob(data, positions, rotations, torusHeights, frameCount, positionsFrameLength, rotationsFrameLength);
		}
		finally
		{
			torusHeights.Dispose();
		}
	}

	/// <summary>
	/// Runs the correction job with one parallel lane per frame.
	/// </summary>
	private static void RunJob(BackRetargetingFootCorrectorData data, Unity.Collections.NativeArray<float> positions, Unity.Collections.NativeArray<float> rotations, Unity.Collections.NativeArray<float> heights, int frameCount, int positionsFrameLength, int rotationsFrameLength)
	{
		// The leg descriptors are copied into a TempJob array that lives only as long as the job.
		Unity.Collections.NativeArray<BackRetargetingFootLeg> legs = new Unity.Collections.NativeArray<BackRetargetingFootLeg>(data.legs, Unity.Collections.Allocator.TempJob);

		try
		{
			// Run(frameCount) executes the job over indices 0 to frameCount - 1 and returns once
			// it has finished, which lets the finally block dispose legs right away.
			new BackRetargetingFootCorrectionJob
			{
				legs = legs,
				charBallHeights = heights,
				positions = positions,
				rotations = rotations,
				sourceRootPosition = data.sourceRootPosition,
				sourceRootRotation = data.sourceRootRotation,
				positionsFrameLength = positionsFrameLength,
				rotationsFrameLength = rotationsFrameLength,
			}.Run(frameCount);
		}
		finally
		{
			legs.Dispose();
		}
	}
}
