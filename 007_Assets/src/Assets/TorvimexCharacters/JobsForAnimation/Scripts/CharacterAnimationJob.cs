/*
 * Streams a live character pose from growing buffers into an animation stream. Root position
 * arrives as three floats per frame in positions, and rotations as four floats per driver in
 * rbfRotations. ProcessAnimation first calls ReadTwoFrames, which advances the pair frame1/frame2
 * so that currentFrameTime lies within one frameDuration after frame1. It then interpolates
 * between the two frames and feeds the result through the drivers into the transform handles.
 * ReadNextFrame consumes each frame from the front of the input lists, copies it into bounded
 * review buffers and advances bufferFirstFrameTime.
 */
using Unity.Burst;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Animations;


[BurstCompile]
public struct CharacterAnimationJob : IAnimationJob
{
    public NativeArray<TransformHandleDriver> drivers;
    public NativeArray<TransformStreamHandle> transformHandles;

    public NativeList<float> positions;
    public NativeList<float> rotations;
    public NativeList<float> rbfRotations;
    public NativeList<float> reviewPositions;
    public NativeList<float> reviewRotations;

    /// <summary>
    /// Incremented once for every frame consumed from the input lists.
    /// </summary>
    public NativeReference<int> lastReadFrameNumber;
    
    /// <summary>
    /// Timestamp of the frame at the front of the input lists, or -1 once they run empty.
    /// </summary>
    public NativeReference<float> bufferFirstFrameTime;
    public NativeReference<float> currentFrameTime;
    
    public Vector3 frame1Position;
    /// <summary>
    /// Rotation floats for frame1 and frame2, four per driver, overwritten on each advance.
    /// </summary>
    public NativeArray<float> frame1Rotations;
    
    public Vector3 frame2Position;
    public NativeArray<float> frame2Rotations;

    public float frame1Time;
    public float frame2Time;
    
    public float frameDuration;
    public int playbackBufferFrameCapacity;
    
    /// <summary>
    /// Output copy of the interpolated rotations before the basis change, plus the root position.
    /// </summary>
    public NativeArray<float> frameRotations;
    public NativeReference<Vector3> framePosition;

    private Vector3 ReadPosition(float t)
    {
        return Vector3.Lerp(frame1Position, frame2Position, t);
    }
    
    private bool ReadTwoFrames(out float dt)
    {
        dt = 0;
        // No data or no valid timestamps yet leaves dt at 0 and skips this update.
        if (positions.Length <= 0) return false;
        if (bufferFirstFrameTime.Value < 0) return false;
        if (currentFrameTime.Value < 0) return false;

        if (frame1Time > currentFrameTime.Value)
        {
            throw new System.Exception("wft");
        }
        
        var previousFrame = frame1Time;
        // A negative frame1Time means no frame has been read yet, so the pair is filled just as
        // when playback has run past frame1.
        if (frame1Time < 0 || currentFrameTime.Value - frame1Time > frameDuration)
        {
            // Advancing waits until at least 12 floats, four frames of root position, are
            // buffered; with less, it returns true and keeps interpolating the old pair.
            if (positions.Length >= 12)
            {
                CopyFrame2ToFrame1();
                
                // Skips whole frames until frame1 is within one frameDuration of the current time.
                // Example: frame1Time 1.00, current 1.10, duration 0.04 reads frames until
                // frame1Time reaches 1.08.
                while (currentFrameTime.Value - frame1Time > frameDuration 
                       && positions.Length >= 12)
                {
                    if (!ReadNextFrame(out frame1Position, frame1Rotations, out frame1Time))
                    {
                        return false;
                    }
                }

                if (!ReadNextFrame(out frame2Position, frame2Rotations, out frame2Time))
                {
                    return false;
                }
            }
        }

        // dt reports how far frame1 moved in this call, and stays 0 when there was no earlier
        // valid frame.
        if (previousFrame > 0 && frame1Time > 0)
            dt = frame1Time - previousFrame;
        return true;
    }

