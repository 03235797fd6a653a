using Unity.Burst;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Animations;
using Unity.Mathematics;
using Unity.Jobs;


/// <summary>
/// Every weights-type list stores frames back to back with frameLength floats each, every audio
/// list stores audioFrameLength floats per frame, and the code moves the two in frame-for-frame
/// step.
/// </summary>
[BurstCompile]
public struct BlendShapesAnimationJob : IAnimationJob
{
    public NativeArray<PropertyStreamHandle> handles;

    /// <summary>
    /// Maps a buffer slot (0 to frameLength-1) to an index in handles, so buffer order need not
    /// match handle order.
    /// </summary>
    public NativeArray<int> blendShapeMapping;

    /// <summary>
    /// Frames ready to play, already shifted by the transition offset; index 0 is the oldest
    /// unplayed frame and ReadFrame consumes from the front.
    /// </summary>
    public NativeList<float> weights;
    /// <summary>
    /// Queued incoming frames not yet blended in; CalculateTransitions moves them into weights
    /// together with newAudio.
    /// </summary>
    public NativeList<float> newWeights;
    public NativeList<float> audio;
    public NativeList<float> newAudio;

    /// <summary>
    /// Frames and audio already played, kept for review and trimmed in ReadFrame to
    /// playbackBufferFrameCapacity frames.
    /// </summary>
    public NativeList<float> reviewWeights;
    public NativeList<float> reviewAudio;

    /// <summary>
    /// Frames queued by AutoInterrupt when playback runs dry; if it is empty or not created, 60
    /// zero frames are queued instead.
    /// </summary>
    public NativeArray<float> idleBuffer;
    public NativeArray<float> idleAudioBuffer;

    public bool hasBlendShapes;
    /// <summary>
    /// Seconds per frame, used both to map time to a frame index and as the step of the spring
    /// decay.
    /// </summary>
    public float frameDuration;

    /// <summary>
    /// Read only in InitDamping, which runs once per instance, so later changes to it have no
    /// effect on an already initialised job.
    /// </summary>
    public float halflife;
    public int frameLength;
    public int audioFrameLength;

    public int playbackBufferFrameCapacity;

    /// <summary>
    /// Consumed and reset in ProcessAnimation; AutoInterrupt also raises it.
    /// </summary>
    public NativeReference<bool> interruptFlag;
    /// <summary>
    /// This job only ever sets this to true.
    /// </summary>
    public NativeReference<bool> isIdleState;

    public NativeReference<float> currentTime;

    public NativeArray<float> frame;
    public NativeArray<float> nextFrame;

    /// <summary>
    /// Per-slot spring state: value offset and per-frame velocity offset added to new frames after
    /// an interrupt and decayed frame by frame.
    /// </summary>
    public NativeArray<float> transitionOffsets;
    public NativeArray<float> transitionVelocityOffsets;

    public NativeReference<bool> postProcessEnabled;
    public NativeArray<PostProcessBlendShapeJobSettings> postProcessSettings;
    /// <summary>
    /// Samples of all curves packed into one array; each setting's curveOffset and curveLength
    /// select its own slice.
    /// </summary>
    [ReadOnly] public NativeArray<float> postProcessCurveSamples;

    /// <summary>
    /// Start time of the frame held in frame; -1 means nothing read yet, so the first ReadFrame
    /// always sees more than one frame elapsed.
    /// </summary>
    private float frameTime;
    /// <summary>
    /// Time at which weights[0] starts playing; -1 means unanchored, and Animate anchors it to the
    /// current time.
    /// </summary>
    private float firstFrameTime;
    private float damping;
    private float dampingDt;
    private float eydt;
    /// <summary>
    /// Private, so it only tracks initialisation of this struct's own copy of the fields.
    /// </summary>
    private bool inited;

    public void ProcessRootMotion(AnimationStream stream)
    {

    }


    public void ProcessAnimation(AnimationStream stream)
    {
        // With no blend shapes every queue is emptied on each evaluation, so nothing piles up
        // while the job is idle.
        if (!hasBlendShapes)
        {
            ClearAllBuffers();
            return;
        }

        if (!inited)
        {
            InitDamping();
            frameTime = -1;
            firstFrameTime = -1;
            inited = true;
        }

        // When two frames or fewer remain and nothing is queued, playback is about to stop, so
        // idle frames are queued and an interrupt raised; e.g. with frameLength 10, a weights list
        // of 20 floats and an empty newWeights triggers it.
        if (weights.Length <= (2 * frameLength) && newWeights.Length <= 0)
        {
            AutoInterrupt();
        }
        

        // CalculateOffsets must run before InternalClearFrames, because it reads the first two old
        // frames in weights that the clear throws away.
        if (interruptFlag.Value)
        {
            interruptFlag.Value = false;
            CalculateOffsets();
            InternalClearFrames();
        }

        // Padding comes before CalculateTransitions because that loop takes one audio frame per
        // weight frame and would read past newAudio otherwise.
        PadAudioIfNeeded();

        if (newWeights.Length > 0)
        {
            CalculateTransitions();
        }

        Animate(stream);
    }

    private void ClearAllBuffers()
    {
        weights.Clear();
        newWeights.Clear();
        audio.Clear();
        newAudio.Clear();
        reviewWeights.Clear();
        reviewAudio.Clear();
    }

    /// <summary>
    /// The next Animate call re-anchors firstFrameTime to the current time; frames already in
    /// weights are kept.
    /// </summary>
    public void ResetTime()
    {
        firstFrameTime = -1;
        frameTime = -1;
    }

