/*
 * Converts review clock times in seconds into frame numbers at CharacterAnimationData.FPS. Each
 * method returns false when its native container is not created or holds no usable span.
 */
using Unity.Collections;
using UnityEngine;

public static class ReviewClockUtil
{
	
	public static bool TryGetRecordFrame(AnimationJobData jobData, out int frame)
	{
		frame = 0;
		if (!jobData.characterReviewTime.IsCreated)
			return false;
		frame = Mathf.RoundToInt(jobData.characterReviewTime.Value * CharacterAnimationData.FPS);
		return true;
	}
	
	public static bool TryGetPlaybackFrame(AnimationJobData jobData, float progress, out float frame)
	{
		frame = 0f;
		if (!jobData.characterReviewBuffer.IsCreated) 
			return false;
		int frameLength = jobData.characterReviewFrameLength;
		NativeList<float> buffer = jobData.characterReviewBuffer;
		if (frameLength <= 0 || buffer.Length < frameLength) 
			return false;
		// The buffer is read in steps of frameLength floats: element 0 and the first element of
		// the last step give the start and end times.
		float startTime = buffer[0];
		float endTime = buffer[buffer.Length - frameLength];
		var bufferTimeLength = Mathf.Min(endTime - startTime, CharacterAnimationData.PLAYBACK_BUFFER_TIME_LENGTH_IN_SEC);
		if (bufferTimeLength <= 0f)
			return false;
		// The window ends at the last time and is capped in length; e.g. start 2 s, end 10 s and a
		// 5 s cap give 5–10 s, and progress 0.5 gives 7.5 s times FPS.
		var bufferStartTime = endTime - bufferTimeLength;
		frame = (bufferStartTime + progress * bufferTimeLength) * CharacterAnimationData.FPS;
		return true;
	}
}
