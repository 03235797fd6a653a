/*
 * Layers an additive aim on a chain of bones, turning each one toward a scene target. For each
 * weighted bone, it finds the world rotation that swings the aim axis onto the target and twists
 * the up axis toward world up. It moves that rotation into the parent frame, clamps it, and scales
 * it by a weight that fades as the target leaves the limits. The per-bone delta is eased over
 * frames in smoothedDeltaRotations and applied on top of the animated local rotation, so bones
 * with weight 0 ease back.
 */
using UnityEngine;
using UnityEngine.Animations;
using Unity.Burst;
using Unity.Collections;
using Unity.Mathematics;
using AnimationMath;

[BurstCompile]
public struct HeadAimAnimationJob : IAnimationJob {
    /// <summary>
    /// Parallel arrays indexed together; limits are in degrees, and smoothedDeltaRotations needs at
    /// least the same length.
    /// </summary>
    [NoAlias] public NativeArray<TransformStreamHandle> boneHandles;
    [NoAlias] public NativeArray<float> boneWeights;
    [NoAlias] public NativeArray<float> boneMinLimits;
    [NoAlias] public NativeArray<float> boneMaxLimits;

    /// <summary>
    /// Scene handle: the target is read from the scene, not from the animation stream.
    /// </summary>
    [NoAlias] public TransformSceneHandle targetHandle;

    [NoAlias] public float3 aimAxis;
    [NoAlias] public float3 upAxis;

    [NoAlias] public float decay;
    [NoAlias, ReadOnly] public NativeReference<bool> enabled;
    [NoAlias, ReadOnly] public NativeReference<float> globalWeight;

    /// <summary>
    /// Eased delta per bone, persisted between frames and reset to identity on first run.
    /// </summary>
    [NoAlias] public NativeArray<quaternion> smoothedDeltaRotations;

    private bool stateInited;

    public void ProcessRootMotion(AnimationStream stream) {
    }

