using Unity.Burst;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Animations;
using static Unity.Mathematics.math;

public static class FootIKFactory
{
    public static FootIKAnimationJob CreateJob(
        BonesMapping bonesMapping,
        Animator animator,
        float rootFloorY,
        NativeArray<float> frameRotations,
        NativeReference<Vector3> framePosition,
        FootIKSettings settings,
        out FootIKJobData jobData)
    {
        // The settings asset is the source on the runtime path. The default is only
        // a fallback.
        var parameters = FootIKParams.Default();
        if (settings != null)
        {
            // FootIKParams is a struct, so this copies the values. Later edits to the asset reach
            // the job only when they are written into the parameters NativeReference.
            parameters = settings.parameters;
        }
        else
        {
            Debug.LogWarning($"FootIKFactory: no FootIKSettings assigned, falling back to defaults.");
        }

        float floorY = ResolveFloorY(in parameters, rootFloorY);

        // The parent of the first source bone serves as the source root. Without one, the origin
        // and identity are used.
        var obtebexSkeleton = bonesMapping.bindingPose.bones[0].parent;
        float3 sourceRootPosition = obtebexSkeleton != null ? (float3)obtebexSkeleton.position : float3(0f, 0f, 0f);
        quaternion sourceRootRotation = obtebexSkeleton != null ? (quaternion)obtebexSkeleton.rotation : quaternion.identity;

        var characterPelvisBone = bonesMapping.targetBones[0];
        bool hasPelvis = characterPelvisBone != null;
        if (!hasPelvis)
        {
            Debug.LogWarning($"FootIKFactory: no character pelvis bone mapped, pelvis assist is off.");
        }

        // Index 0 is the left leg and index 1 the right. legStates, ankleTargets, footRotations
        // and the debug arrays follow the same order.
        var legs = new NativeArray<FootIKLegData>(2, Allocator.Persistent);
        legs[0] = CreateLeg(
            bonesMapping, animator,
            BoneTypeObtebex.THIGH_L, BoneTypeObtebex.CALF_L, BoneTypeObtebex.FOOT_L, BoneTypeObtebex.BALL_L);
        legs[1] = CreateLeg(
            bonesMapping, animator,
            BoneTypeObtebex.THIGH_R, BoneTypeObtebex.CALF_R, BoneTypeObtebex.FOOT_R, BoneTypeObtebex.BALL_R);

        // Every container is Persistent, and Destroy is what releases them.
        jobData = new FootIKJobData
        {
            legs = legs,
            legStates = new NativeArray<FootIKLegState>(2, Allocator.Persistent),
            parameters = new NativeReference<FootIKParams>(parameters, Allocator.Persistent),
            floorY = new NativeReference<float>(floorY, Allocator.Persistent),
            weight = new NativeReference<float>(1f, Allocator.Persistent),
            ankleTargets = new NativeArray<float3>(2, Allocator.Persistent),
            footRotations = new NativeArray<quaternion>(2, Allocator.Persistent),
            pelvisDrop = new NativeReference<float>(0f, Allocator.Persistent),
            // Debug-only.
            debugAnimated = new NativeArray<float3>(2, Allocator.Persistent),
            debugCurrent = new NativeArray<float3>(2, Allocator.Persistent),
            debugTarget = new NativeArray<float3>(2, Allocator.Persistent),
        };

        // The job gets copies of the same native handles as jobData, so values written through
        // jobData (weight, floorY, parameters) reach the job, and the job's outputs can be read
        // back through it. The job must not run after jobData.Destroy.
        return new FootIKAnimationJob
        {
            legs = jobData.legs,
            legStates = jobData.legStates,
            parameters = jobData.parameters,
            floorY = jobData.floorY,
            weight = jobData.weight,
            ankleTargets = jobData.ankleTargets,
            footRotations = jobData.footRotations,
            pelvisDrop = jobData.pelvisDrop,

            charPelvis = hasPelvis
                ? animator.BindStreamTransform(characterPelvisBone)
                : default,
            hasPelvis = hasPelvis,

            frameRotations = frameRotations,
            framePosition = framePosition,
            sourceRootPosition = sourceRootPosition,
            sourceRootRotation = sourceRootRotation,

            debugAnimated = jobData.debugAnimated,
            debugCurrent = jobData.debugCurrent,
            debugTarget = jobData.debugTarget,
        };
    }