    public void ProcessAnimation(AnimationStream stream)
    {
        if (!ReadTwoFrames(out _)) return;
        
        // Example: frame1Time 1.00, current 1.02, duration 0.04 gives t 0.5. Unity's Lerp and
        // Slerp clamp t to the range 0 to 1.
        var t = (currentFrameTime.Value - frame1Time) / frameDuration;

        for (int i = 0; i < drivers.Length; i++)
        {
            var driver = drivers[i];
            int x = i * 4;
            var slerpRot = Quaternion.Slerp(
                AnimationUtil.ReadQuaternion(frame1Rotations, x),
                AnimationUtil.ReadQuaternion(frame2Rotations, x), t);
            AnimationUtil.WriteQuaternion(frameRotations, x, slerpRot);

            // Only driver 0, the root, takes the buffered position; every other driver keeps its
            // initial local position and changes only its rotation.
            if (i == 0)
            {
                var pos = ReadPosition(t);
                framePosition.Value = pos;
                AnimationUtil.ChangeBasisX(pos, slerpRot, out var newPos, out var newRot);
                driver.Update(newPos, newRot);
            }
            else
            {
                AnimationUtil.ChangeBasisX(slerpRot, out var newRot);
                driver.Update(driver.initSourceLocalPos, newRot);
            }

            transformHandles[i]
                .SetLocalPosition(stream, driver.currentLocalPosition);
            transformHandles[i]
                .SetLocalRotation(stream, driver.currentLocalRotation);
        }
    }

    private void CopyFrame2ToFrame1()
    {
        frame1Position = frame2Position;
        frame1Rotations.CopyFrom(frame2Rotations);
        frame1Time = frame2Time;
        // -1 marks frame2 as stale until ReadNextFrame refills it.
        frame2Time = -1;   
    }

    private bool ReadNextFrame(out Vector3 readPosition, NativeArray<float> readRotations, out float time)
    {
        if (positions.Length == 0)
        {
            time = -1;
            readPosition = Vector3.zero; 
            return false;   
        }
        
        int driversLength = drivers.Length;
        
        readPosition = new Vector3(positions[0], positions[1], positions[2]);
        reviewPositions.Add(in readPosition.x);
        reviewPositions.Add(in readPosition.y);
        reviewPositions.Add(in readPosition.z);
        // Removing from the front keeps the next unread frame at index 0 for every list.
        positions.RemoveRange(0, 3);
        
        int rotLength = 4 * driversLength;
        // Rotations are copied from rbfRotations, but the same count is also removed from
        // rotations, so the two lists must stay frame-aligned.
        var c = rbfRotations.AsArray().GetSubArray(0, rotLength);
        readRotations.CopyFrom(c);
        reviewRotations.AddRange(c);
        rotations.RemoveRange(0, rotLength);
        rbfRotations.RemoveRange(0, rotLength);
        
        lastReadFrameNumber.Value += 1;
        
        time = bufferFirstFrameTime.Value;
        // The last buffered frame invalidates the buffer start time, which stops ReadTwoFrames
        // until new data arrives.
        if (positions.Length == 0)
    
            bufferFirstFrameTime.Value = -1;
        else 
            bufferFirstFrameTime.Value += frameDuration;
        int playbackBufferFrameCount = playbackBufferFrameCapacity;
        int reviewBufferSize = (playbackBufferFrameCount * 3);
        // Trims the review buffers to the newest playbackBufferFrameCapacity frames. Example: a
        // capacity of 100 keeps 300 position floats and 100 * rotLength rotation floats.
        if (reviewPositions.Length >= reviewBufferSize)
        {
            reviewPositions.RemoveRange(0, (reviewPositions.Length - reviewBufferSize));
            reviewRotations.RemoveRange(0, (reviewRotations.Length - playbackBufferFrameCount * rotLength));
        }
        return true;
    }

    public void ProcessRootMotion(AnimationStream stream)
    {
        
    }
}