    /// <summary>
    /// Example: halflife 0.1 and frameDuration 1/30 give damping of about 27.73, dampingDt of about
    /// 0.924 and eydt of about 0.397; the max guards against division by zero.
    /// </summary>
    private void InitDamping()
    {
        damping = 2.7725887f / math.max(halflife, 0.00001f);
        dampingDt = damping * frameDuration;
        eydt = FastNegexp(dampingDt);
    }



    //Auto recover
    private void AutoInterrupt()
    {
        // The queue is already empty when this runs from ProcessAnimation, so clearing it only
        // matters for other callers.
        if (idleBuffer.IsCreated && idleBuffer.Length > 0)
        {
            newWeights.Clear();
            newWeights.AddRange(idleBuffer);

            //Also add audio
            newAudio.Clear();
            if (idleAudioBuffer.IsCreated)
            {
                newAudio.AddRange(idleAudioBuffer);
            }
            else
            {
                // Silence sized to the whole idle frames, e.g. an idle buffer of 3 * frameLength
                // floats yields 3 * audioFrameLength zeros; a too-short idle audio buffer is later
                // topped up by PadAudioIfNeeded.
                int frames = idleBuffer.Length / frameLength;
                for (int i = 0; i < frames * audioFrameLength; i++)
                {
                    newAudio.Add(0f);
                }
            }
        }
        else
        {
            newWeights.Clear();
            for (int i = 0; i < 60 * frameLength; i++)
            {
                newWeights.Add(0f);
            }

            newAudio.Clear();
            for (int i = 0; i < 60 * audioFrameLength; i++)
            {
                newAudio.Add(0f);
            }
        }

        // Raising interruptFlag here lets the same ProcessAnimation call go on to blend from the
        // current frames into the queued idle frames.
        isIdleState.Value = true;
        interruptFlag.Value = true;
    }


    private void PadAudioIfNeeded()
    {
        // Counts whole frames by integer division; e.g. 3 weight frames and 1 audio frame append 2
        // * audioFrameLength zeros, while surplus audio is never trimmed.
        int weightFrames = newWeights.Length / frameLength;
        int audioFrames = newAudio.Length / audioFrameLength;
        if (audioFrames < weightFrames)
        {
            for (int i = audioFrames; i < weightFrames; i++)
            {
                for (int j = 0; j < audioFrameLength; j++)
                {
                    newAudio.Add(0f);
                }
            }
        }
    }



    //Calculate the transition animation
    private void CalculateTransitions()
    {
        // At most 20 frames move per evaluation; the offsets carry over through transitionOffsets,
        // so a long queue is blended across several calls without a jump. Each step consumes
        // exactly one frame, so newWeights is expected to hold whole frames.
        for (int i = 0; newWeights.Length > 0 && i < 20; i += 1)
        {
            for (int j = 0; j < frameLength; j++)
            {
                // The offset is added before UpdateOffset runs, so the first moved frame gets the
                // full offset and each later frame a further decayed one.
                weights.Add(newWeights[j] + transitionOffsets[j]);
                UpdateOffset(j);
            }

            newWeights.RemoveRange(0, frameLength);

            audio.AddRange(newAudio.AsArray().GetSubArray(0, audioFrameLength));
            newAudio.RemoveRange(0, audioFrameLength);
        }
    }

    /// <summary>
    /// Offsets make the first new frame continue the old motion: with old values 0.2 then 0.3 and
    /// new values 0.6 then 0.8, offset = 0.3 - 0.8 = -0.5 and velocity offset = 0.1 - 0.2 = -0.1,
    /// measured per frame.
    /// </summary>
    private void CalculateOffsets()
    {
        // With fewer than two frames on either side no velocity can be measured, so offsets are
        // zeroed and the new frames play unaltered as a hard cut.
        if (weights.Length < 2 * frameLength || newWeights.Length < 2 * frameLength)
        {
            ResetOffsets();
            return;
        }

        for (int i = 0; i < frameLength; i++)
        {
            float px0 = weights[i];
            float px1 = weights[frameLength + i];
            float py0 = newWeights[i];
            float py1 = newWeights[frameLength + i];
            transitionOffsets[i] = px1 - py1;
            transitionVelocityOffsets[i] = px1 - px0 - (py1 - py0);
        }
    }

    private void ResetOffsets()
    {
        for (int i = 0; i < frameLength; i++)
        {
            transitionOffsets[i] = 0.0f;
            transitionVelocityOffsets[i] = 0.0f;
        }
    }
    //End transition



    //Clear data
    private void InternalClearFrames()
    {
        weights.Clear();
        audio.Clear();
        firstFrameTime = -1;
    }



    //Play
    private void Animate(AnimationStream stream)
    {
        // Expected in seconds on the same clock as frameTime and frameDuration.
        float time = currentTime.Value;

        if (weights.Length > 0)
        {
            if (firstFrameTime < 0)
            {
                firstFrameTime = time;
            }


            if (ReadFrame(time))
            {
                if (ReadNextFrame())
                {
                    //Lerp between frames
                    float l = (time - frameTime) / frameDuration;

                    for (int i = 0; i < frameLength; i++)
                    {
                        // Both endpoints are clamped to 0..1 before the lerp, since transition
                        // offsets can push stored values outside that range; the result is scaled
                        // to 0..100.
                        float v = math.clamp(frame[i], 0f, 1f);
                        float tv = math.clamp(nextFrame[i], 0f, 1f);

                        SetValue(stream, i, math.lerp(v, tv, l) * 100f);
                    }
                    return;
                }
                else
                {
                    //Hold the last frame
                    for (int i = 0; i < frameLength; i++)
                    {
                        SetValue(stream, i, math.clamp(frame[i], 0f, 1f) * 100f);
                    }
                    return;
                }
            }
        }

        // No frame to play: reset all blend shapes to zero
        firstFrameTime = -1;
        for (int i = 0; i < frameLength; i++)
        {
            SetValue(stream, i, 0f);
        }
    }