    public static float ResolveFloorY(in FootIKParams parameters, float rootFloorY)
    {
        // customFloorY is one value for every character sharing the settings asset.
        return parameters.useCustomFloorY ? parameters.customFloorY : rootFloorY;
    }

    private static FootIKLegData CreateLeg(
        BonesMapping bonesMapping,
        Animator animator,
        BoneTypeObtebex thighType,
        BoneTypeObtebex calfType,
        BoneTypeObtebex footType,
        BoneTypeObtebex ballType)
    {
        var characterBones = bonesMapping.targetBones;
        var obtebexBones = bonesMapping.bindingPose.bones;

        // Target bone 0 is the pelvis, the same bone the factory binds as charPelvis.
        int pelvisIndex = 0;
        var characterThigh = characterBones[(int)thighType];
        var characterCalf = characterBones[(int)calfType];
        var characterFoot = characterBones[(int)footType];
        var characterBall = characterBones[(int)ballType];

        // Knee bend axis from the character's bind pose, stored in thigh-local space.
        var kneeAxisWorld = FootIKSolve.KneeAxisWorld(
            (float3)characterThigh.position,
            (float3)characterCalf.position,
            (float3)characterFoot.position,
            (float3)animator.transform.forward);
        // Rotating by the inverse bind rotation turns the world axis into thigh-local space, so at
        // runtime it follows the thigh's animated rotation.
        var kneeAxisThighLocal = mul(inverse((quaternion)characterThigh.rotation), kneeAxisWorld);

        var obtebexThighOffset = (float3)obtebexBones[(int)thighType].localPosition;
        var obtebexCalfOffset = (float3)obtebexBones[(int)calfType].localPosition;
        var obtebexFootOffset = (float3)obtebexBones[(int)footType].localPosition;
        var obtebexBallOffset = (float3)obtebexBones[(int)ballType].localPosition;
        // The world Y at bind is the zero point that LiftAboveRest measures from.
        float obtebexRestBallY = obtebexBones[(int)ballType].position.y;

        float obtebexLegLength = Vector3.Distance(obtebexBones[(int)thighType].position, obtebexBones[(int)calfType].position)
            + Vector3.Distance(obtebexBones[(int)calfType].position, obtebexBones[(int)footType].position);
        float charLegLength = Vector3.Distance(characterBones[(int)thighType].position, characterBones[(int)calfType].position)
            + Vector3.Distance(characterBones[(int)calfType].position, characterBones[(int)footType].position);
        // The ratio maps source lift into character meters. For example, a 0.6 m character leg
        // over a 1.2 m source leg gives 0.5. A near-zero source length falls back to 1 instead of
        // dividing by it.
        float legScale = obtebexLegLength > 0.0001f ? charLegLength / obtebexLegLength : 1f;

        // Horizontal ankle->ball direction in foot-local space. The heel contact
        // point is placed behind the ankle along it.
        var ballBehindAnkle = characterBall.position - characterFoot.position;
        var ballOffsetXZ = new Vector3(ballBehindAnkle.x, 0f, ballBehindAnkle.z);
        var footDownLocal = (float3)characterFoot.InverseTransformVector(Vector3.down);
        // Keeps the length of the horizontal ankle->ball vector, not just its direction.
        // InverseTransformVector also applies the foot's scale.
        var heelBackLocalDir = (float3)characterFoot.InverseTransformVector(ballOffsetXZ);
        var ballDownLocal = (float3)characterBall.InverseTransformVector(Vector3.down);

        // The toe tip is taken in ball-local space so it follows the ball's rotation.
        var toeTipLocal = float3(0f, 0f, 0f);
        float toeTipBindY = 0f;
        // The toe tip is the ball's first child. Without a child, toeTipLocal and toeTipBindY stay
        // zero, and hasToe is what marks them unusable.
        bool hasToe = characterBall.childCount > 0;
        if (hasToe)
        {
            var toeTip = characterBall.GetChild(0).position;
            toeTipLocal = (float3)characterBall.InverseTransformPoint(toeTip);
            toeTipBindY = toeTip.y;
        }

        return new FootIKLegData
        {
            charThigh = animator.BindStreamTransform(characterThigh),
            charCalf = animator.BindStreamTransform(characterCalf),
            charFoot = animator.BindStreamTransform(characterFoot),
            charBall = animator.BindStreamTransform(characterBall),

            kneeAxisThighLocal = kneeAxisThighLocal,

            pelvisIndex = pelvisIndex,
            thighIndex = (int)thighType,
            calfIndex = (int)calfType,
            footIndex = (int)footType,
            obtebexThighOffset = obtebexThighOffset,
            obtebexCalfOffset = obtebexCalfOffset,
            obtebexFootOffset = obtebexFootOffset,
            obtebexBallOffset = obtebexBallOffset,
            obtebexRestBallY = obtebexRestBallY,
            charBallBindY = characterBall.position.y,

            legScale = legScale,
            obtebexLegLength = obtebexLegLength,
            charLegLength = charLegLength,

            footDownLocal = footDownLocal,
            ankleBindY = characterFoot.position.y,

            heelBackLocalDir = heelBackLocalDir,
            ballDownLocal = ballDownLocal,
            toeTipLocal = toeTipLocal,
            toeTipBindY = toeTipBindY,
            hasToe = hasToe,
        };
    }
}

