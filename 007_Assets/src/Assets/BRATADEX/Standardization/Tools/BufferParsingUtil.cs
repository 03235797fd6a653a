/*
 * Turns raw inputs into the buffers the animation system consumes. BVH text becomes flat position
 * and rotation arrays. Blendshape CSV text and audio clips become NativeArrays, and dummy
 * blendshape and silent audio data can also be created. Each NativeArray here uses
 * Allocator.Persistent, so whoever holds the returned data must dispose it. The BVH overloads
 * chain from bundle to TextAsset to text, and the first two return null on a null input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Unity.Collections;
using UnityEngine;

public static class BufferParsingUtil
{
	public static AnimationBuffers CreateAnimationBuffersFromBundleOrDefault(BonesMapping bonesMapping, AnimationReviewBundleAsset bundleAsset)
	{
		if (bundleAsset == null)
		{
			return null;
		}

		return CreateAnimationBuffersOrDefault(bonesMapping, bundleAsset.bvhAsset);
	}

	public static AnimationBuffers CreateAnimationBuffersOrDefault(BonesMapping bonesMapping, TextAsset bvhAsset)
	{
		if (bvhAsset == null)
		{
			return null;
		}

		return CreateAnimationBuffersOrDefault(bonesMapping, bvhAsset.text);
	}

	/// <summary>
	/// Unlike the other two overloads, this one does no null check and always parses the given
	/// text.
	/// </summary>
	public static AnimationBuffers CreateAnimationBuffersOrDefault(BonesMapping bonesMapping, string bvhText)
	{
		BvhAnimation bvhAnimation = new BvhAnimation(bvhText);

		BvhAnimation.WriteToBuffer(CharacterAnimationData.FPS, bvhAnimation, bonesMapping.bindingPose.skeletonDef, out float[] positions, out float[] rotations);
		return new AnimationBuffers
		{
			positions = positions,
			rotations = rotations
		};
	}

	public static AIAnimationData GetAIAnimationData(AnimationBuffers animationBuffer, CharacterData characterData)
	{
		// framesCount below counts whole frames only: the positions length divided by
		// PositionsFrameLength, truncated.
		var positions = new NativeArray<float>(animationBuffer.positions.Length, Allocator.Persistent);
		positions.CopyFrom(animationBuffer.positions);

		var rotations = new NativeArray<float>(animationBuffer.rotations.Length, Allocator.Persistent);
		rotations.CopyFrom(animationBuffer.rotations);

		return new AIAnimationData
		{
			framesCount = animationBuffer.positions.Length / characterData.animationData.PositionsFrameLength,
			positions = positions,
			rotations = rotations,
		};
	}

	/// <summary>
	/// The full buffers are copied into the out arrays, but the returned data holds views of only
	/// the first frameCount frames. Those views share the out arrays' memory, so the out arrays are
	/// what gets disposed.
	/// </summary>
	static AIAnimationData GetAIAnimationData(AnimationBuffers animationBuffer, CharacterData characterData, int frameCount, out NativeArray<float> positions, out NativeArray<float> rotations)
	{
		int bonesCount = characterData.animationData.BonesCount;
		int positionsFrameLength = AnimationUtil.GetPositionsFrameLength(bonesCount);
		int rotationsFrameLength = AnimationUtil.GetRotationsFrameLength(bonesCount);

		positions = new NativeArray<float>(animationBuffer.positions.Length, Allocator.Persistent);
		positions.CopyFrom(animationBuffer.positions);

		rotations = new NativeArray<float>(animationBuffer.rotations.Length, Allocator.Persistent);
		rotations.CopyFrom(animationBuffer.rotations);

		return new AIAnimationData
		{
			framesCount = frameCount,
			positions = positions.GetSubArray(0, positionsFrameLength * frameCount),
			rotations = rotations.GetSubArray(0, rotationsFrameLength * frameCount),
		};
	}

	public static AIBlendShapesData CreateDummyBlendShapesData()
	{
		AIBlendShapesData data = default;
		// This makes five seconds of frames at CharacterAnimationData.FPS.
		data.frameCount = CharacterAnimationData.FPS * 5;
		int count = CharacterAnimationData.BLEND_SHAPES_COUNT;
		NativeArray<float> weights = new NativeArray<float>(data.frameCount * count, Allocator.Persistent);
		data.weights = weights;
		float blendVal = 0.0f;
		for (int f = 0; f < data.frameCount; f++)
		{
			// Only columns 0 and 9 of each frame ramp up from 0; frame f gets about f /
			// frameCount, so with 150 frames, frame 75 is near 0.5. NativeArray memory is cleared
			// by default, so all other weights stay zero.
			weights[f * count] = blendVal;
			weights[9 + f * count] = blendVal;
			blendVal += 1.0f / data.frameCount;
		}

		return data;
	}

	public static AIAudioData CreateDummyAudioData()
	{
		return new AIAudioData
		{
			sampleRate = CharacterData.EXPECTED_AUDIO_SAMPLE_RATE,
			audioSamples = new NativeArray<float>(CharacterData.EXPECTED_AUDIO_SAMPLE_RATE * 5, Allocator.Persistent), // 5 secs of silence,
		};
	}

	/// <summary>
	/// Parses a per-frame blendshape CSV. Columns are resolved BY HEADER NAME - the canonical BlendShapeType
	/// names, with an optional "BlendShapeType." prefix - never by position, so the file's column order is
	/// irrelevant and a missing or misspelled name fails loudly instead of silently shifting weights onto the
	/// wrong face target. Extra columns are ignored. Each row holds one frame, one value per canonical blendshape.
	/// </summary>
	public static AIBlendShapesData LoadBlendShapesData(TextAsset blendShapesAsset)
	{
		return LoadBlendShapesData(blendShapesAsset.text);
	}

	public static AIBlendShapesData LoadBlendShapesData(string blendShapesCsvText)
	{
		// Splitting on '\n' leaves a '\r' at the end of CRLF lines. Header names are trimmed, and
		// NumberStyles.Float allows trailing whitespace, so such files still parse.
		string[] lines = blendShapesCsvText.Split('\n');
		// A header followed by a trailing newline passes this check and yields zero frames.
		if (lines.Length < 2)
		{
			throw new ArgumentException("Blendshapes CSV has no data rows.");
		}

		string[] headerCells = lines[0].Split(',');

		//Resolve each canonical blendshape's column once. Headers may carry a "BlendShapeType." prefix
		//and stray whitespace, e.g. "BlendShapeType.CheekPuffRight".
		int[] columns = new int[CharacterAnimationData.BLEND_SHAPES_COUNT];
		for (int i = 0; i < columns.Length; i++)
		{
			// -1 marks a blendshape that has no column yet.
			columns[i] = -1;
		}

		for (int h = 0; h < headerCells.Length; h++)
		{
			string name = headerCells[h].Trim();
			// Everything up to the last dot is dropped, so "BlendShapeType.CheekPuffRight" becomes
			// "CheekPuffRight". Names match case-insensitively, and a repeated name keeps its last
			// column.
			int separator = name.LastIndexOf('.');
			if (separator >= 0)
			{
				name = name.Substring(separator + 1);
			}

			if (Enum.TryParse(name, true, out BlendShapeType type))
			{
				columns[(int)type] = h;
			}
		}

		List<string> missingColumns = new List<string>();
		for (int i = 0; i < columns.Length; i++)
		{
			if (columns[i] == -1)
			{
				missingColumns.Add(((BlendShapeType)i).ToString());
			}
		}

		if (missingColumns.Count > 0)
		{
			throw new ArgumentException("Blendshapes CSV header missing canonical names: " + string.Join(", ", missingColumns));
		}

		List<float> weights = new List<float>();
		// row is the line index with the header as row 0, and that same number appears in the
		// error messages.
		for (int row = 1; row < lines.Length; row++)
		{
			string line = lines[row];
			if (string.IsNullOrWhiteSpace(line))
			{
				continue;
			}

			string[] cells = line.Split(',');
			// Values are appended in BlendShapeType order, not file order. Every kept row
			// therefore adds exactly BLEND_SHAPES_COUNT values, and the frame count below divides
			// evenly.
			for (int type = 0; type < columns.Length; type++)
			{
				int column = columns[type];
				if (column >= cells.Length)
				{
					throw new FormatException($"Blendshapes CSV row {row} has {cells.Length} cells; " +
						$"expected column {column} for {(BlendShapeType)type}.");
				}

				// InvariantCulture fixes '.' as the decimal separator regardless of the machine's
				// locale.
				if (!float.TryParse(cells[column], NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
				{
					throw new FormatException($"Blendshapes CSV row {row} column {column} " +
						$"({(BlendShapeType)type}) is not a float: '{cells[column]}'");
				}

				weights.Add(value);
			}
		}

		NativeArray<float> weightsBuffer = new NativeArray<float>(weights.Count, Allocator.Persistent);
		weightsBuffer.CopyFrom(weights.ToArray());

		return new AIBlendShapesData
		{
			frameCount = weights.Count / CharacterAnimationData.BLEND_SHAPES_COUNT,
			weights = weightsBuffer,
		};
	}

	public static AIAudioData LoadData(AudioClip audioAsset)
	{
		AIAudioData audioData = new AIAudioData
		{
			audioSamples = new NativeArray<float>(audioAsset.samples, Allocator.Persistent),
			sampleRate = audioAsset.frequency
		};
		// AudioClip.samples counts samples per channel, so audioSamples gets one mono value per
		// time step.
		int channels = audioAsset.channels;
		if (channels <= 1)
		{
			audioAsset.GetData(audioData.audioSamples.AsSpan(), 0);
			return audioData;
		}

		//Interleaved multi-channel data is downmixed to mono by averaging the channels of each sample.
		float[] interleaved = new float[audioAsset.samples * channels];
		audioAsset.GetData(interleaved, 0);
		// For stereo, sample i averages interleaved[2i] and interleaved[2i + 1], so 0.4 and 0.2
		// give 0.3.
		for (int i = 0; i < audioAsset.samples; i++)
		{
			float sum = 0.0f;
			for (int c = 0; c < channels; c++)
			{
				sum += interleaved[i * channels + c];
			}

			audioData.audioSamples[i] = sum / channels;
		}

		return audioData;
	}
}
