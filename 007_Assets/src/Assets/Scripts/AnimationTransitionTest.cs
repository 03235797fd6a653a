/*
 * Builds three demo characters and gives each a different transition from one BVH clip to another,
 * so the variants can be compared side by side. On the first Update with both assets set, the
 * character is cloned twice and every copy is initialised. PrepareBuffers then parses both clips
 * into flat float buffers and builds one AnimationBuffers per variant: Variant1 cross-fades the
 * overlap, Variant2 carries the pose and velocity gap into clip2 and decays it with critically
 * damped springs, and Variant3 shrinks the pose gap by a fixed fraction per frame. After that,
 * Update appends each character's buffer to its job whenever its position list is empty.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using Unity.Mathematics;
using UnityEngine;

public class AnimationTransitionTest : MonoBehaviour
{
    public TextAsset bvhAsset1;
    public TextAsset bvhAsset2;
    public CharacterData characterData;
    /// <summary>
    /// Set on the first Update with both assets assigned, so setup and buffer building run only
    /// once. Later changes to the sliders below therefore do not change buffers that are already
    /// built.
    /// </summary>
    private bool inited;
    /// <summary>
    /// Index-aligned with animationBuffersList: entry 0 is the scene character, and entries 1 and 2
    /// are its clones.
    /// </summary>
    private List<CharacterData> characterDatas;
    [Range(0, 1f)]
    public float halfLife = 0.1f;
    [Range(0, 1f)]
    public float halfLifeRotations = 0.1f;
    [Range(1, 25)]
    public float rotationDecay = 16;
    /// <summary>
    /// One buffer per character, in Variant1, Variant2, Variant3 order.
    /// </summary>
    private List<AnimationBuffers> animationBuffersList;

    public void Update()
    {
        if(bvhAsset1==null||bvhAsset2==null) return;
        if (!inited)
        {
            inited = true;
            characterDatas = new List<CharacterData>();
            characterDatas.Add(characterData);
            for (int i = 1; i <= 2; i++)
            {
                // Clones are placed one and two units along the character's right axis so the
                // three results do not overlap.
                var g = Instantiate(characterData.gameObject);
                characterDatas.Add(g.GetComponent<CharacterData>());
                g.transform.position += i * g.transform.right;
            }

            foreach (var cData in characterDatas)
            {
                cData.animationData.idleBakedAnimation = null;
                AICharacterController.InitAnimation(cData, Camera.main, true);
            }

            PrepareBuffers();
        }

        for (var index = 0; index < characterDatas.Count; index++)
        {
            var character = characterDatas[index];
            // Whenever a character's job position list is empty, the matching variant's whole
            // buffer is added again. The counts passed are float counts, not frame counts.
            if (character.animationData.aiJobData.jobPositions.Length <= 0)
            {
                var buf = animationBuffersList[index];
                character.animationData.aiJobData.AddFrames(buf.positions, buf.positions.Length, buf.rotations
                    , buf.rotations.Length);
            }

            AICharacterController.UpdatePlayableGraph(character);
        }
    }

    public void PrepareBuffers()
    {
        animationBuffersList = new List<AnimationBuffers>();
        var bvhAnimation = new BvhAnimation(bvhAsset1.text);
        var bvhAnimation2 = new BvhAnimation(bvhAsset2.text);
        // Both clips are resampled at CharacterAnimationData.FPS against the binding-pose
        // skeleton. The variants read positions in frames of GetPositionsFrameLength floats and
        // rotations as four floats (x, y, z, w) per bone.
        bvhAnimation.AdjustPositionsAndWriteToBuffer(CharacterAnimationData.FPS
            , characterData.animationData.bonesMapping.bindingPose.skeletonDef
            , characterData.animationData.bonesMapping.bindingPose.bones, out var positions1, out var rotations1);
        bvhAnimation2.AdjustPositionsAndWriteToBuffer(CharacterAnimationData.FPS
            , characterData.animationData.bonesMapping.bindingPose.skeletonDef
            , characterData.animationData.bonesMapping.bindingPose.bones, out var positions2, out var rotations2);
        var bonesCount = characterData.animationData.BonesCount;
        animationBuffersList.Clear();
        // Variant1 blends over half a second plus one frame. At 30 FPS, for example,
        // (int)(0.5*30)+1 = 16 frames.
        animationBuffersList.Add(Variant1(((int)(0.5f * CharacterAnimationData.FPS)) + 1, bonesCount, positions1,
            rotations1, positions2, rotations2));
        animationBuffersList.Add(Variant2(bonesCount, positions1, rotations1, positions2, rotations2));
        animationBuffersList.Add(Variant3(bonesCount, positions1, rotations1, positions2, rotations2));
    }

    /// <summary>
    /// Appends up to the last five seconds of clip1 unchanged, then clip2 from its second frame on,
    /// with a per-bone offset that shrinks by a fixed fraction each frame. The position offset is
    /// clip1's last frame minus clip2's first frame. The rotation offset is inverse(clip2 frame 1)
    /// * clip1's last frame, applied on the right. Clip2 needs at least two frames, and the
    /// position frame count also indexes the rotations.
    /// </summary>
    private AnimationBuffers Variant3(int bonesCount, float[] positions1, float[] rotations1, float[] positions2,
        float[] rotations2)
    {
        // The guard bone * 3 < positionFrameLen further down means that only bones inside this
        // length receive positions. Other bones get rotations only.
        var positionFrameLen = AnimationUtil.GetPositionsFrameLength(bonesCount);
        var rotationsFrameLen = bonesCount * 4;

        var positionFramesCount1 = positions1.Length / positionFrameLen;
        var positionFramesCount2 = positions2.Length / positionFrameLen;

        // Keeps at most five seconds of each clip. The offset below is the number of leading clip1
        // frames that are dropped.
        var framesToReturn1 = math.min(positionFramesCount1, 5 * CharacterAnimationData.FPS);
        var framesToReturn2 = math.min(positionFramesCount2, 5 * CharacterAnimationData.FPS);
        List<float> positionsToReturn = new List<float>();
        List<float> rotationsToReturn = new List<float>();
        int offset = (positionFramesCount1 - framesToReturn1);
        
        // Copies clip1 from the first kept frame to its end. The rotation copy reuses the same
        // frame offset, so rotations must hold the same number of frames as positions.
        for (int i = (offset) * positionFrameLen; i < positions1.Length; i++)
        {
            positionsToReturn.Add(positions1[i]);
        }

        for (int i = (offset) * rotationsFrameLen; i < rotations1.Length; i++)
        {
            rotationsToReturn.Add(rotations1[i]);
        }

        int fps = (int)CharacterAnimationData.FPS;
        float dt = 1f / fps;


        Vector3[] velocities = new Vector3[bonesCount];
        Quaternion[] angularVelocities = new Quaternion[bonesCount];

        var frame1Pos = new float[positionFrameLen]; //frame from source1
        var frame2Pos = new float[positionFrameLen]; //frame from source2
        GetFrame(positionFramesCount1 - 1, positions1, positionFrameLen, frame1Pos);
        GetFrame(0, positions2, positionFrameLen, frame2Pos);

        // Stores, per bone, clip1's last position minus clip2's first. Adding this to clip2's
        // first frame would reproduce clip1's end pose.
        for (int bone = 0; bone < positionFrameLen / 3; bone++)
        {
            //write velocities
            var posIndex = bone * 3;
            Vector3 position1 = new Vector3(frame1Pos[posIndex], frame1Pos[posIndex + 1], frame1Pos[posIndex + 2]);
            Vector3 position2 = new Vector3(frame2Pos[posIndex], frame2Pos[posIndex + 1], frame2Pos[posIndex + 2]);
            velocities[bone] = position1 - position2;
        }

        var frame1Rot = new float[rotationsFrameLen]; //frame from source1
        var frame2Rot = new float[rotationsFrameLen]; //frame from source2
        GetFrame(positionFramesCount1 - 1, rotations1, rotationsFrameLen, frame1Rot);
        GetFrame(1, rotations2, rotationsFrameLen, frame2Rot); //second frame because it contains angular velocity
        for (int bone = 0; bone < bonesCount; bone++)
        {
            var rotationIndex = bone * 4;
            Quaternion quat1 = new Quaternion(frame1Rot[rotationIndex], frame1Rot[rotationIndex + 1],
                frame1Rot[rotationIndex + 2], frame1Rot[rotationIndex + 3]);

            Quaternion quat2 = new Quaternion(frame2Rot[rotationIndex], frame2Rot[rotationIndex + 1],
                frame2Rot[rotationIndex + 2], frame2Rot[rotationIndex + 3]);


            // Multiplying clip2's frame-1 rotation by this on the right gives clip1's last
            // rotation: quat2 * (quat2⁻¹ * quat1) = quat1.
            angularVelocities[bone] = Quaternion.Inverse(quat2) * quat1;
        }

        // Starts at clip2's frame 1, so frame 0 is never written. Each step decays the offset
        // before applying it, so the first written frame already carries only part of the gap.
        for (int i = 1; i < framesToReturn2; i++)
        {
            // This is the fraction removed per frame. With rotationDecay 16 and dt 1/30, 1 -
            // exp(-0.533) ≈ 0.41, so about 59% of the offset survives each frame.
            float halflife = 1 - math.exp(-rotationDecay * dt);
            GetFrame(i, positions2, positionFrameLen, frame2Pos);
            GetFrame(i, rotations2, rotationsFrameLen, frame2Rot);
            for (int bone = 0; bone < bonesCount; bone++)
            {
                var posIndex = bone * 3;
                if (posIndex < positionFrameLen)
                {
                    //position
                    Vector3 position2 = new Vector3(frame2Pos[posIndex], frame2Pos[posIndex + 1],
                        frame2Pos[posIndex + 2]);

                    var velocity = velocities[bone]; //velocity
                    velocity = Vector3.Lerp(velocity, Vector3.zero, halflife);
                    velocities[bone] = velocity;
                    position2 += velocity;

                    positionsToReturn.Add(position2.x);
                    positionsToReturn.Add(position2.y);
                    positionsToReturn.Add(position2.z);
                }

                var rotationIndex = bone * 4;
                //rotation
                Quaternion quat2 = new Quaternion(frame2Rot[rotationIndex], frame2Rot[rotationIndex + 1],
                    frame2Rot[rotationIndex + 2], frame2Rot[rotationIndex + 3]);

                var angularVelocity = angularVelocities[bone]; //angular velocity
                angularVelocity = Quaternion.Slerp(angularVelocity, Quaternion.identity, halflife);

                angularVelocities[bone] = angularVelocity;
                // Post-multiplying applies the offset in the bone's local frame, the same side on
                // which it was measured above.
                quat2 *= angularVelocity;

                rotationsToReturn.Add(quat2.x);
                rotationsToReturn.Add(quat2.y);
                rotationsToReturn.Add(quat2.z);
                rotationsToReturn.Add(quat2.w);
            }
        }

        return new AnimationBuffers() { positions = positionsToReturn.ToArray(), rotations = rotationsToReturn.ToArray() };
    }

    /// <summary>
    /// Appends up to the last five seconds of clip1, then clip2 from frame 1 with a per-bone offset
    /// that starts as the gap between clip1's last frame and clip2's frame 1 and decays to zero
    /// through a critically damped spring. The spring's starting velocity is clip1's end velocity
    /// minus clip2's start velocity, so the motion rate carries across the cut. Both clips need at
    /// least two frames for the finite differences.
    /// </summary>
    private AnimationBuffers Variant2(int bonesCount, float[] positions1, float[] rotations1, float[] positions2,
        float[] rotations2
    )
    {
        var positionFrameLen = AnimationUtil.GetPositionsFrameLength(bonesCount);
        var rotationsFrameLen = bonesCount * 4;

        var positionFramesCount1 = positions1.Length / positionFrameLen;
        var positionFramesCount2 = positions2.Length / positionFrameLen;

        var framesToReturn1 = math.min(positionFramesCount1, 5 * CharacterAnimationData.FPS);
        var framesToReturn2 = math.min(positionFramesCount2, 5 * CharacterAnimationData.FPS);
        List<float> positionsToReturn = new List<float>();
        List<float> rotationsToReturn = new List<float>();
        int offset = (positionFramesCount1 - framesToReturn1);
        
        for (int i = (offset) * positionFrameLen; i < positions1.Length; i++)
        {
            positionsToReturn.Add(positions1[i]);
        }

        for (int i = (offset) * rotationsFrameLen; i < rotations1.Length; i++)
        {
            rotationsToReturn.Add(rotations1[i]);
        }

        int fps = (int)CharacterAnimationData.FPS;
        float dt = 1f / fps;


        Vector3[] velocities = new Vector3[bonesCount];
        Vector3[] angularVelocities = new Vector3[bonesCount];
        Vector3[] offs = new Vector3[bonesCount];
        Quaternion[] offqs = new Quaternion[bonesCount];

        var frame1_1 = new float[positionFrameLen]; //frame from source1
        var frame2_1 = new float[positionFrameLen]; //frame from source1
        var frame1_2 = new float[positionFrameLen]; //frame from source2
        var frame2_2 = new float[positionFrameLen]; //frame from source2
        GetFrame(positionFramesCount1 - 1, positions1, positionFrameLen, frame1_1);
        GetFrame(positionFramesCount1 - 2, positions1, positionFrameLen, frame2_1);
        GetFrame(1, positions2, positionFrameLen, frame1_2);
        GetFrame(0, positions2, positionFrameLen, frame2_2);
        for (int bone = 0; bone < positionFrameLen / 3; bone++)
        {
            var posIndex = bone * 3;
            Vector3 position1_1 = new Vector3(frame1_1[posIndex], frame1_1[posIndex + 1], frame1_1[posIndex + 2]);
            Vector3 position2_1 = new Vector3(frame2_1[posIndex], frame2_1[posIndex + 1], frame2_1[posIndex + 2]);
            // Finite-difference velocity over one frame, in units per second. For example, a move
            // of 0.02 at dt 1/30 gives 0.6.
            Vector3 velocity1 = (position1_1 - position2_1) / dt; //velocity of source1

            Vector3 position1_2 = new Vector3(frame1_2[posIndex], frame1_2[posIndex + 1], frame1_2[posIndex + 2]);
            Vector3 position2_2 = new Vector3(frame2_2[posIndex], frame2_2[posIndex + 1], frame2_2[posIndex + 2]);
            Vector3 velocity2 = (position1_2 - position2_2) / dt; //velocity of source2

            // Spring state per bone: the velocity holds the rate mismatch, and offs holds the
            // position gap measured against clip2's frame 1, which is the first frame written
            // below.
            velocities[bone] = velocity1 - velocity2;
            offs[bone] = position1_1 - position1_2;
        }

        var frame1_1Rot = new float[rotationsFrameLen]; //frame from source1
        var frame2_1Rot = new float[rotationsFrameLen]; //frame from source1
        var frame1_2Rot = new float[rotationsFrameLen]; //frame from source2
        var frame2_2Rot = new float[rotationsFrameLen]; //frame from source2
        GetFrame(positionFramesCount1 - 1, rotations1, rotationsFrameLen, frame1_1Rot);
        GetFrame(positionFramesCount1 - 2, rotations1, rotationsFrameLen, frame2_1Rot);
        GetFrame(1, rotations2, rotationsFrameLen, frame1_2Rot);
        GetFrame(0, rotations2, rotationsFrameLen, frame2_2Rot);
        for (int bone = 0; bone < bonesCount; bone++)
        {
            var rotationIndex = bone * 4;
            Quaternion rot1_1 = new Quaternion(frame1_1Rot[rotationIndex], frame1_1Rot[rotationIndex + 1],
                frame1_1Rot[rotationIndex + 2], frame1_1Rot[rotationIndex + 3]);
            Quaternion rot2_1 = new Quaternion(frame2_1Rot[rotationIndex], frame2_1Rot[rotationIndex + 1],
                frame2_1Rot[rotationIndex + 2], frame2_1Rot[rotationIndex + 3]);
            // Delta rotation from clip1's second-to-last frame to its last frame, in the earlier
            // frame's local space, turned into a rate in radians per second.
            Quaternion angularVelocity = Quaternion.Inverse(rot2_1) * rot1_1;
            Vector3 angularVel1 = ExtractAngularVelocity(angularVelocity, dt);

            Quaternion rot1_2 = new Quaternion(frame1_2Rot[rotationIndex], frame1_2Rot[rotationIndex + 1],
                frame1_2Rot[rotationIndex + 2], frame1_2Rot[rotationIndex + 3]);
            Quaternion rot2_2 = new Quaternion(frame2_2Rot[rotationIndex], frame2_2Rot[rotationIndex + 1],
                frame2_2Rot[rotationIndex + 2], frame2_2Rot[rotationIndex + 3]);
            angularVelocity = Quaternion.Inverse(rot2_2) * rot1_2;
            Vector3 angularVel2 = ExtractAngularVelocity(angularVelocity, dt); //angular velocity of source 2

            angularVelocities[bone] = angularVel1 - angularVel2;

            // Chosen so that rot1_2 * offq equals clip1's last rotation.
            offqs[bone] = Quaternion.Inverse(rot1_2) * rot1_1;
        }


        // The frame2_2 buffers are reused from here on as scratch space for clip2's frame i.
        for (int i = 1; i < framesToReturn2; i++)
        {
            GetFrame(i, positions2, positionFrameLen, frame2_2);
            GetFrame(i, rotations2, rotationsFrameLen, frame2_2Rot);
            for (int bone = 0; bone < bonesCount; bone++)
            {
                var positionIndex = bone * 3;
                if (positionIndex < positionFrameLen)
                {
                    //position
                    Vector3 position2_2 = new Vector3(frame2_2[positionIndex], frame2_2[positionIndex + 1],
                        frame2_2[positionIndex + 2]);


                    var off = offs[bone];
                    var velocity = velocities[bone]; //velocity

                    // Advances the spring by one frame before the offset is added, so output frame
                    // 1 already holds a slightly decayed gap.
                    DecaySpringDamperExact(off, velocity, halfLife, dt, out off, out velocity);

                    offs[bone] = off;
                    velocities[bone] = velocity;

                    position2_2 += off;

                    positionsToReturn.Add(position2_2.x);
                    positionsToReturn.Add(position2_2.y);
                    positionsToReturn.Add(position2_2.z);
                }

                var rotationIndex = bone * 4;
                //rotation
                Quaternion rot2_2 = new Quaternion(frame2_2Rot[rotationIndex], frame2_2Rot[rotationIndex + 1],
                    frame2_2Rot[rotationIndex + 2], frame2_2Rot[rotationIndex + 3]);


                var offq = offqs[bone];
                var angularVelocity = angularVelocities[bone]; //angular velocity

                // The rotation offset decays on its own half-life, separate from the positions.
                SimpleSpringDamperExactQuat2(offq, angularVelocity, halfLifeRotations, dt, out offq,
                    out angularVelocity);

                offqs[bone] = offq;
                angularVelocities[bone] = angularVelocity;

                rot2_2 *= offq;

                rotationsToReturn.Add(rot2_2.x);
                rotationsToReturn.Add(rot2_2.y);
                rotationsToReturn.Add(rot2_2.z);
                rotationsToReturn.Add(rot2_2.w);
            }
        }

        return new AnimationBuffers() { positions = positionsToReturn.ToArray(), rotations = rotationsToReturn.ToArray() };
    }

    /// <summary>
    /// Applies the same exact critically damped decay as DecaySpringDamperExact to a rotation
    /// written as a scaled axis. The quaternion becomes axis times angle in radians, decays toward
    /// zero, and is turned back into a quaternion from its length and direction. The velocity is in
    /// radians per second.
    /// </summary>
    void SimpleSpringDamperExactQuat2(Quaternion quat, Vector3 vel, float halflife, float dt, out Quaternion newQuat,
        out Vector3 newVel)
    {
        float y = HalflifeToDamping(halflife) / 2.0f;

        float angle;
        Vector3 axis;

        quat.ToAngleAxis(out angle, out axis);

        axis = axis * (angle * Mathf.Deg2Rad);

        Vector3 j0 = vel + axis * y;
        float eydt = FastNegexp(y * dt);

        Vector3 axisResult = eydt * (axis + j0 * dt);

        newQuat = Quaternion.AngleAxis(axisResult.magnitude * Mathf.Rad2Deg, axisResult.normalized);
        newVel = eydt * (vel - j0 * (y * dt));
    }

    /// <summary>
    /// Exact one-frame step of a critically damped spring pulling x to zero: x(t) = e^(-y t)(x0 +
    /// j1 t) and v(t) = e^(-y t)(v0 - j1 y t), where j1 = v0 + x0 y and y is half the damping. One
    /// call per frame advances the state by exactly dt, apart from the FastNegexp approximation.
    /// </summary>
    void DecaySpringDamperExact(Vector3 x, Vector3 v, float halflife, float dt, out Vector3 newPos, out Vector3 newVel)
    {
        float y = HalflifeToDamping(halflife) / 2.0f;
        Vector3 j1 = v + x * y;
        float eydt = FastNegexp(y * dt);
        newPos = eydt * (x + j1 * dt);
        newVel = eydt * (v - j1 * (y * dt));
    }

    /// <summary>
    /// Rational approximation of e^(-x) for x ≥ 0. For x = 1 it gives 1/2.715 ≈ 0.368, against e^-1
    /// ≈ 0.3679.
    /// </summary>
    float FastNegexp(float x)
    {
        return 1.0f / (1.0f + x + 0.48f * x * x + 0.235f * x * x * x);
    }

    /// <summary>
    /// Turns a half-life into a damping of 4 ln 2 / halflife, which callers halve to y = 2 ln 2 /
    /// halflife. For halflife 0.1, y ≈ 13.86, and at dt 1/30 the step factor is FastNegexp(0.462) ≈
    /// 0.63.
    /// </summary>
    private float HalflifeToDamping(float halflife, float eps = 1e-5f)
    {
        return (4.0f * 0.69314718056f) / (halflife + eps);
    }

    /// <summary>
    /// Converts a one-frame delta rotation into angular velocity in radians per second. A deltaTime
    /// of about zero yields zero.
    /// </summary>
    private Vector3 ExtractAngularVelocity(Quaternion deltaRotation, float deltaTime)
    {
        if (Mathf.Approximately(deltaTime, 0f))
        {
            return Vector3.zero;
        }

        // Get the angle and axis of the rotation
        deltaRotation.ToAngleAxis(out float angle, out Vector3 axis);

        // Adjust the angle to be within -180 to 180 degrees
        if (angle > 180f)
        {
            // ToAngleAxis reports 0 to 360 degrees, so 350 becomes -10, the shorter way round. At
            // dt 1/30 that gives about -5.24 rad/s about the axis.
            angle -= 360f;
        }

        // Calculate angular velocity (axis * angle in radians / time)
        return axis * Mathf.Deg2Rad * angle / deltaTime;
    }

    /// <summary>
    ///     Blending two animations on the last transition and first transitionFramesCount frames of animation2
    /// </summary>
    [NotNull]
    private AnimationBuffers Variant1(int transitionFramesCount, int bonesCount, float[] positions1, float[] rotations1,
        float[] positions2, float[] rotations2
    )
    {
        var positionFrameLen = AnimationUtil.GetPositionsFrameLength(bonesCount);
        var rotationsFrameLen = bonesCount * 4;
        float[] frame1Pos = new float[positionFrameLen]; //frame from source1
        float[] frame2Pos = new float[positionFrameLen]; //frame from source2
        float[] frame1Rot = new float[rotationsFrameLen]; //frame from source1
        float[] frame2Rot = new float[rotationsFrameLen]; //frame from source2

        List<float> positionsToReturn = new List<float>();
        List<float> rotationsToReturn = new List<float>();

        var positionFramesCount1 = positions1.Length / positionFrameLen;
        var positionFramesCount2 = positions2.Length / positionFrameLen;
        // Keeps up to the blend length plus five seconds of clip1, and up to the blend length plus
        // three seconds of clip2.
        var framesToReturn1 = math.min(positionFramesCount1,
            transitionFramesCount + 5 * CharacterAnimationData.FPS);
        var framesToReturn2 = math.min(positionFramesCount2,
            transitionFramesCount + 3 * CharacterAnimationData.FPS);
        int offset = (positionFramesCount1 - framesToReturn1);
        for (int i = (offset) * positionFrameLen; i < positions1.Length; i++)
        {
            positionsToReturn.Add(positions1[i]);
        }

        for (int i = (offset) * rotationsFrameLen; i < rotations1.Length; i++)
        {
            rotationsToReturn.Add(rotations1[i]);
        }

        var framesWithPositionsTotal = positionsToReturn.Count / positionFrameLen;
        // The blend window N cannot exceed the kept part of clip1 or the length of clip2.
        var transitionFramesCountClamped = math.min(framesWithPositionsTotal,
            math.min(positionFramesCount2, transitionFramesCount));

        // Overwrites the last N kept clip1 frames in place with a blend toward clip2's first N
        // frames. The weight runs 0, 1/N, …, (N-1)/N, so the first blended frame is pure clip1 and
        // clip2 never reaches full weight inside the window.
        for (int i = 0; i < transitionFramesCountClamped; i++)
        {
            var currentFrameToReturnIndex = framesWithPositionsTotal - transitionFramesCountClamped + i;
            GetFrame(currentFrameToReturnIndex, positionsToReturn, positionFrameLen, frame1Pos);
            GetFrame(i, positions2, positionFrameLen, frame2Pos);

            var weight = (1.0f * i) / transitionFramesCountClamped;
            BlendFramePos(frame1Pos, frame2Pos, weight);
            WriteFrame(currentFrameToReturnIndex, positionFrameLen, positionsToReturn, frame1Pos);
        }

        // Appends the rest of clip2 after the frames already used by the blend, so none is
        // duplicated. The output holds framesToReturn1 + framesToReturn2 - N frames; with N 16,
        // 166 kept frames of clip1 and 106 of clip2, that is 256.
        for (int i = transitionFramesCountClamped * positionFrameLen; i < framesToReturn2 * positionFrameLen; i++)
        {
            positionsToReturn.Add(positions2[i]);
        }

        //copy + weighted 
        var framesWithRotatinsTotal = rotationsToReturn.Count / rotationsFrameLen;
        // The rotation window is placed from the rotation buffer's own frame count, so it lines up
        // with the position window only when both buffers hold equal frame counts.
        for (int i = 0; i < transitionFramesCountClamped; i++)
        {
            var currentFrameToReturnIndex = framesWithRotatinsTotal - transitionFramesCountClamped + i;
            GetFrame(currentFrameToReturnIndex, rotationsToReturn, rotationsFrameLen, frame1Rot);
            GetFrame(i, rotations2, rotationsFrameLen, frame2Rot);
            var weight = (1.0f * i) / transitionFramesCountClamped;
            BlendFrame(frame1Rot, frame2Rot, weight);
            WriteFrame(currentFrameToReturnIndex, rotationsFrameLen, rotationsToReturn, frame1Rot);
        }

        for (int i = transitionFramesCountClamped * rotationsFrameLen; i < framesToReturn2 * rotationsFrameLen; i++)
        {
            rotationsToReturn.Add(rotations2[i]);
        }


        return new AnimationBuffers() { positions = positionsToReturn.ToArray(), rotations = rotationsToReturn.ToArray() };
    }

    /// <summary>
    /// Copies frame frameIndex, the frameLen floats starting at frameIndex * frameLen, into result,
    /// which must hold at least frameLen floats.
    /// </summary>
    private void GetFrame(int frameIndex, float[] source, int frameLen, float[] result)
    {
        var startingIndex = frameIndex * frameLen;
        for (int i = 0; i < frameLen; i++)
        {
            result[i] = source[startingIndex + i];
        }
    }

    /// <summary>
    /// List overload, used to read frames back out of the output that is being built.
    /// </summary>
    private void GetFrame(int frameIndex, List<float> source, int frameLen, float[] result)
    {
        var startingIndex = frameIndex * frameLen;
        for (int i = 0; i < frameLen; i++)
        {
            result[i] = source[startingIndex + i];
        }
    }

    /// <summary>
    /// Overwrites one frame of target in place, so that frame must already exist in the list.
    /// </summary>
    private void WriteFrame(int frameIndex, int frameLen, List<float> target, float[] frame)
    {
        var startingIndex = frameIndex * frameLen;
        for (int i = 0; i < frameLen; i++)
        {
            target[startingIndex + i] = frame[i];
        }
    }

    /// <summary>
    /// Blends in place into frame1, four floats per bone, using Quaternion.Lerp. Lerp interpolates
    /// linearly and then normalizes, rather than interpolating spherically.
    /// </summary>
    private void BlendFrame(float[] frame1, float[] frame2, float w)
    {
        for (int i = 0; i < frame1.Length; i += 4)
        {
            var quat1 = new Quaternion(frame1[i], frame1[i + 1], frame1[i + 2], frame1[i + 3]);
            var quat2 = new Quaternion(frame2[i], frame2[i + 1], frame2[i + 2], frame2[i + 3]);

            var slerp = Quaternion.Lerp(quat1, quat2, w);
            
            frame1[i] = slerp.x;
            frame1[i + 1] = slerp.y;
            frame1[i + 2] = slerp.z;
            frame1[i + 3] = slerp.w;
        }
    }

    /// <summary>
    /// Per-float linear blend written into frame1: a w of 0 keeps frame1, and a w of 1 gives
    /// frame2.
    /// </summary>
    private void BlendFramePos(float[] frame1, float[] frame2, float w)
    {
        for (int i = 0; i < frame1.Length; i++)
        {
            frame1[i] = math.lerp(frame1[i], frame2[i], w);
        }
    }
}