    private void SetValue(AnimationStream stream, int i, float value)
    {
        value = ProcessWeight(i, value);

        int p = blendShapeMapping[i];
        handles[p].SetFloat(stream, value);
    }

    /// <summary>
    /// Takes and returns a 0..100 weight. Stepped example: min 0.2, max 0.8, stepCount 4 and input
    /// 50 give (0.5 - 0.2) / 0.6 = 0.5, floor(2) / 4 = 0.5, so 50 is returned; input 80 gives
    /// exactly 100.
    /// </summary>
    private float ProcessWeight(int bufferIndex, float weight)
    {
        if (!postProcessEnabled.Value || !postProcessSettings.IsCreated)
            return weight;

        if (bufferIndex < 0 || bufferIndex >= postProcessSettings.Length)
            return weight;

        PostProcessBlendShapeJobSettings settings = postProcessSettings[bufferIndex];
        if (!settings.enabled)
            return weight;

        // Settings hold min, max and curve samples in 0..1 units, so the weight is scaled down
        // first.
        weight *= 0.01f;

        if (settings.mode == PostProcessBlendShapeMode.Curve)
            return SampleCurve(settings, weight) * 100f;

        float min = settings.min;
        float max = settings.max;
        int steps = settings.stepCount;

        if (weight < min) return 0f;
        if (weight > max) return 100f;

        // A zero or inverted range turns the mapping into a hard threshold at max.
        if (max <= min)
            return weight >= max ? 100f : 0f;

        // With stepCount 0 every weight inside the range maps to 0, and max(1, steps) keeps the
        // division defined.
        return math.floor(((weight - min) / (max - min)) * steps) / math.max(1, steps) * 100f;
    }

    /// <summary>
    /// Piecewise-linear lookup over evenly spaced samples on 0..1; with five samples and weight
    /// 0.6, t = 2.4 blends samples 2 and 3 by 0.4, and weight 1 lands on the last sample with blend
    /// 0.
    /// </summary>
    private float SampleCurve(PostProcessBlendShapeJobSettings settings, float weight)
    {
        int length = settings.curveLength;
        if (length <= 0 || !postProcessCurveSamples.IsCreated)
            return math.saturate(weight);

        int offset = settings.curveOffset;
        if (length == 1)
            return math.saturate(postProcessCurveSamples[offset]);

        float t = math.saturate(weight) * (length - 1);
        int index = (int)math.floor(t);
        int nextIndex = math.min(index + 1, length - 1);
        float blend = t - index;

        float a = postProcessCurveSamples[offset + index];
        float b = postProcessCurveSamples[offset + nextIndex];
        return math.saturate(math.lerp(a, b, blend));
    }



    /// <summary>
    /// Scalar form of the same decay as DecaySpringDamp: with offset 1, velocity 0, damping 27.73
    /// and eydt 0.397 the offset becomes about 0.764 and the velocity offset about -10.17.
    /// </summary>
    private void UpdateOffset(int i)
    {
        float offset = transitionOffsets[i];
        float velocityOffset = transitionVelocityOffsets[i];
        float temp_j0 = velocityOffset + offset * damping;
        transitionOffsets[i] = eydt * (offset + temp_j0 * frameDuration);
        transitionVelocityOffsets[i] = eydt * (velocityOffset - temp_j0 * dampingDt);
    }

    /// <summary>
    /// Returns true without reading while time is still inside the current frame, so frame keeps
    /// its values. Example: frameDuration 0.04, firstFrameTime 1.00 and time 1.09 give readFrameNum
    /// 2, so the third frame is copied, three frames move to review, frameTime becomes 1.08 and
    /// firstFrameTime 1.12.
    /// </summary>
    private bool ReadFrame(float time)
    {
        if (time - frameTime > frameDuration)
        {
            //New frame needed
            int readFrameNum = (int)((time - firstFrameTime) / frameDuration);
            int startIndex = readFrameNum * frameLength;
            // The strict comparison requires data beyond the chosen frame, so the following frame
            // is left in weights for ReadNextFrame; otherwise playback has run out and the buffers
            // are cleared.
            if (startIndex + frameLength < (weights.Length))
            {
                for (int i = 0; i < frameLength; i++)
                {
                    frame[i] = weights[startIndex + i];
                }

                //Remove from main buffer
                reviewWeights.AddRange(weights.AsArray().GetSubArray(0, startIndex + frameLength));
                weights.RemoveRange(0, startIndex + frameLength);

                //Remove audio
                int read = (readFrameNum + 1) * audioFrameLength;
                reviewAudio.AddRange(audio.AsArray().GetSubArray(0, read));
                audio.RemoveRange(0, read);

                //Remove previously played from review buffer
                int targetReview = (playbackBufferFrameCapacity) * frameLength;
                if (reviewWeights.Length >= targetReview)
                {
                    int overflow = reviewWeights.Length - targetReview;
                    reviewWeights.RemoveRange(0, overflow);

                    int removeAudio = audioFrameLength * overflow / frameLength;
                    reviewAudio.RemoveRange(0, removeAudio);
                }

                // Re-anchors timing so that weights[0], the frame after the one just read, starts
                // one frameDuration after frameTime.
                frameTime = firstFrameTime + (readFrameNum * frameDuration);
                firstFrameTime = frameTime + frameDuration;
                return true;
            }
            else
            {
                //Clear no longer needed frames
                InternalClearFrames();
                return false;
            }
        }
        return true;
    }

