/*
 * Buffers incoming per-frame blend-shape weights and matching audio samples, then plays the
 * weights back in real time on a SkinnedMeshRenderer. Producers push data into the
 * newWeights/newAudio staging lists through Append, AppendBlendshapes, AppendAudio or Interrupt.
 * Each ProcessFrame then moves up to 20 staged frames into weights/audio, adding a spring-damped
 * offset so a cut between sequences blends instead of popping. Animate picks the frame for
 * Time.time, lerps toward the following one and writes the result. Played frames move into
 * reviewWeights/reviewAudio, which are capped in length.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Playables;

public class BlendShapesPlayableBehaviour : PlayableBehaviour
{
	/// <summary>
	/// Floats per frame, one per blend shape; every weights list holds whole frames of this length.
	/// </summary>
	private static int FRAME_LENGTH = CharacterAnimationData.BLEND_SHAPES_COUNT;
	private static int WEIGHTS_COUNT_TO_START_TRANSITION = 4 * FRAME_LENGTH;
	private static int DEFAULT_CAPACITY = CharacterAnimationData.BUFFER_FRAME_CAPACITY * FRAME_LENGTH;
	/// <summary>
	/// Audio samples that go with one weight frame, so both streams stay aligned frame for frame.
	/// </summary>
	private static int AUDIO_FRAME_LENGTH = CharacterData.EXPECTED_AUDIO_FRAME_LENGTH;

	public SkinnedMeshRenderer skinnedMeshRenderer;

	public Animator blinkAnimator;

	/// <summary>
	/// Frames ready to play; the frame at index 0 starts at firstFrameTime.
	/// </summary>
	private NativeList<float> weights;
	/// <summary>
	/// Start time of the frame held in `frame`; -1 forces the next ReadFrame to pick a frame.
	/// </summary>
	private float frameTime = -1;
	private float firstFrameTime = -1;

	public NativeList<float> audio;
	public List<int> blendShapeMapping;
	public float frameDuration;
	public float halflife;


	private float[] frame = new float[FRAME_LENGTH];
	private float[] nextFrame = new float[FRAME_LENGTH];
	/// <summary>
	/// Per-shape offset and its velocity, added to each staged frame and decayed frame by frame.
	/// </summary>
	private float[] transitionOffsets = new float[FRAME_LENGTH];
	private float[] transitionVelocityOffsets = new float[FRAME_LENGTH];

	/// <summary>
	/// Computed once on the first ProcessFrame, so later changes to halflife do not reach these
	/// three values.
	/// </summary>
	private float damping;
	private float dampingDt;
	private float eydt;

	public NativeArray<float> idleBuffer;
	public NativeArray<float> idleAudioBuffer;
	public NativeList<float> reviewWeights;
	public NativeList<float> reviewAudio;
	public bool isIdleState = false;

	/// <summary>
	/// Staging lists that producers write to; ProcessFrame drains them into weights and audio.
	/// </summary>
	private NativeList<float> newWeights;
	private NativeList<float> newAudio;

	private bool inited = false;
	private bool interrupt = false;

	/// <summary>
	/// All lists use Allocator.Persistent and are freed only by Dispose.
	/// </summary>
	public BlendShapesPlayableBehaviour()
	{
		ResetOffsets();

		weights = new NativeList<float>(DEFAULT_CAPACITY, Allocator.Persistent);
		newWeights = new NativeList<float>(DEFAULT_CAPACITY, Allocator.Persistent);

		var audioCapacity = CharacterAnimationData.BUFFER_TIME_LENGTH_IN_SEC * CharacterData.EXPECTED_AUDIO_SAMPLE_RATE;
		newAudio = new NativeList<float>(audioCapacity, Allocator.Persistent);
		audio = new NativeList<float>(audioCapacity, Allocator.Persistent);

		reviewWeights = new NativeList<float>(CharacterAnimationData.PLAYBACK_BUFFER_TIME_LENGTH_IN_SEC * FRAME_LENGTH, Allocator.Persistent);
		reviewAudio = new NativeList<float>(CharacterAnimationData.PLAYBACK_BUFFER_TIME_LENGTH_IN_SEC * CharacterData.EXPECTED_AUDIO_SAMPLE_RATE, Allocator.Persistent);
	}

	public void ClearFrames()
	{
		InternalClearFrames();
		newWeights.Clear();
		newAudio.Clear();
		ResetOffsets();
	}

	public void ResetTime()
	{
		firstFrameTime = -1;
		frameTime = -1;
	}

	/// <summary>
	/// Refills the staging lists with idle data when nothing else is queued, and forces a blended
	/// switch on the next frame.
	/// </summary>
	public void Interrupt()
	{
		if (idleBuffer.IsCreated)
		{
			if (!idleAudioBuffer.IsCreated)
			{
				// Allocated once with AUDIO_FRAME_LENGTH samples per idle frame; a new NativeArray
				// is zero-filled, so the idle clip is silent.
				idleAudioBuffer = new NativeArray<float>(AUDIO_FRAME_LENGTH * idleBuffer.Length / FRAME_LENGTH, Allocator.Persistent);
			}

			Interrupt(idleBuffer, idleAudioBuffer);
		}
		else
		{
			newWeights.Clear();
			// Without an idle clip, 60 frames of zero weights and 60 frames of silence are queued
			// instead.
			for (int i = 0; i < 60 * FRAME_LENGTH; ++i)
			{
				newWeights.Add(0);
			}
			newAudio.Clear();
			for (int i = 0; i < 60 * AUDIO_FRAME_LENGTH; ++i)
			{
				newAudio.Add(0);
			}

			interrupt = true;
		}
	}

	/// <summary>
	/// Replaces everything staged with the given data; the next ProcessFrame computes offsets from
	/// the old frames and drops them.
	/// </summary>
	public void Interrupt(NativeArray<float> blendShapes, NativeArray<float> audioData)
	{
		Debug.Log($"BlendShapes interrupt: blendShapes {blendShapes.Length / BlendShapesPlayableBehaviour.FRAME_LENGTH}, audioData {audioData.Length / BlendShapesPlayableBehaviour.AUDIO_FRAME_LENGTH}");

		newWeights.Clear();
		newWeights.AddRange(blendShapes);
		newAudio.Clear();
		newAudio.AddRange(audioData);

		interrupt = true;
	}

	/// <summary>
	/// While idle, new data replaces the idle clip; otherwise it is queued after what is already
	/// staged.
	/// </summary>
	public void Append(NativeArray<float> blendShapes, NativeArray<float> audioData)
	{
		if (isIdleState)
		{
			Interrupt(blendShapes, audioData);
		}
		else
		{
			Debug.Log($"BlendShapes Append: blendShapes {blendShapes.Length / BlendShapesPlayableBehaviour.FRAME_LENGTH}, audioData {audioData.Length / BlendShapesPlayableBehaviour.AUDIO_FRAME_LENGTH}");

			newWeights.AddRange(blendShapes);
			newAudio.AddRange(audioData);
		}
	}

	/// <summary>
	/// While idle, the staged weights are discarded and an interrupt is flagged, so the incoming
	/// stream takes over.
	/// </summary>
	public void AppendBlendshapes(NativeArray<float> blendShapes)
	{
		if (isIdleState)
		{
			interrupt = true;
			newWeights.Clear();
		}
		newWeights.AddRange(blendShapes);
	}

	public void AppendAudio(NativeArray<float> audioData)
	{
		if (isIdleState)
		{
			interrupt = true;
			newAudio.Clear();
		}
		newAudio.AddRange(audioData);
	}

	public NativeList<float> Weights
	{
		get => weights;
	}

	/// <summary>
	/// Queues weights from a managed array and adds one silent audio frame per whole weight frame;
	/// for example, 2.5 frames of data add 2 frames of silence.
	/// </summary>
	public unsafe void Append(float[] data)
	{
		fixed (float* src = data)
		{
			newWeights.AddRange(src, data.Length);
		}

		var count = data.Length / FRAME_LENGTH;
		for (int i = 0; i < count * AUDIO_FRAME_LENGTH; ++i)
		{
			newAudio.Add(0);
		}
	}

	public override void ProcessFrame(Playable playable, FrameData info, object playerData)
	{
		base.ProcessFrame(playable, info, playerData);

		if (!inited)
		{
			damping = AnimationUtil.HalflifeToDamping(halflife, 0.00001f);
			dampingDt = damping * frameDuration;
			eydt = AnimationUtil.FastNegexp(dampingDt);

			inited = true;
		}

		// Queues idle data once two or fewer frames remain and nothing is staged, so playback
		// rarely runs dry.
		if (weights.Length <= 2 * FRAME_LENGTH && newWeights.Length <= 0)
		{
			Interrupt();
		}

		// CalculateOffsets must run before InternalClearFrames because it reads the frames still
		// in weights.
		if (interrupt)
		{
			interrupt = false;
			CalculateOffsets();
			InternalClearFrames();
		}

		var handlingFramesCount = newWeights.Length / FRAME_LENGTH;
		var audioFramesCount = newAudio.Length / AUDIO_FRAME_LENGTH;
		// Pads audio with silence so CalculateTransitions can take one audio frame per weight
		// frame; for example, 3 weight frames and 1 audio frame gain 2 silent frames.
		if (audioFramesCount < handlingFramesCount)
		{
			for (int i = audioFramesCount; i < handlingFramesCount; i++)
			{
				for (int j = 0; j < AUDIO_FRAME_LENGTH; j++)
				{
					newAudio.Add(0);
				}
			}
		}

		if (newWeights.Length > 0)
		{
			CalculateTransitions();
		}

		Animate();
	}

	private void ResetOffsets()
	{
		for (int i = 0; i < transitionOffsets.Length; ++i)
		{
			transitionOffsets[i] = 0;
			transitionVelocityOffsets[i] = 0;
		}
	}

	private void InternalClearFrames()
	{
		weights.Clear();
		audio.Clear();
		firstFrameTime = -1;
	}

	private void CalculateTransitions()
	{
		// Moves at most 20 frames per call, so a large Interrupt is drained over several
		// ProcessFrame calls.
		for (int count = 0; newWeights.Length > 0 && count < 20; count++)
		{
			for (int i = 0; i < FRAME_LENGTH; i++)
			{
				// With an offset of 0.4, a staged 0.2 is stored as 0.6; the offset then decays
				// before the next frame is added.
				weights.Add(newWeights[i] + transitionOffsets[i]);
				UpdateOffset(i);
			}
			newWeights.RemoveRange(0, FRAME_LENGTH);

			audio.AddRange(newAudio.AsArray().GetSubArray(0, AUDIO_FRAME_LENGTH));
			newAudio.RemoveRange(0, AUDIO_FRAME_LENGTH);
		}
	}

	private void CalculateOffsets()
	{
		// Both velocity terms need two frames on each side; with fewer, the new data starts with
		// no offset.
		if (weights.Length < 2*FRAME_LENGTH || newWeights.Length < 2*FRAME_LENGTH)
		{
			ResetOffsets();
			return;
		}

		for (int i = 0; i < FRAME_LENGTH; ++i)
		{
			float lastIt1 = weights[i];
			float lastIt = weights[FRAME_LENGTH + i];

			float newIt1 = newWeights[i];
			float newIt = newWeights[FRAME_LENGTH + i];

			// If the last frame held 0.6 and the new frame holds 0.2, the offset is 0.4, so the
			// first blended frame continues from 0.6.
			transitionOffsets[i] = lastIt - newIt;

			float lastVel = lastIt - lastIt1;
			float newVel = newIt - newIt1;

			transitionVelocityOffsets[i] = lastVel - newVel;
		}
	}

	private void Animate()
	{
		var currentTime = Time.time;
		if (weights.Length > 0)
		{
			if (blinkAnimator != null) blinkAnimator.enabled = false;

			// The playback clock starts on the first call that finds frames.
			if (firstFrameTime < 0) firstFrameTime = currentTime;

			if (ReadFrame(currentTime))
			{
				if (ReadNextFrame())
				{
					// For example, with frameTime 10.08, a 0.04 s frame and time 10.09, the
					// fraction is 0.25.
					float frameFraction = (currentTime - frameTime) / frameDuration;
					for (int i = 0; i < frame.Length; i++)
					{
						var f1 = math.clamp(frame[i], 0f, 1f);
						var f2 = math.clamp(nextFrame[i], 0f, 1f);
						// Weights are clamped to 0..1 and scaled by 100, so 0.5 is written as 50.
						var weight = math.lerp(f1, f2, frameFraction) * 100f;
						SetValue(i, weight);
					}
				}
				else
				{
					for (int i = 0; i < frame.Length; i++)
					{
						var weight = math.clamp(frame[i], 0f, 1f) * 100f;
						SetValue(i, weight);
					}
				}
			}
			else
			{
				// When no frame can be read, every shape is zeroed and the blink animator takes
				// over again.
				Debug.Log("blendShapes frames run out");
				firstFrameTime = -1;
				for (int i = 0; i < frame.Length; i++)
				{
					SetValue(i, 0);
				}

				if (blinkAnimator != null) blinkAnimator.enabled = true;
			}
		}
		else
		{
			Debug.Log("blendShapes frames run out");
			firstFrameTime = -1;
			for (int i = 0; i < frame.Length; i++)
			{
				SetValue(i, 0);
			}

			if (blinkAnimator != null) blinkAnimator.enabled = true;
		}
	}

	/// <summary>
	/// blendShapeMapping maps frame slot i to the renderer's blend-shape index.
	/// </summary>
	private void SetValue(int i, float value)
	{
		var index = blendShapeMapping[i];
		skinnedMeshRenderer.SetBlendShapeWeight(index, value);
	}

	private void UpdateOffset(int i)
	{
		DecaySpringDamp(transitionOffsets[i], transitionVelocityOffsets[i], out transitionOffsets[i], out transitionVelocityOffsets[i]);
	}

	/// <summary>
	/// Decays an offset and its velocity as a damped spring over one frameDuration, using damping,
	/// dampingDt and eydt.
	/// </summary>
	private void DecaySpringDamp(float offset, float vel, out float newOffset, out float newVel)
	{
		float offVel = vel + offset * damping;
		newOffset = eydt * (offset + offVel * frameDuration);
		newVel = eydt * (vel - offVel * dampingDt);
	}

	/// <summary>
	/// Casting to int truncates, so any elapsed time inside a frame maps to that frame's index.
	/// </summary>
	private int GetFrameIndex(float firstFrameTime, float currentTime, float frameDuration)
	{
		return (int)((currentTime - firstFrameTime) / frameDuration);
	}

	private bool ReadFrame(float currentTime)
	{
		// frame interpolation
		if (currentTime - frameTime > frameDuration)
		{
			// Move to a new frame
			int index = GetFrameIndex(firstFrameTime, Time.time, frameDuration);

			var dataIndex = index * FRAME_LENGTH;
			// The strict comparison requires at least one value past the chosen frame, so
			// ReadNextFrame always has a frame to blend toward.
			if (dataIndex + frame.Length < weights.Length)
			{
				for (int i = 0; i < frame.Length; i++)
				{
					frame[i] = weights[dataIndex + i];
				}
				// Frames 0 through index have been played, so they are moved to the history lists
				// and removed from weights.
				reviewWeights.AddRange(weights.AsArray().GetSubArray(0, dataIndex + frame.Length));
				weights.RemoveRange(0, dataIndex + frame.Length);

				// index+1 audio frames are removed, one for each weight frame removed above.
				var audioIndex = (index + 1) * AUDIO_FRAME_LENGTH;
				reviewAudio.AddRange(audio.AsArray().GetSubArray(0, audioIndex));
				audio.RemoveRange(0, audioIndex);

				// limit
				int limitBlendShapes = CharacterAnimationData.PLAYBACK_BUFFER_FRAME_CAPACITY * CharacterAnimationData.BLEND_SHAPES_COUNT;
				// Trims the oldest history and removes audio in the same ratio; for example,
				// removing 2 frames of weights removes 2 frames of audio.
				if (reviewWeights.Length >= limitBlendShapes)
				{
					var remove = reviewWeights.Length - limitBlendShapes;
					reviewWeights.RemoveRange(0, remove);
					int removeAudio = BlendShapesPlayableBehaviour.AUDIO_FRAME_LENGTH * remove / BlendShapesPlayableBehaviour.FRAME_LENGTH;
					reviewAudio.RemoveRange(0, removeAudio);
				}

				// For example, with firstFrameTime 10, a 0.04 s frame and index 2, frameTime
				// becomes 10.08 and the new head frame starts at 10.12.
				frameTime = firstFrameTime + index * frameDuration;
				firstFrameTime = frameTime + frameDuration;
				return true;
			}
			else
			{
				// Too few frames remain to reach the index, so everything buffered is dropped and
				// playback stops.
				InternalClearFrames();
				return false;
			}
		}

		// The frame time has not elapsed yet, so the current frame is still valid.
		return true;
	}

	private bool ReadNextFrame()
	{
		// Removal in ReadFrame leaves the following frame at index 0.
		if (weights.Length == 0)
		{
			return false;
		}

		var length = nextFrame.Length;
		for (int i = 0; i < length; i++)
		{
			nextFrame[i] = weights[i];
		}

		return true;
	}

	/// <summary>
	/// idleBuffer is assigned from outside and is not freed here; idleAudioBuffer is freed only if
	/// Interrupt allocated it.
	/// </summary>
	public void Dispose()
	{
		if (idleAudioBuffer.IsCreated) idleAudioBuffer.Dispose();
		weights.Dispose();
		newWeights.Dispose();
		reviewWeights.Dispose();
		audio.Dispose();
		newAudio.Dispose();
		reviewAudio.Dispose();
	}
}