    public void ProcessAnimation(AnimationStream stream) {
        if (!enabled.Value) {
            return;
        }

        float dt = stream.deltaTime;
        // Global weight is clamped to 0..1 before scaling every bone.
        float headAimGlobalWeight = math.saturate(globalWeight.Value);
        float3 targetPos = targetHandle.GetPosition(stream);

        if (!stateInited) {
            for (var j = 0; j < boneHandles.Length; j++) {
                smoothedDeltaRotations[j] = quaternion.identity;
            }
            stateInited = true;
        }

        float t = 1.0f - FastNegexp(decay * dt);

        // Zero-length axes fall back to +Z for aim and +Y for up.
        float3 aimLocal = math.normalizesafe(aimAxis, new float3(0f, 0f, 1f));
        float3 upLocal = math.normalizesafe(upAxis, new float3(0f, 1f, 0f));
        float3 deadUpWorld = new float3(0f, 1f, 0f);

        for (int i = 0; i < boneHandles.Length; i++) {
            var boneHandle = boneHandles[i];

            // 基础局部旋转（随时间变化）
            quaternion baseLocal = boneHandle.GetLocalRotation(stream);

            float weight = boneWeights[i];
            quaternion boneTargetDelta = quaternion.identity;   // 默认什么都不转

            bool hasBoneAim = weight > 0f;
            float3 bonePos = float3.zero;
            float3 toTargetBone = float3.zero;

            if (hasBoneAim) {
                bonePos = boneHandle.GetPosition(stream);
                toTargetBone = targetPos - bonePos;

                // 目标距离太近时，方向没意义，直接当作没有目标
                if (math.lengthsq(toTargetBone) < 1e-10f) {
                    hasBoneAim = false;
                }
            }

            if (hasBoneAim) {
                var _toTargetBone = math.normalize(toTargetBone);

                // 关节从“静默基础姿态”到“当前姿态”的变换（世界空间）
                // 世界空间的世界旋转仅由局部旋转变化产生
                quaternion worldRotCurrent = boneHandle.GetRotation(stream);
                // worldRot·inverse(localRot) is the parent's world rotation; R_rot, its inverse,
                // maps world into parent space.
                quaternion invWorldRotSilence = math.mul(worldRotCurrent, math.inverse(baseLocal));
                quaternion R_rot = math.inverse(invWorldRotSilence);

                float3 currentAimWorld =
                    math.normalizesafe(math.mul(worldRotCurrent, aimLocal));

                float angleDeg =
                    math.degrees(math.acos(math.clamp(math.dot(currentAimWorld, _toTargetBone), -1f, 1f)));

                // Fade band: full weight up to the larger absolute limit, smoothstep down to zero
                // 25° beyond it, capped at 170°. For limits −30/40 the band is 40..65. At 52.5°
                // t01 is 0.5 and the fade is 0.5; at 65° and above it is 0.
                float limitMag = math.max(math.abs(boneMinLimits[i]), math.abs(boneMaxLimits[i]));
                float fadeStart = math.min(limitMag + 25f, 170f);

                float angleFade = 1f;
                if (angleDeg >= fadeStart) {
                    angleFade = 0f;
                }
                else {
                    // The fadeStart > limitMag check avoids a zero divisor when limitMag reaches
                    // 170 and fadeStart is capped to 170.
                    if (angleDeg > limitMag && fadeStart > limitMag) {
                        float t01 = math.saturate((angleDeg - limitMag) / (fadeStart - limitMag));
                        angleFade = 1f - (t01 * t01 * (3f - 2f * t01));
                    }
                }

                float effectiveWeight = weight * angleFade * headAimGlobalWeight;

                if (effectiveWeight > 1e-5f) {
                    // --- aim 基础修正：只对 aim 方向对齐 ---

                    var aimOnly = FromToRotation.Get(currentAimWorld, _toTargetBone);

                    // 应用 aim 后的 world rotation
                    var worldRotAfterAimOnly = math.mul(aimOnly, worldRotCurrent);

                    // 计算 up 的偏差（是否 swing/twist）
                    float3 upAfterAimOnly = math.mul(worldRotAfterAimOnly, upLocal);

                    // 去掉沿 aim 方向的分量，只看法向分量
                    float3 upOrtho = upAfterAimOnly - _toTargetBone * math.dot(upAfterAimOnly, _toTargetBone);
                    // World up with its component along the target direction removed; the twist
                    // aligns the bone's up with this.
                    float3 deadOrtho = deadUpWorld - _toTargetBone * math.dot(deadUpWorld, _toTargetBone);

                    float lenUp = math.lengthsq(upOrtho);
                    float lenDead = math.lengthsq(deadOrtho);

                    // Twist is skipped when the target is nearly straight up or down, or the up
                    // axis lies along the aim, since a near-zero vector has no usable direction.
                    if (lenUp > 1e-6f && lenDead > 1e-6f) {
                        upOrtho = math.normalize(upOrtho);
                        deadOrtho = math.normalize(deadOrtho);

                        // 2D：只做围绕 aim 的 twist 修正
                        var twist = FromToRotation.Get(upOrtho, deadOrtho);

                        // 合并到 aimOnly 上：先 twist 再 aim
                        aimOnly = math.mul(twist, aimOnly);
                    }

                    // 将这两个修正变换到关节局部空间（只影响这个关节和它的子骨骼）

                    // 局部空间中的增量旋转（针对“累积修正后的局部姿态”的一帧微调）
                    var R_delta_local =
                        math.mul(R_rot, math.mul(aimOnly, invWorldRotSilence));
                    // Clamps the delta's angle about its own axis to the bone's min/max degrees.
                    R_delta_local = ClampRotationAngle(R_delta_local, boneMinLimits[i], boneMaxLimits[i]);

                    // Partial weight slerps from identity, so weight 0.5 applies half the angle.
                    boneTargetDelta = math.slerp(quaternion.identity, R_delta_local, effectiveWeight);
                }
            }

            // 对最终的“增量旋转”做平滑，而不是对局部旋转做平滑
            var smoothed = math.slerp(smoothedDeltaRotations[i], boneTargetDelta, t);
            smoothedDeltaRotations[i] = smoothed;

            // 最终局部旋转 = 当前动画姿态（baseLocal）在增量旋转作用下的结果
            if (math.abs(smoothed.value.w) < 0.9999999f) {
                var quadAfterApply = math.mul(smoothed, baseLocal);
                boneHandle.SetLocalRotation(stream, quadAfterApply);
            }
        }
    }

    // 限制旋转角度（围绕 axis，限制角度在 [-range, +range]）
    static quaternion ClampRotationAngle(quaternion rotation, float minAngle, float maxAngle) {
        ToAxisAngle(rotation, out float3 axis, out float angle);
        angle = math.degrees(angle); // 度数制
        if (angle > 180f) {
            angle -= 360f;
        } // 规整到 [-180, 180]
        angle = math.clamp(angle, minAngle, maxAngle);
        return quaternion.AxisAngle(axis, math.radians(angle));
    }

    // 提取旋转轴和角度
    static void ToAxisAngle(quaternion q, out float3 axis, out float angle) {
        var t = q.value;
        if (math.abs(t.w) > 0.999999f) {
            axis = new float3(0f, 1f, 0f); // 归一默认
            angle = 0f;
        }
        else {
            angle = 2f * math.acos(math.clamp(t.w, -1f, 1f));
            float s = math.sqrt(1f - t.w * t.w);
            if (s < 1e-6f) {
                axis = new float3(0f, 1f, 0f);
            }
            else {
                axis = new float3(t.x, t.y, t.z) / s;
            }
        }
    }

    /// <summary>
    /// Same exp(−x) approximation as the gaze job; with t = 1 − this, the easing does not depend on
    /// frame rate.
    /// </summary>
    static float FastNegexp(float x) {
        return 1.0f / (1.0f + x + 0.48f * x * x + 0.235f * x * x * x);
    }
}