public class FootIKJobData
{
    public NativeArray<FootIKLegData> legs;
    public NativeArray<FootIKLegState> legStates;
    public NativeReference<FootIKParams> parameters;
    public NativeReference<float> floorY;
    public NativeReference<float> weight;
    public NativeArray<float3> ankleTargets;
    public NativeArray<quaternion> footRotations;
    public NativeReference<float> pelvisDrop;

    // Debug-only.
    public NativeArray<float3> debugAnimated;
    public NativeArray<float3> debugCurrent;
    public NativeArray<float3> debugTarget;

    /// <summary>
    /// The IsCreated checks let this run on data whose containers were never allocated.
    /// </summary>
    public void Destroy()
    {
        if (legs.IsCreated) legs.Dispose();
        if (legStates.IsCreated) legStates.Dispose();
        if (parameters.IsCreated) parameters.Dispose();
        if (floorY.IsCreated) floorY.Dispose();
        if (weight.IsCreated) weight.Dispose();
        if (ankleTargets.IsCreated) ankleTargets.Dispose();
        if (footRotations.IsCreated) footRotations.Dispose();
        if (pelvisDrop.IsCreated) pelvisDrop.Dispose();
        if (debugAnimated.IsCreated) debugAnimated.Dispose();
        if (debugCurrent.IsCreated) debugCurrent.Dispose();
        if (debugTarget.IsCreated) debugTarget.Dispose();
    }
}

// Math used by FootIKAnimationJob. It never touches UnityEngine.Transform.
public static class FootIKMath
{
    // Ball position relative to the pelvis, from the local rotations and the
    // bone offsets passed in.
    public static float3 BallRel(
        quaternion pelvisRot, quaternion thighLocal, quaternion calfLocal, quaternion footLocal,
        float3 offThigh, float3 offCalf, float3 offFoot, float3 offBall)
    {
        // Forward kinematics down the chain. Each bone offset is rotated by its parent's world
        // rotation. The pelvis position is never added, so the result is pelvis-relative.
        var thighRotation = mul(pelvisRot, thighLocal);
        var thighWorldOffset = mul(pelvisRot, offThigh);
        var calfRotation = mul(thighRotation, calfLocal);
        var calfWorldOffset = thighWorldOffset + mul(thighRotation, offCalf);
        var footRotation = mul(calfRotation, footLocal);
        return calfWorldOffset
            + mul(calfRotation, offFoot)
            + mul(footRotation, offBall);
    }

    public static float LiftAboveRest(in FootIKLegData leg, float obtebexCurrentBallY)
    {
        // How far the source ball sits above its rest height.
        return obtebexCurrentBallY - leg.obtebexRestBallY;
    }

    public static float RestHeight(in FootIKLegData leg, in FootIKParams p, float floorY)
    {
        // The lift is measured from the rest height captured at bind. The bind
        // pose is not necessarily a planted pose, so the offset lets the rest
        // height be corrected.
        return leg.charBallBindY - floorY + p.restHeightOffset;
    }