    private bool ReadNextFrame()
    {
        // After a successful ReadFrame, weights[0] is the frame right after the one held in frame.
        if (weights.Length == 0)
        {
            return false;
        }

        for (int i = 0; i < frameLength; i++)
        {
            nextFrame[i] = weights[i];
        }

        return true;
    }

    /// <summary>
    /// Gives 1 at x = 0 and falls toward 0 as x grows; used as the per-step decay factor eydt.
    /// </summary>
    private static float FastNegexp(float x)
    {
        return 1.0f / (1.0f + x + 0.48f * x * x + 0.235f * x * x * x);
    }
}



//------------------------------------------------

[BurstCompile]
public struct BlendShapesReviewAnimationJob : IAnimationJob
{
    public NativeArray<PropertyStreamHandle> handles;

    [ReadOnly] public NativeArray<int> blendShapeMapping;

    [ReadOnly] public NativeList<float> reviewWeights;

    [ReadOnly] public NativeReference<float> currentPlaybackProgress;

    public bool hasBlendShapes;

    /// <summary>
    /// Writes nothing when disabled, when the review buffer is empty or when progress is outside
    /// 0..1, leaving the stream's values for those properties untouched.
    /// </summary>
    public void ProcessAnimation(AnimationStream stream)
    {
        if (!hasBlendShapes)
        {
            return;
        }

        if (reviewWeights.Length <= 0)
        {
            return;
        }

        float currentTime = currentPlaybackProgress.Value;
        if (currentTime < 0f || currentTime > 1f)
        {
            return;
        }

        // The frame stride comes from this constant, not from a frameLength field, so
        // reviewWeights must be laid out with that many floats per frame.
        int weightsCount = CharacterAnimationData.BLEND_SHAPES_COUNT;
        int notAnimatedWeights = reviewWeights.Length / weightsCount;
        if (notAnimatedWeights <= 0)
        {
            return;
        }

        // The product is truncated before scaling by the stride: 10 frames and progress 0.5 give
        // (int)(9 * 0.5) = 4, and progress 1 selects the last frame, 9.
        int timeCode = (int)(math.max(0, notAnimatedWeights - 1) * currentTime) * weightsCount;
        for (int i = 0; i < weightsCount; i++)
        {
            // Stored 0..1 values are scaled to 0..100 with no clamping or post-processing.
            SetValue(stream, i, (float)reviewWeights[timeCode + i] * 100f);
        }
    }

    public void ProcessRootMotion(AnimationStream stream)
    {

    }

    private void SetValue(AnimationStream stream, int i, float value)
    {
        int p = blendShapeMapping[i];
        handles[p].SetFloat(stream, value);
    }
}

//------------------------------------------------

[BurstCompile]
public struct CalculateTransitionAndRBFJob : IAnimationJob
{
    public float frameDuration;
    /// <summary>
    /// A negative value means nothing is playing, and the job then does nothing.
    /// </summary>
    public NativeReference<float> currentFrameTime;

    /// <summary>
    /// Incoming untransitioned frames; each is consumed from the front once blended into the
    /// transitioned lists.
    /// </summary>
    public NativeList<float> rawPositions;
    public NativeList<float> rawRotations;

    public NativeReference<bool> interrupt;
    /// <summary>
    /// -1 means no requested splice frame; any other value is consumed and reset during the next
    /// interrupt.
    /// </summary>
    public NativeReference<int> interruptStartFrame;
    [ReadOnly] public NativeReference<int> lastReadFrameNumber;

    /// <summary>
    /// Time at which frame 0 of the transitioned lists plays, used to turn currentFrameTime into a
    /// frame index.
    /// </summary>
    public NativeReference<float> firstFrameTime;

    public int bonesCount;

    public float positionHalflife;
    public float rotationHalflife;

    /// <summary>
    /// Spring state for the main transition: one position offset and one rotation offset per bone,
    /// carried from call to call.
    /// </summary>
    public NativeReference<Vector3> positionOffsetRef;
    public NativeArray<Quaternion> rotOffsets;
    public NativeReference<Vector3> positionVelocityOffsetRef;
    public NativeArray<Vector3> rotVelocityOffsets;

    /// <summary>
    /// Recomputed from bonesCount on each evaluation before use.
    /// </summary>
    int positionFrameLength;
    int rotationFrameLength;

    public NativeReference<bool> isRBFChanged;
    /// <summary>
    /// Separate spring state that blends RBF preset changes on top of the transitioned rotations.
    /// </summary>
    public NativeArray<Quaternion> rbfRotOffsets;
    public NativeArray<Vector3> rbfRotVelocityOffsets;

    public NativeReference<int> pointsDimension;
    public NativeReference<CharacterRBFData.CharacterRBFPointType> pointType;

    public NativeReference<bool> isCurrentRBFPreset;
    public NativeReference<RBFOptions> rbfOptions;
    [ReadOnly] public NativeList<float> weights;
    [ReadOnly] public NativeList<float> controlPoints;
    [ReadOnly] public NativeList<int> pointBones;

