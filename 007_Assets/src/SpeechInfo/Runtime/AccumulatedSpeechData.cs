/*
 * Buffers incoming speech chunks by appending their positions, rotations, blend-shape weights and
 * audio samples to four persistent native lists. Whole frames can later be read out and dropped
 * from the front. Reads return copies placed in the static shared arrays of AIAnimationData,
 * AIBlendShapesData and AIAudioData. Clear keeps the lists for reuse, and Destroy frees them.
 */
using System;
using Unity.Collections;
using UnityEngine;

public class AccumulatedSpeechData
{
    private NativeList<float> positions;
    private NativeList<float> rotations;
    private NativeList<float> blendshapes;
    private NativeList<float> audioSamples;
    private int sampleRate;
    
    private readonly int positionsFrameLength;
    private readonly int rotationsFrameLength;
    private readonly int audioFrameLength;
    
    public AccumulatedSpeechData(int positionsFrameLength, int rotationsFrameLength, int audioFrameLength)
    {
	    this.positionsFrameLength = positionsFrameLength;
	    this.rotationsFrameLength = rotationsFrameLength;
	    this.audioFrameLength = audioFrameLength;
        positions = new NativeList<float>(positionsFrameLength * 30, Allocator.Persistent);
        rotations = new NativeList<float>(rotationsFrameLength * 30, Allocator.Persistent);
        blendshapes = new NativeList<float>(CharacterAnimationData.BLEND_SHAPES_COUNT * 30, Allocator.Persistent);
        audioSamples = new NativeList<float>(audioFrameLength * 30, Allocator.Persistent);
    }
    
    public void Add(AISpeechData speechData)
    {
        positions.AddRange(speechData.animationData.positions);
        rotations.AddRange(speechData.animationData.rotations);
        blendshapes.AddRange(speechData.blendShapesData.weights);
        audioSamples.AddRange(speechData.audioData.audioSamples);
        // Each chunk overwrites the rate, so the whole buffer is reported at the rate of the last
        // chunk added.
        sampleRate = speechData.audioData.sampleRate;
    }
    
    public void Clear()
    {
        positions.Clear();
        rotations.Clear();
        blendshapes.Clear();
        audioSamples.Clear();
    }

    /// <summary>
    /// Counts whole frames from positions only; the other lists are expected to hold matching
    /// frames.
    /// </summary>
    public int FramesCount => positions.Length / positionsFrameLength;

    /// <summary>
    /// Only the first four rotation floats of the frame are tested, and the frame counts as empty
    /// when all are exactly zero; e.g. frame 2 with length 244 checks indices 488 to 491.
    /// </summary>
    public static bool IsEmptyBodyFrame(NativeArray<float> rotations, int frameIndex, int rotationsFrameLength)
    {
        var startIndex = frameIndex * rotationsFrameLength;
        for (int localFrameIndex = 0; localFrameIndex < 4; localFrameIndex++)
        {
            if (rotations[startIndex + localFrameIndex] != 0f)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the index of the first frame whose emptiness differs from frame 0, 0 when nothing is
    /// buffered, or FramesCount when all frames agree; e.g. empty, empty, filled gives 2.
    /// </summary>
    public int FramesUntilBodyPresenceChanges()
    {
        int framesCount = FramesCount;
        if (framesCount == 0)
            return 0;
        var rotationsArr = rotations.AsArray();
        bool startFrameEmpty = IsEmptyBodyFrame(rotationsArr, 0, rotationsFrameLength);
        for (int i = 1; i < framesCount; i++)
        {
            bool isEmpty = IsEmptyBodyFrame(rotationsArr, i, rotationsFrameLength);
            if (isEmpty != startFrameEmpty)
                return i;
        }
        return framesCount;
    }
    
    public AISpeechData GetSpeechData()
    {
	    // All three parts are copied into their types' static shared lists, so the result does not
	    // alias this buffer and stays valid only until the next shared-array call on each type.
	    return new AISpeechData
	    {
		    animationData = AIAnimationData.CreateOnSharedArrays(positions.AsArray(), rotations.AsArray(), FramesCount),
		    blendShapesData = AIBlendShapesData.CreateOnSharedArray(blendshapes.AsArray(), CharacterAnimationData.BLEND_SHAPES_COUNT),
		    audioData = AIAudioData.CreateOnSharedArray(audioSamples.AsArray(), sampleRate),
	    };
    }
    
    public AISpeechData GetSpeechData(int framesCount)
    {
	    // At or beyond the buffered count the whole buffer is returned, including any audio past
	    // the last whole frame.
	    if (framesCount >= FramesCount)
		    return GetSpeechData();
        // Guard against audioSamples holding fewer than audioFrameLength * framesCount samples.
        int audioSamplesLength = Math.Min(audioFrameLength * framesCount, audioSamples.Length);
        return new AISpeechData
	    {
		    animationData = AIAnimationData.CreateOnSharedArrays(positions.AsArray().GetSubArray(0, positionsFrameLength * framesCount), rotations.AsArray().GetSubArray(0, rotationsFrameLength * framesCount), framesCount),
		    blendShapesData = AIBlendShapesData.CreateOnSharedArray(blendshapes.AsArray().GetSubArray(0, CharacterAnimationData.BLEND_SHAPES_COUNT * framesCount), CharacterAnimationData.BLEND_SHAPES_COUNT),
		    audioData = AIAudioData.CreateOnSharedArray(audioSamples.AsArray().GetSubArray(0, audioSamplesLength), sampleRate),
        };
    }
    
    public void RemoveFrames(int framesCount)
    {
        // Mirror the clamping GetSpeechData(int) already does: the stored audio may be shorter than framesCount frames.
        int audioSamplesLength = Math.Min(audioFrameLength * framesCount, audioSamples.Length);
        // Drops the same leading span that GetSpeechData(int) returns, keeping the four streams
        // aligned, so framesCount should not exceed FramesCount.
        positions.RemoveRange(0, positionsFrameLength * framesCount);
        rotations.RemoveRange(0, rotationsFrameLength * framesCount);
        blendshapes.RemoveRange(0, CharacterAnimationData.BLEND_SHAPES_COUNT * framesCount);
        audioSamples.RemoveRange(0, audioSamplesLength);
    }

    public void Destroy()
    {
        positions.Dispose();
        rotations.Dispose();
        blendshapes.Dispose();
        audioSamples.Dispose();
    }
}