    public static float DesiredHeight(in FootIKLegData leg, in FootIKParams parameters, float floorWorldY, float currentObtebexBallWorldY)
    {
        // Both heights are relative to the floor, not world Y.
        float restHeight = RestHeight(in leg, in parameters, floorWorldY);
        float lift = LiftAboveRest(in leg, currentObtebexBallWorldY);
        // For example, restHeight 0.03, lift 0.1 and legScale 0.5 give 0.08. A lift below zero can
        // only pull below rest when the clamp is off.
        float desiredHeight = restHeight + lift * leg.legScale;
        return parameters.clampToRestHeight ? max(desiredHeight, restHeight) : desiredHeight;
    }

    public static void UpdateContact(ref FootIKLegState state, in FootIKParams p, float legLength, float lift, float speed, float dt)
    {
        // Rising is tracked faster than falling, so a foot leaving the floor reads
        // immediately while contact does not latch onto a single frame of noise.
        if (p.smoothSignals)
        {
            state.smoothedLift = SmoothSignal(state.smoothedLift, lift, in p, dt);
            state.smoothedSpeed = SmoothSignal(state.smoothedSpeed, speed, in p, dt);
        }
        else
        {
            state.smoothedLift = lift;
            state.smoothedSpeed = speed;
        }

        if (state.inContact)
        {
            // Broken by either signal.
            if (state.smoothedLift > p.exitHeight * legLength
                || state.smoothedSpeed > p.exitSpeed * legLength)
            {
                state.inContact = false;
            }
            // Returning here keeps a leg from both leaving and re-entering contact in the same
            // call.
            return;
        }

        // Entered only when both are low.
        if (state.smoothedLift < p.enterHeight * legLength && state.smoothedSpeed < p.enterSpeed * legLength)
        {
            state.inContact = true;
        }
    }

    public static void UpdateLock(
        ref FootIKLegState state,
        in FootIKParams p,
        float charLegLength,
        float2 charBallXZ,
        quaternion charFootRotation,
        float dt)
    {
        if (p.enableFootLock && state.inContact)
        {
            UpdateLockState(ref state, in p, charLegLength, charBallXZ, charFootRotation);
        }
        else
        {
            // Leaving contact or turning the lock off also clears lockBlocked, so the next contact
            // can lock again.
            state.locked = false;
            state.lockBlocked = false;
        }

        // Continues while already unlocked, so a released foot keeps easing back to
        // the animation.
        AdvanceLockBlend(ref state, in p, dt);
    }

    // Where the locked foot sits, blended in by LockWeight. At weight 0 this is
    // exactly charBallXZ, so an unlocked foot is not moved at all.
    public static float2 LockedXZ(in FootIKLegState state, float2 charBallXZ)
    {
        return lerp(charBallXZ, state.lockAnchor, LockWeight(state));
    }

    public static float LockWeight(in FootIKLegState state)
    {
        float t = state.lockBlend;
        // Smoothstep of lockBlend, with zero slope at both ends so the lock starts and finishes
        // without a velocity kink. For example, t 0.25 gives 0.156 and t 0.5 gives 0.5.
        return t * t * (3f - 2f * t);
    }

    // World-yaw correction that cancels the foot's twist since the lock was taken,
    // scaled by the lock weight. Rotation about world up.
    public static quaternion LockYawDelta(in FootIKLegState state, in FootIKParams p, quaternion footRotation)
    {
        if (!p.enableLockYawCancel)
        {
            return quaternion.identity;
        }

        // Below this weight the correction would be negligible, so it is skipped.
        float weight = LockWeight(state);
        if (weight <= 0.0001f)
        {
            return quaternion.identity;
        }

        var animatedYaw = mul(footRotation, inverse(state.lockAnchorRotation));

        // The yaw is read from the y and w terms of the quaternion, taken on the
        // positive-w hemisphere.
        var animatedYawVec = animatedYaw.value;
        // q and -q are the same rotation. Flipping to positive w keeps atan2 within ±180 degrees
        // instead of reading the long way round.
        if (animatedYawVec.w < 0f)
        {
            animatedYawVec = -animatedYawVec;
        }

        // With both y and w near zero there is no yaw to read.
        float sinHalfTotal = animatedYawVec.y;
        float cosHalfTotal = animatedYawVec.w;
        if (cosHalfTotal * cosHalfTotal + sinHalfTotal * sinHalfTotal < 1e-12f)
        {
            return quaternion.identity;
        }

        float maxYaw = radians(p.maxLockYawDegrees);
        // Twist about world up, read from the y and w terms only. For example, a foot turned 40
        // degrees since lock with maxLockYawDegrees 25 clamps to 25, and at weight 1 the result
        // rotates the foot back by 25 degrees, so past the limit it turns with the animation.
        float yaw = 2f * atan2(sinHalfTotal, cosHalfTotal);
        yaw = clamp(yaw, -maxYaw, maxYaw);

        // The sign is negated so the result undoes the twist instead of doubling it.
        return quaternion.AxisAngle(up(), -yaw * weight);
    }