    public NativeReference<bool> isPrevRBFPreset;

    [ReadOnly] public NativeReference<RBFOptions> prevRBFOptions;
    [ReadOnly] public NativeList<float> prevWeights;
    [ReadOnly] public NativeList<float> prevControlPoints;
    [ReadOnly] public NativeList<int> prevPointBones;
    [ReadOnly] public NativeReference<int> prevPointsDimension;

    public NativeReference<CharacterRBFData.CharacterRBFPointType> prevPointType;

    /// <summary>
    /// transitionedPositions and transitionedRotations hold frames without RBF, while rbfRotations
    /// holds the same frames with RBF and its offsets applied, frame for frame.
    /// </summary>
    public NativeList<float> transitionedPositions;
    public NativeList<float> transitionedRotations;
    public NativeList<float> rbfRotations;

    public void ProcessAnimation(AnimationStream stream)
    {
        if (currentFrameTime.Value < 0)
        {
            //Do nothing if no animation
            return;
        }

        if (rawPositions.Length <= 0 && !isRBFChanged.Value)
        {
            //Do nothing if no animation
            return;
        }

        positionFrameLength = AnimationUtil.GetPositionsFrameLength(bonesCount);
        rotationFrameLength = AnimationUtil.GetRotationsFrameLength(bonesCount);

        if (interrupt.Value)
        {
            // Offsets need two raw frames, so the flag stays set and the interrupt is retried on a
            // later evaluation.
            if (rawPositions.Length < 2 * positionFrameLength)
            {
                return; // keep raw buffers, just skip this frame
            }
            interrupt.Value = false;

            // Index of the frame playing now; e.g. currentFrameTime 2.5, firstFrameTime 2.0 and
            // frameDuration 0.1 give 5.
            int frame = (int)(math.max(0f, currentFrameTime.Value - firstFrameTime.Value) / frameDuration);
            // Example: frame 5, interruptStartFrame 12 and lastReadFrameNumber 4 give frameDiff 8,
            // and with 20 transitioned frames the splice lands at min(8, max(5, 18)) = 8. With
            // frame 10 instead, raw frames already passed are dropped, keeping at least two, and
            // the splice lands at 10.
            if (interruptStartFrame.Value >= 0)
            {
                int frameDiff = interruptStartFrame.Value - lastReadFrameNumber.Value;
                if (frameDiff < frame)
                {
                    int newFramesCount = math.min(frame - frameDiff, rawPositions.Length / positionFrameLength - 2);
                    if (newFramesCount > 0)
                    {
                        rawPositions.RemoveRange(0, newFramesCount * positionFrameLength);
                        rawRotations.RemoveRange(0, newFramesCount * rotationFrameLength);
                    }
                    frameDiff = frame;
                }

                int minimumTransitionedFrame = transitionedPositions.Length / positionFrameLength - 2;
                frame = math.min(frameDiff, math.max(frame, minimumTransitionedFrame));
                interruptStartFrame.Value = -1;
            }

            // Splicing at frame needs transitioned frames frame and frame + 1; e.g. frame 8 needs
            // 10 frames.
            int firstTransitionedFrameLength = (frame + 2) * positionFrameLength;
            bool transitionMissingFrames = firstTransitionedFrameLength > transitionedPositions.Length || rawPositions.Length < 2 * positionFrameLength || rawRotations.Length < 2 * rotationFrameLength;
            // Without those frames there is nothing to blend from, so the outputs are cleared and
            // the raw frames start playing now as a hard cut.
            if (transitionMissingFrames)
            {
                transitionedPositions.Clear();
                transitionedRotations.Clear();
                rbfRotations.Clear();
                // max keeps the anchor from moving backwards in time.
                firstFrameTime.Value = math.max(currentFrameTime.Value, firstFrameTime.Value);
            }
            else
            {
                // Frames up to frame + 1 are kept; raw frames 0 and 1 are matched against them, so
                // new content starts at frame + 2.
                UpdateTransitionOffsets(frame);

                if (transitionedPositions.Length >= firstTransitionedFrameLength)
                {
                    transitionedPositions.RemoveRange(firstTransitionedFrameLength, transitionedPositions.Length - firstTransitionedFrameLength);
                    int firstTransitionedRBFFrameLength = (frame + 2) * rotationFrameLength;
                    transitionedRotations.RemoveRange(firstTransitionedRBFFrameLength, transitionedRotations.Length - firstTransitionedRBFFrameLength);
                    rbfRotations.RemoveRange(firstTransitionedRBFFrameLength, rbfRotations.Length - firstTransitionedRBFFrameLength);
                }

                // Remove the 2 source frames we just copied into offsets —
                // otherwise frame 0 re-appears next call and AddRange duplicates
                // the lead-in frame, making playback freeze on it after a glitch.
                rawPositions.RemoveRange(0, 2 * positionFrameLength);
                rawRotations.RemoveRange(0, 2 * rotationFrameLength);
            }
        }

        // Shared by the RBF offset steps below; the main transition derives its own values inside
        // CalculateTransition.
        float rotationDamping = AnimationUtil.HalflifeToDamping(rotationHalflife);
        float rotationDampingDt = rotationDamping * frameDuration;
        float rotationEydt = AnimationUtil.FastNegexp(rotationDampingDt);

        if (rawPositions.Length > 0)
        {
            // At most 30 raw frames are transitioned per evaluation; the rest wait in the raw
            // lists.
            int framesToAnimate = 30;
            int copyPositionsLength = math.min(framesToAnimate * positionFrameLength, rawPositions.Length);
            int copyRotationsLength = math.min(framesToAnimate * rotationFrameLength, rawRotations.Length);
            // Temporary copies are transitioned in place, and only then is the same span removed
            // from the raw lists.
            NativeArray<float> positions = new NativeArray<float>(rawPositions.AsArray().GetSubArray(0, copyPositionsLength), Allocator.Temp);
            NativeArray<float> rotations = new NativeArray<float>(rawRotations.AsArray().GetSubArray(0, copyRotationsLength), Allocator.Temp);

            CalculateTransitionJob.CalculateTransition(positionHalflife, rotationHalflife, frameDuration, bonesCount,
                positions, rotations, math.min(framesToAnimate, rawPositions.Length / positionFrameLength),
                positionOffsetRef, rotOffsets, positionVelocityOffsetRef, rotVelocityOffsets);
            // Appended before ApplyRBF changes rotations, so transitionedRotations stays free of
            // RBF while rbfRotations receives the RBF result.
            transitionedPositions.AddRange(positions);
            transitionedRotations.AddRange(rotations);
            rawPositions.RemoveRange(0, copyPositionsLength);
            rawRotations.RemoveRange(0, copyRotationsLength);

            int transitionedRotationFramesCount = rotations.Length / rotationFrameLength;

            // While a preset change is pending, new frames use the previous preset; the change
            // block below rebuilds frames after the current one with the current preset.
            if (isRBFChanged.Value)
            {
                if (isPrevRBFPreset.Value)
                {
                    for (int i = 0; i < transitionedRotationFramesCount; i++)
                    {
                        ApplyRBFJob.ApplyRBF(rotations, i, rotationFrameLength, prevPointsDimension.Value, prevRBFOptions.Value, prevWeights.AsArray(), prevControlPoints.AsArray(), prevPointBones.AsArray(), prevPointType.Value);
                    }
                }
            }
            else
            {
                if (isCurrentRBFPreset.Value)
                {
                    for (int i = 0; i < transitionedRotationFramesCount; i++)
                    {
                        ApplyRBFJob.ApplyRBF(rotations, i, rotationFrameLength, pointsDimension.Value, rbfOptions.Value, weights.AsArray(), controlPoints.AsArray(), pointBones.AsArray(), pointType.Value);
                    }
                }
            }

            // RBF offsets are decayed once per new frame, continuing from where the previous batch
            // left them.
            for (int i = 0; i < transitionedRotationFramesCount; i++)
            {
                CalculateTransitionJob.DoRotationFrameTransition(frameDuration, rotationDamping, rotationDampingDt, rotationEydt, bonesCount,
                    rotations.GetSubArray(i * rotationFrameLength, rotationFrameLength), rbfRotOffsets, rbfRotVelocityOffsets);
            }

            rbfRotations.AddRange(rotations);

            positions.Dispose();
            rotations.Dispose();
        }

        if (isRBFChanged.Value)
        {
            isRBFChanged.Value = false;
            // Same frame index as the interrupt path; endIndex marks the end of frame + 1 in
            // rbfRotations.
            int frame = (int)(math.max(0f, currentFrameTime.Value - firstFrameTime.Value) / frameDuration);
            int endIndex = (frame + 2) * rotationFrameLength;

            if (rbfRotations.Length < endIndex)
            {
                //This condition happens when no new animation was calculated (happens when interpolation pipeline is on)
                //Reset rbf offsets
                for (int i = 0; i < bonesCount; i++)
                {
                    rbfRotOffsets[i] = Quaternion.identity;
                    rbfRotVelocityOffsets[i] = Vector3.zero;
                }
            }
            else
            {
                //Update RBF offsets
                NativeArray<float> allRBFTransitionedRotations = rbfRotations.AsArray();
                NativeArray<float> allTransitionedRotations = transitionedRotations.AsArray();
                NativeArray<float> rbf_rot1 = allRBFTransitionedRotations.GetSubArray(frame * rotationFrameLength, rotationFrameLength);
                NativeArray<float> rbf_rot2 = allRBFTransitionedRotations.GetSubArray((frame + 1) * rotationFrameLength, rotationFrameLength);

                //SSD the transitioned rotations (SC prediction) with the new RBF rotations
                NativeArray<float> rot1 = new NativeArray<float>(allTransitionedRotations.GetSubArray(frame * rotationFrameLength, rotationFrameLength), Allocator.Temp);
                NativeArray<float> rot2 = new NativeArray<float>(allTransitionedRotations.GetSubArray((frame + 1) * rotationFrameLength, rotationFrameLength), Allocator.Temp);
                if (isCurrentRBFPreset.Value)
                {
                    ApplyRBFJob.ApplyRBF(rot1, 0, rotationFrameLength, pointsDimension.Value, rbfOptions.Value, weights.AsArray(), controlPoints.AsArray(), pointBones.AsArray(), pointType.Value);
                    ApplyRBFJob.ApplyRBF(rot2, 0, rotationFrameLength, pointsDimension.Value, rbfOptions.Value, weights.AsArray(), controlPoints.AsArray(), pointBones.AsArray(), pointType.Value);
                }
                // Offsets take the pose shown now with the old preset and ease the current
                // preset's result in from it.
                CalculateTransitionOffsetsJob.CalculateRotationsOffsets(rbf_rot1, rbf_rot2, rot1, rot2, bonesCount, frameDuration, rbfRotOffsets, rbfRotVelocityOffsets);

                //Process existing animation to apply the new RBF
                if (rbfRotations.Length >= endIndex)
                {
                    //Remove all frames from RBF list that are after the first frame of the pre-animation
                    rbfRotations.RemoveRange(endIndex, rbfRotations.Length - endIndex);

                    //Take all frames from transitioned rotations list that are after the first frame of the pre-animation
                    rbfRotations.AddRange(allTransitionedRotations.GetSubArray(endIndex, allTransitionedRotations.Length - endIndex));

                    //Apply RBF to animate
                    int startFrame = endIndex / rotationFrameLength;
                    int endFrame = allTransitionedRotations.Length / rotationFrameLength;
                    // The view is taken again because AddRange may reallocate the list and leave
                    // the earlier array view stale.
                    allRBFTransitionedRotations = rbfRotations.AsArray();
                    for (int i = startFrame; i < endFrame; i++)
                    {
                        if (isCurrentRBFPreset.Value)
                        {
                            ApplyRBFJob.ApplyRBF(allRBFTransitionedRotations, i, rotationFrameLength, pointsDimension.Value, rbfOptions.Value, weights.AsArray(), controlPoints.AsArray(), pointBones.AsArray(), pointType.Value);
                        }
                        CalculateTransitionJob.DoRotationFrameTransition(frameDuration, rotationDamping, rotationDampingDt, rotationEydt, bonesCount,
                            allRBFTransitionedRotations.GetSubArray(i * rotationFrameLength, rotationFrameLength), rbfRotOffsets, rbfRotVelocityOffsets);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Matches raw frames 0 and 1 against transitioned frames currentFrameIndex and
    /// currentFrameIndex + 1, writing new position and per-bone rotation offsets that replace the
    /// previous spring state.
    /// </summary>
    private void UpdateTransitionOffsets(int currentFrameIndex)
    {
        NativeArray<float> frameRawPositions = rawPositions.AsArray();
        NativeArray<float> px0 = frameRawPositions.GetSubArray(0, positionFrameLength);
        NativeArray<float> px1 = frameRawPositions.GetSubArray(positionFrameLength, positionFrameLength);

        NativeArray<float> allTransitionedPositions = transitionedPositions.AsArray();
        NativeArray<float> py0 = allTransitionedPositions.GetSubArray(currentFrameIndex * positionFrameLength, positionFrameLength);
        NativeArray<float> py1 = allTransitionedPositions.GetSubArray((currentFrameIndex + 1) * positionFrameLength, positionFrameLength);
        // Position transition is a single Vector3, matching DoPositionFrameTransition, which
        // shifts only the first three floats of a frame.
        CalculateTransitionOffsetsJob.CalculatePositionsOffset(py0, py1, px0, px1, frameDuration, out Vector3 newPositionalOffset, out Vector3 newVelocityOffset);
        positionOffsetRef.Value = newPositionalOffset;
        positionVelocityOffsetRef.Value = newVelocityOffset;


        NativeArray<float> frameRawRotations = rawRotations.AsArray();
        NativeArray<float> rot0 = frameRawRotations.GetSubArray(0, rotationFrameLength);
        NativeArray<float> rot1 = frameRawRotations.GetSubArray(rotationFrameLength, rotationFrameLength);
        NativeArray<float> allTransitionedRotations = transitionedRotations.AsArray();
        NativeArray<float> prot0 = allTransitionedRotations.GetSubArray(currentFrameIndex * rotationFrameLength, rotationFrameLength);
        NativeArray<float> prot1 = allTransitionedRotations.GetSubArray((currentFrameIndex + 1) * rotationFrameLength, rotationFrameLength);
        CalculateTransitionOffsetsJob.CalculateRotationsOffsets(prot0, prot1, rot0, rot1, bonesCount, frameDuration, rotOffsets, rotVelocityOffsets);
    }

    public void ProcessRootMotion(AnimationStream stream)
    {

    }
}

/// <summary>
/// IJob entry point for the same transition that CalculateTransitionAndRBFJob calls directly.
/// </summary>
[BurstCompile]
public struct CalculateTransitionJob : IJob
{
    public NativeReference<Vector3> offsets;
    public NativeArray<Quaternion> rotOffsets;
    public NativeReference<Vector3> velocityOffsets;
    public NativeArray<Vector3> rotVelocityOffsets;

    public float positionHalflife;
    public float rotationHalflife;

    public float dt;
    public int bonesCount;
    public int frameCount;

    public NativeList<float> positions;
    public NativeList<float> rotations;

    public void Execute()
    {
        int positionFrameLength = AnimationUtil.GetPositionsFrameLength(bonesCount);
        int trackedFrames = positions.Length / positionFrameLength;
        // Clamps frameCount to the whole frames actually in positions.
        frameCount = math.min(frameCount, trackedFrames);
        CalculateTransition(positionHalflife, rotationHalflife, dt, bonesCount, positions, rotations,
            frameCount, offsets, rotOffsets, velocityOffsets, rotVelocityOffsets);
    }

    /// <summary>
    /// Transitions frameCount frames in place, reading and writing each frame through temporary
    /// buffers; damping factors are computed once per call, and the offsets written back let the
    /// next call continue the same decay.
    /// </summary>
    public static void CalculateTransition(float positionHalflife, float rotationHalflife, float dt, int bonesCount, NativeArray<float> positions, NativeArray<float> rotations, int frameCount,
        NativeReference<Vector3> positionOffset, NativeArray<Quaternion> rotationOffsets, NativeReference<Vector3> positionVelocityOffset, NativeArray<Vector3> rotationVelocityOffsets)
    {
        int positionFrameLength = AnimationUtil.GetPositionsFrameLength(bonesCount);
        int rotationFrameLength = AnimationUtil.GetRotationsFrameLength(bonesCount);

        NativeArray<float> framePositions = new NativeArray<float>(positionFrameLength, Allocator.Temp, NativeArrayOptions.UninitializedMemory);
        NativeArray<float> frameRotations = new NativeArray<float>(rotationFrameLength, Allocator.Temp, NativeArrayOptions.UninitializedMemory);

        float posDamping = AnimationUtil.HalflifeToDamping(positionHalflife);
        float posDampingDt = posDamping * dt;
        float posEydt = AnimationUtil.FastNegexp(posDampingDt);

        float rotDamping = AnimationUtil.HalflifeToDamping(rotationHalflife);
        float rotDampingDt = rotDamping * dt;
        float rotEydt = AnimationUtil.FastNegexp(rotDampingDt);

        for (int i = 0; i < frameCount; i++)
        {
            AnimationUtil.ReadFrame(i * positionFrameLength, positionFrameLength, positions, framePositions);
            int startPosIndex = i * positionFrameLength;
            DoPositionFrameTransition(dt, posDamping, posDampingDt, posEydt, framePositions, positionOffset, positionVelocityOffset);
            AnimationUtil.WriteFrame(startPosIndex, positionFrameLength, positions, framePositions);

            AnimationUtil.ReadFrame(i * rotationFrameLength, rotationFrameLength, rotations, frameRotations);
            int startRotIndex = i * rotationFrameLength;
            DoRotationFrameTransition(dt, rotDamping, rotDampingDt, rotEydt, bonesCount, frameRotations, rotationOffsets, rotationVelocityOffsets);
            AnimationUtil.WriteFrame(startRotIndex, rotationFrameLength, rotations, frameRotations);
        }
    }

    /// <summary>
    /// Only elements 0 to 2 of a position frame receive the offset.
    /// </summary>
    public static void DoPositionFrameTransition(float dt, float posDamping, float posDampingDt, float posEydt,
        NativeArray<float> framePositions, NativeReference<Vector3> offsets, NativeReference<Vector3> velocityOffsets)
    {
        Vector3 off = offsets.Value;
        Vector3 velOff = velocityOffsets.Value;
        DecaySpringDamp(off, velOff, posDamping, posDampingDt, posEydt, dt, out off, out velOff);
        framePositions[0] += off.x;
        framePositions[1] += off.y;
        framePositions[2] += off.z;
        offsets.Value = off;
        velocityOffsets.Value = velOff;
    }

    /// <summary>
    /// Each bone's offset is decayed, then left-multiplied onto that bone's rotation, and the
    /// decayed state is stored back for the next frame.
    /// </summary>
    public static void DoRotationFrameTransition(float dt, float rotDamping, float rotDampingDt, float rotEydt, int bonesCount,
        NativeArray<float> frameRotations, NativeArray<Quaternion> rotOffsets, NativeArray<Vector3> rotVelocityOffsets)
    {
        for (int i = 0; i < bonesCount; i++)
        {
            Quaternion off = rotOffsets[i];
            Vector3 velOff = rotVelocityOffsets[i];
            SimpleSpringDamp(off, velOff, rotDamping, rotDampingDt, rotEydt, dt, out off, out velOff);
            Quaternion rot = AnimationUtil.ReadRotation(frameRotations, i);
            rot = off * rot;
            AnimationUtil.WriteRotation(frameRotations, i, rot);
            rotOffsets[i] = off;
            rotVelocityOffsets[i] = velOff;
        }
    }

    public static void SimpleSpringDamp(Quaternion quat, Vector3 vel, float damping, float dampingDt, float eydt, float dt, out Quaternion newQuat, out Vector3 newVel)
    {
        quat.ToAngleAxis(out float angle, out Vector3 axis);

        // A near-zero axis is treated as no rotation: the offset snaps to identity and its
        // velocity is dropped too.
        if (axis.magnitude < 0.000001f)
        {
            newQuat = Quaternion.identity;
            newVel = Vector3.zero;
            return;
        }

        // ToAngleAxis returns degrees, so the offset becomes a scaled-axis vector in radians that
        // the same decay formula as positions can act on.
        Vector3 angVel = axis * angle * Mathf.Deg2Rad;
        Vector3 j1 = vel + angVel * damping;
        Vector3 ang = eydt * (angVel + j1 * dt);
        float angMag = ang.magnitude;

        if (angMag < 0.00000001f)
        {
            newQuat = Quaternion.identity;
        }
        else
        {
            Vector3 norm = ang / angMag;
            newQuat = Quaternion.AngleAxis(angMag * Mathf.Rad2Deg, norm);
        }

        newVel = eydt * (vel - j1 * dampingDt);
    }

    /// <summary>
    /// Example: pos 1, vel 0, damping 27.73, dt 1/30 and eydt 0.397 give j1 = 27.73, newPos of
    /// about 0.397 * 1.924 = 0.764 and newVel of about -10.17.
    /// </summary>
    public static void DecaySpringDamp(Vector3 pos, Vector3 vel, float damping, float dampingDt, float eydt, float dt, out Vector3 newPos, out Vector3 newVel)
    {
        Vector3 j1 = vel + pos * damping;
        newPos = eydt * (pos + j1 * dt);
        newVel = eydt * (vel - j1 * dampingDt);
    }
}
