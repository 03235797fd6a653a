/*
 * Grounds a character's feet each animation frame by reading a source pose from a flat rotation
 * buffer, predicting where each leg's ball lands, and bending the legs to put it there.
 * ProcessAnimation first builds every leg's ankle target and foot rotation, then lowers the pelvis
 * once for all legs, then runs a two-bone solve and optional heel and toe grounding per leg.
 * legStates and pelvisDrop carry data between frames, so the same containers must be passed to
 * each run.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Animations;

[BurstCompile]
public struct FootIKAnimationJob : IAnimationJob
{
    /// <summary>
    /// One entry per leg; its index also selects the slot in legStates, ankleTargets, footRotations
    /// and the debug arrays.
    /// </summary>
    [ReadOnly] public NativeArray<FootIKLegData> legs;

    [ReadOnly] public NativeReference<float> floorY;
    [ReadOnly] public NativeReference<float> weight;

    /// <summary>
    /// The early exit replaces every entry with a default state, so the next active frame starts
    /// with no previous ball and zero ground speed.
    /// </summary>
    public NativeArray<FootIKLegState> legStates;
    public NativeArray<float3> ankleTargets;
    public NativeArray<quaternion> footRotations;
    public NativeReference<float> pelvisDrop;

    public TransformStreamHandle charPelvis;
    public bool hasPelvis;

    [ReadOnly] public NativeReference<FootIKParams> parameters;

    [ReadOnly] public NativeArray<float> frameRotations;
    [ReadOnly] public NativeReference<UnityEngine.Vector3> framePosition;
    public float3 sourceRootPosition;
    public quaternion sourceRootRotation;

    public NativeArray<float3> debugAnimated;
    public NativeArray<float3> debugCurrent;
    public NativeArray<float3> debugTarget;

    // Root motion is not used; the solved ankle targets are absolute.
    public void ProcessRootMotion(AnimationStream stream) { }

    public void ProcessAnimation(AnimationStream stream)
    {
        FootIKParams p = parameters.Value;
        float h = floorY.Value;
        float w = weight.Value;

        // Fewer than four floats, or an all-zero first four, means there is no source frame; then,
        // or at near-zero weight, no bones are written.
        bool hasMotion =
            frameRotations.Length >= 4 &&
            math.lengthsq(RawRoot()) > 1e-8f;

        if (w <= 1e-5f || !hasMotion)
        {
            for (int i = 0; i < legs.Length; i++)
            {
                FootIKLegData leg = legs[i];
                float3 ball = leg.charBall.GetPosition(stream);

                debugAnimated[i] = ball;
                debugCurrent[i] = ball;
                debugTarget[i] = ball;

                legStates[i] = new FootIKLegState();
            }

            pelvisDrop.Value = 0f;
            return;
        }

        float dt = stream.deltaTime;

        // The basis-changed frame position is rotated by sourceRootRotation and offset by
        // sourceRootPosition; each leg's relative ball position is then added to this root point.
        AnimationUtil.ChangeBasisX(framePosition.Value, out Vector3 rootPositionDelta);

        float3 rootPosition = sourceRootPosition + math.mul(sourceRootRotation, (float3)rootPositionDelta);

        for (int i = 0; i < legs.Length; i++)
        {
            FootIKLegData leg = legs[i];
            quaternion sourceFacing = math.mul(sourceRootRotation, BufferRot(leg.pelvisIndex));

            float3 obtebexBall = FootIKMath.BallRel(
                sourceFacing,
                BufferRot(leg.thighIndex),
                BufferRot(leg.calfIndex),
                BufferRot(leg.footIndex),
                leg.obtebexThighOffset,
                leg.obtebexCalfOffset,
                leg.obtebexFootOffset,
                leg.obtebexBallOffset
            );

            float3 sourceBall = rootPosition + obtebexBall;
            float contactHeight = sourceBall.y;
            float desiredHeight = FootIKMath.DesiredHeight(in leg, in p, h, contactHeight);

            float3 currentBall = leg.charBall.GetPosition(stream);
            float3 currentFoot = leg.charFoot.GetPosition(stream);
            quaternion faceNow = leg.charFoot.GetRotation(stream);

            UpdateLegState(i, in leg, in p, sourceBall, new float2(currentBall.x, currentBall.z), faceNow, dt);

            FootIKLegState state = legStates[i];
            float2 holdXZ = FootIKMath.LockedXZ(in state, new float2(currentBall.x, currentBall.z));
            float3 target = new float3(holdXZ.x, h + desiredHeight, holdXZ.y);

            quaternion rawDelta = quaternion.identity;
            // Moves from identity toward the lock yaw correction by w, so at w 0.5 the foot turns
            // half of that correction.
            quaternion aimedDelta = math.slerp(rawDelta, FootIKMath.LockYawDelta(in state, in p, faceNow), w);
            quaternion targetRot = math.mul(aimedDelta, faceNow);

            // Turns the ball target into a foot target: the ball's offset from the foot is rotated
            // with the foot and subtracted. With target (0, 0.05, 0), identity delta and the ball
            // 0.15 ahead of the foot in z, the foot target is (0, 0.05, -0.15).
            float3 aimedBall = target - math.mul(aimedDelta, currentBall - currentFoot);

            ankleTargets[i] = aimedBall;
            footRotations[i] = targetRot;

            debugAnimated[i] = currentBall;
            debugTarget[i] = target;
        }

        // Runs after all targets exist and before any IK, since the drop uses every ankle target
        // and moves the thighs the solves start from.
        ApplyPelvisAssist(stream, in p, w, dt);

        for (int i = 0; i < legs.Length; i++)
        {
            FootIKLegData leg = legs[i];
            float3 target = ankleTargets[i];

            FootIKLegState st = legStates[i];
            // Measured after the pelvis drop: thigh-to-target 0.81 over leg length 0.9 gives 0.9.
            st.reachRatio = math.distance(leg.charThigh.GetPosition(stream), target) / leg.charLegLength;
            legStates[i] = st;

            FootIKSolve.TwoBone(stream, leg.charThigh, leg.charCalf, leg.charFoot, target, leg.kneeAxisThighLocal, p.softReachStartRatio, w);
            leg.charFoot.SetRotation(stream, footRotations[i]);

            if (p.enableHeelGrounding)
            {
                float3 heelTarget = leg.footDownLocal * (leg.ankleBindY - h) - leg.heelBackLocalDir * p.heelBehindRatio;
                FootIKSolve.GroundContact(stream, leg.charFoot, heelTarget, h, p.groundEaseBand, p.maxGroundAngleDegrees, w);
            }

            if (p.enableToeGrounding && leg.hasToe)
            {
                float3 toeTarget = leg.toeTipLocal + leg.ballDownLocal * (leg.toeTipBindY - h);
                FootIKSolve.GroundContact(stream, leg.charBall, toeTarget, h, p.groundEaseBand, p.maxGroundAngleDegrees, w);
            }

            debugCurrent[i] = leg.charBall.GetPosition(stream);
        }
    }

    void ApplyPelvisAssist(AnimationStream stream, in FootIKParams p, float w, float dt)
    {
        if (!hasPelvis)
            return;

        // With assist off rawDrop stays 0 while smoothing still runs, so an earlier drop eases
        // back to zero.
        float rawDrop = 0f;

        if (p.enablePelvisAssist)
        {
            for (int i = 0; i < legs.Length; i++)
            {
                FootIKLegData leg = legs[i];
                float reachRange = leg.charLegLength * p.pelvisAssistReachRatio;
                float drop = FootIKMath.PelvisDropFor(leg.charThigh.GetPosition(stream), ankleTargets[i], reachRange);
                // The deepest leg wins, each capped at maxPelvisDrop times its leg length: with
                // length 0.9 and maxPelvisDrop 0.1 a leg wanting 0.12 is capped to 0.09, beating
                // another leg's 0.03.
                rawDrop = math.max(rawDrop, math.min(drop, p.maxPelvisDrop * leg.charLegLength));
            }
        }

        pelvisDrop.Value = FootIKMath.SmoothTowards(pelvisDrop.Value, rawDrop, p.pelvisDropRiseDecay, p.pelvisDropFallDecay, dt);

        float weightedDrop = pelvisDrop.Value * w;
        if (weightedDrop <= 1e-6f)
            return;

        float3 pelvis = charPelvis.GetPosition(stream);
        charPelvis.SetPosition(stream, pelvis - new float3(0f, weightedDrop, 0f));
    }

    /// <summary>
    /// Ground speed is the source ball's XZ travel over dt, so 0.02 units in 0.02 s gives 1 unit/s;
    /// it is 0 right after a reset or when dt is near zero. The element is a struct copy, so it is
    /// written back at the end.
    /// </summary>
    void UpdateLegState(int i, in FootIKLegData leg, in FootIKParams p, float3 obtebexBall, float2 charBallXZ, quaternion charFootRotation, float dt)
    {
        FootIKLegState st = legStates[i];

        float groundSpeed = 0f;
        if (st.hasLastObtebexBall && dt > 1e-5f)
            groundSpeed = math.length(new float2(obtebexBall.x - st.lastObtebexBall.x, obtebexBall.z - st.lastObtebexBall.z)) / dt;

        st.lastObtebexBall = obtebexBall;
        st.hasLastObtebexBall = true;

        float lift = FootIKMath.LiftAboveRest(in leg, obtebexBall.y);
        FootIKMath.UpdateContact(ref st, in p, leg.obtebexLegLength, lift, groundSpeed, dt);
        FootIKMath.UpdateLock(ref st, in p, leg.charLegLength, charBallXZ, charFootRotation, dt);
        FootIKMath.UpdatePeaks(ref st, in p, lift, groundSpeed, dt);

        legStates[i] = st;
    }

    quaternion BufferRot(int boneIndex)
    {
        AnimationUtil.ChangeBasisX(AnimationUtil.ReadRotation(frameRotations, boneIndex), out UnityEngine.Quaternion q);
        return q;
    }

    float4 RawRoot() => new float4(frameRotations[0], frameRotations[1], frameRotations[2], frameRotations[3]);
}