    public static quaternion LockedFootRotation(in FootIKLegState state, in FootIKParams p, quaternion footRotation)
    {
        return mul(LockYawDelta(state, in p, footRotation), footRotation);
    }

    // Latches the lock on contact entry, and breaks it once the animation has
    // walked past the slip limit. UpdateContact always runs first, so inContact is current.
    private static void UpdateLockState(
        ref FootIKLegState state,
        in FootIKParams p,
        float charLegLength,
        float2 charBallXZ,
        quaternion charFootRotation)
    {
        if (state.locked)
        {
            // Breaking releases the foot to the animation instead of stretching
            // the leg.
            float maxDistance = p.maxLockDistance * charLegLength;
            // The distance is measured in XZ only. For example, maxLockDistance 0.3 on a 0.8 m leg
            // breaks the lock once the animation is 0.24 m from the anchor.
            if (distance(charBallXZ, state.lockAnchor) > maxDistance)
            {
                state.locked = false;
                state.lockBlocked = true;
            }
            return;
        }

        // Set only by a slip break. It holds off re-locking until contact ends, because UpdateLock
        // clears it only outside contact, so a foot still sliding in contact cannot lock and break
        // on every frame.
        if (state.lockBlocked)
        {
            return;
        }

        // Taken through LockedXZ, so a re-lock while the previous blend-out is still above zero
        // anchors at the foot's current blended position rather than jumping to the animation.
        state.lockAnchor = LockedXZ(state, charBallXZ);
        // Captured here, so the yaw cancel is relative to the foot's rotation at
        // lock time.
        state.lockAnchorRotation = LockedFootRotation(in state, in p, charFootRotation);
        state.locked = true;
    }

    private static void AdvanceLockBlend(ref FootIKLegState state, in FootIKParams p, float dt)
    {
        // Blend-in and blend-out are separate on purpose. At release the anchor and
        // the animation can be far apart, so a fast blend-out shows as a snap.
        float blendSeconds = p.lockBlendOutTime;
        float target = 0f;

        if (state.locked)
        {
            blendSeconds = p.lockBlendInTime;
            target = 1f;
        }

        // A zero or near-zero time jumps straight to the target and also avoids dividing by it.
        if (blendSeconds <= 0.0001f)
        {
            state.lockBlend = target;
            return;
        }

        // Linear ramp in lockBlend, shaped later by LockWeight. For example, dt 1/60 with
        // lockBlendInTime 0.1 steps about 0.167, reaching 1 in 6 frames.
        float step = dt / blendSeconds;
        state.lockBlend = target > state.lockBlend
            ? min(state.lockBlend + step, target)
            : max(state.lockBlend - step, target);
    }

    // How far the pelvis must drop so the leg can reach its target at the given
    // reach. The pelvis only moves in Y, so the vertical reach follows from the
    // horizontal distance alone.
    // Zero when the leg reaches already. Never negative — this only ever lowers.
    public static float PelvisDropFor(float3 hipPosition, float3 target, float reach)
    {
        var diff = target - hipPosition;
        float overHead = diff.x * diff.x + diff.z * diff.z;
        float reachSquared = reach * reach;
        // Here the horizontal distance alone exceeds the reach, and no vertical drop brings the
        // target within it, so no drop is asked for.
        if (reachSquared <= overHead)
        {
            return 0f;
        }

        // Vertical reach left for the given horizontal distance. For example, with the hip at (0,
        // 1, 0), the target at (0.3, 0, 0) and reach 0.9: 0.81 - 0.09 = 0.72, sqrt is about 0.849,
        // so the drop is 1 - 0.849, about 0.151.
        float baseHeight = sqrt(reachSquared - overHead);
        return max(-diff.y - baseHeight, 0f);
    }

    public static void UpdatePeaks(ref FootIKLegState state, in FootIKParams p, float lift, float speed, float dt)
    {
        // Peak-hold: rise immediately to a new max, then bleed slowly.
        state.peakLift = max(lift, state.peakLift - p.peakLiftBleed * dt);
        state.peakSpeed = max(speed, state.peakSpeed - p.peakSpeedBleed * dt);
    }

    // Asymmetric EMA: rising and falling targets use separate decays.
    public static float SmoothTowards(float current, float target, float riseDecay, float fallDecay, float dt)
    {
        // The decay is chosen by direction only, so a signal that crosses the current value
        // switches rate on the next call.
        float decay = target > current ? riseDecay : fallDecay;
        float factor = AnimationUtil.GetInterpolationFactor(decay, dt);
        return current + (target - current) * factor;
    }

    private static float SmoothSignal(float current, float target, in FootIKParams p, float dt)
    {
        return SmoothTowards(current, target, p.riseDecay, p.fallDecay, dt);
    }

    public static float TriangleAngle(float opposite, float side1, float side2)
    {
        // Law of cosines, giving the angle opposite the first side. For example, sides 5, 3 and 4
        // give 90 degrees. The clamp keeps acos in its domain when rounding or an unreachable
        // triangle pushes the ratio past ±1.
        return acos(clamp((side1 * side1 + side2 * side2 - opposite * opposite) / (2f * side1 * side2), -1f, 1f));
    }
}

[System.Serializable]
public struct FootIKParams
{
    [Header("Base — floor, height remap, solver (always on)")]

    [Tooltip("Take the floor from customFloorY instead of the character root's world Y.")]
    public bool useCustomFloorY;
    [Tooltip("Floor plane in world meters. Usually 0. Shared by every character using this asset, so a character standing on something else needs its own asset or the root fallback.")]
    public float customFloorY;
    [Space(6)]
    [Tooltip("Meters added to the rest ball height captured at bind. The bind pose is not necessarily a planted pose — where it holds the paw above the floor, the IK plants the foot that high too. Negative lowers it.")]
    public float restHeightOffset;
    [Tooltip("Keep the ball from going below its rest height. One-directional, so any error in the rest height can only ever show up as the character standing too high.")]
    public bool clampToRestHeight;
    [Space(6)]
    [Tooltip("Fraction of full leg extension where the two-bone reach clamp starts easing in, to avoid a pop.")]
    public float softReachStartRatio;

    [Header("Pelvis assist — lower the hips when a leg cannot reach")]

    [Tooltip("Drop the pelvis until the leg that stretches furthest is back inside its comfortable extension, instead of leaving the foot hanging short of the floor. Only ever lowers.")]
    public bool enablePelvisAssist;
    [Tooltip("Fraction of full leg extension the assist solves for. Keep it below softReachStartRatio so the leg lands clear of the reach clamp.")]
    public float pelvisAssistReachRatio;
    [Tooltip("Ceiling on the drop, as a fraction of the character leg length. Stops a bad frame from collapsing the character.")]
    public float maxPelvisDrop;
    [Tooltip("How fast the hips go down. Keep it high — while this lags, the foot still floats.")]
    public float pelvisDropRiseDecay;
    [Tooltip("... and how fast they come back up. Lower, or the body bobs on every step.")]
    public float pelvisDropFallDecay;

    [Header("Foot lock — anti-sliding XZ anchor")]

    [Tooltip("Freeze the planted ball at its anchor instead of following the animation. Off fades the foot back onto the animation over the lock blend-out time.")]
    public bool enableFootLock;
    [Space(6)]
    [Tooltip("Fraction of the Obtebex leg length. The ball must sit below this above its planted rest height to enter contact.")]
    public float enterHeight;
    [Tooltip("... and rise above this to break contact. The gap between the two is the hysteresis band.")]
    public float exitHeight;
    [Tooltip("Obtebex leg lengths per second. Horizontal ball speed still allowed while entering contact.")]
    public float enterSpeed;
    [Tooltip("... and the speed that breaks contact.")]
    public float exitSpeed;
    [Space(6)]
    [Tooltip("Off = raw contact signals, no EMA lag on the enter/exit edges.")]
    public bool smoothSignals;
    [Tooltip("Asymmetric EMA: a rising signal is tracked fast, so a foot leaving the floor reads immediately.")]
    public float riseDecay;
    [Tooltip("... and a falling one slowly, so contact does not latch onto a single frame.")]
    public float fallDecay;
    [Space(6)]
    [Tooltip("Fraction of the CHARACTER leg length. How far the animation may walk from the anchor before the lock is dropped instead of stretching the leg.")]
    public float maxLockDistance;
    [Tooltip("Seconds. Fade into the lock. Position is already continuous here, this only softens the velocity break as the foot stops following the animation. Keep it short or the start of the contact still slides.")]
    public float lockBlendInTime;
    [Tooltip("Seconds. Fade out of the lock. This is the one that matters: at release the anchor and the animation can be far apart, and without the fade that gap is a snap.")]
    public float lockBlendOutTime;
    [Space(6)]
    [Tooltip("Cancel the foot's world-Y twist while locked, so a planted foot does not spin. Needs the lock above to do anything.")]
    public bool enableLockYawCancel;
    [Tooltip("Degrees. How much twist is cancelled. Past this the foot turns with the animation again, so the correction saturates instead of fighting it.")]
    public float maxLockYawDegrees;

    [Header("Grounding — pull contact points out of the floor")]

    [Tooltip("Rotate the foot about the ankle to lift the heel contact point back onto the floor.")]
    public bool enableHeelGrounding;
    [Tooltip("Same for the toe tip, about the ball pivot. Ignored on legs without a toe bone.")]
    public bool enableToeGrounding;
    [Space(6)]
    [Tooltip("Penetration depth in meters at which the correction reaches full strength. Below it it fades in, so a millimetre of jitter is not a visible kick.")]
    public float groundEaseBand;
    [Tooltip("Degrees. Ceiling on a single grounding correction.")]
    public float maxGroundAngleDegrees;
    [Tooltip("Heel only: where its contact point sits, as a fraction of the horizontal ankle->ball distance behind the ankle. At zero it lands straight under the ankle, where lifting it onto the floor costs an absurd rotation.")]
    public float heelBehindRatio;

    [Header("Debug readout")]

    [Tooltip("How fast the gizmo's peak-hold of lift bleeds down, in meters per second.")]
    public float peakLiftBleed;
    [Tooltip("How fast the gizmo's peak-hold of speed bleeds down, in meters per second, per second.")]
    public float peakSpeedBleed;

    public static FootIKParams Default()
    {
        return new FootIKParams
        {
            useCustomFloorY = false,
            customFloorY = 0f,
            restHeightOffset = 0f,
            clampToRestHeight = true,
            // Clamp reach slightly earlier to avoid visible pops at full extension.
            softReachStartRatio = 0.99f,

            // The assist lands the stretched leg here rather than at full extension,
            // below softReachStartRatio so the reach clamp does not catch the foot
            // again and leave it hanging.
            enablePelvisAssist = true,
            pelvisAssistReachRatio = 0.97f,
            maxPelvisDrop = 0.15f,
            pelvisDropRiseDecay = 20f,
            pelvisDropFallDecay = 8f,

            enableFootLock = true,
            enterHeight = 0.02f,
            exitHeight = 0.05f,
            enterSpeed = 0.15f,
            exitSpeed = 0.35f,
            smoothSignals = true,
            riseDecay = 30f,
            fallDecay = 12f,

            maxLockDistance = 0.3f,
            // Entry is short on purpose: position is already continuous here, and a
            // long blend only keeps the foot moving with the animation, which is
            // exactly the slip until the weight catches up. Release stays long,
            // because that is where a gap gets walked away.
            lockBlendInTime = 0.1f,
            lockBlendOutTime = 0.2f,

            // On by default: it is the half of the lock that keeps a planted foot
            // from visibly spinning. Off degrades to a position-only lock.
            enableLockYawCancel = true,
            maxLockYawDegrees = 25f,

            enableHeelGrounding = true,
            enableToeGrounding = true,
            groundEaseBand = 0.005f,
            maxGroundAngleDegrees = 30f,
            heelBehindRatio = 0.5f,
            peakLiftBleed = 0.01f,
            peakSpeedBleed = 0.2f,
        };
    }
}

[CreateAssetMenu(fileName = "FootIKSettings", menuName = "Animation/Foot IK Settings")]
public class FootIKSettings : ScriptableObject
{
    public FootIKParams parameters = FootIKParams.Default();
}
