/*
 * Tracks what the character scene visibly shows and sends it to native code as JSON: active
 * effects, face and body animation sources, speaking, review mode, outfit and generation chain.
 * Init adds a SceneVisualStateData component, fills it and sends once. UpdateData runs every frame
 * from SceneLoop, compares fresh values with those stored on that component, and sends only when
 * at least one differs. For face and body, a blend weight is sorted into one of three states:
 * buffer only, mixed, or animator states only. The string lists are rebuilt when that state or the
 * source in use changes. Each send first copies the component into the static SNAPSHOT, which is
 * what gets serialized.
 */
using System;
using System.Collections.Generic;
using Unity.Cinemachine;
using UnityEngine;
using TalkingHead.Plugin;

public static class SceneVisualStateController
{
    /// <summary>
    /// Margin for treating a weight as exactly 0 or 1; for example, 0.99995 counts as 1.
    /// </summary>
    private static float TOLERANCE = 0.0001f;

    /// <summary>
    /// Initializes SceneVisualStateData and sends it with full data for the first time
    /// </summary>
    public static void Init(SceneData sceneData)
    {
        // Adds a new component on each call; UpdateData reads this reference without a null check,
        // so Init must run first.
        var sceneVisualStateData = sceneData.gameObject.AddComponent<SceneVisualStateData>();
        sceneData.sceneVisualStateData = sceneVisualStateData;

        // Effects
        var effectsData = sceneData.effectsData;
        if (effectsData != null)
        {
            sceneVisualStateData.activeAnimatorEffects.AddRange(effectsData.activeAnimatorEffects);
            sceneVisualStateData.otherActiveEffects.AddRange(effectsData.otherActiveEffects);
        }

        if (sceneData.characterData != null)
        {
            var animationData = sceneData.characterData.animationData;

            // Animations
            UpdateFaceStates(animationData, sceneVisualStateData);
            UpdateBodyStates(animationData, sceneVisualStateData);

            // Speaking/Listening
            sceneVisualStateData.isSpeaking = sceneData.characterData.isSpeaking;

            // Review mode
            sceneVisualStateData.isReviewMode = sceneData.characterData.reviewModeData.reviewAnimationMode;

            // Outfit
            sceneVisualStateData.outfitId = GetDressedOutfitId(sceneData.characterData.characterOutfitData);
        }

        // Generation chain
        var generationData = AnimationConversationController.DATA;
        if (generationData != null)
        {
            var currentChain = generationData.currentGenerationChain;
            if (currentChain != null)
            {
                sceneVisualStateData.generationType = currentChain.GenerationType;
                sceneVisualStateData.isGenerationRunning = currentChain.State == GenerateChainState.IN_PROGRESS;
            }
        }

        Send(sceneVisualStateData);
    }

    /// <summary>
    /// Updates SceneVisualStateData and sends it ONLY if something was changed
    /// </summary>
    public static void UpdateData(SceneData sceneData)
    {
        var sceneVisualStateData = sceneData.sceneVisualStateData;
        var changed = false;

        var effectsData = sceneData.effectsData;
        // Effect lists are copied only when effectsData flags a change; this method does not reset
        // the flag.
        if (effectsData != null && effectsData.activeEffectsChanged)
        {
            sceneVisualStateData.activeAnimatorEffects.Clear();
            sceneVisualStateData.activeAnimatorEffects.AddRange(effectsData.activeAnimatorEffects);
            sceneVisualStateData.otherActiveEffects.Clear();
            sceneVisualStateData.otherActiveEffects.AddRange(effectsData.otherActiveEffects);
            changed = true;
        }

        if (sceneData.characterData != null)
        {
            var animationData = sceneData.characterData.animationData;

            // Called every frame even if something else already changed, because it also stores
            // the current weight and buffer state for the next comparison.
            if (CheckIfFaceChanged(animationData, sceneVisualStateData))
            {
                changed = true;
                UpdateFaceStates(animationData, sceneVisualStateData);
            }
            if (CheckIfBodyChanged(animationData, sceneVisualStateData))
            {
                changed = true;
                UpdateBodyStates(animationData, sceneVisualStateData);
            }

            if (sceneData.characterData.isSpeaking != sceneVisualStateData.isSpeaking)
            {
                changed = true;
                sceneVisualStateData.isSpeaking = sceneData.characterData.isSpeaking;
            }

            var isReviewMode = sceneData.characterData.reviewModeData.reviewAnimationMode;
            if (isReviewMode != sceneVisualStateData.isReviewMode)
            {
                changed = true;
                sceneVisualStateData.isReviewMode = isReviewMode;
            }

            var outfitId = GetDressedOutfitId(sceneData.characterData.characterOutfitData);
            if (outfitId != sceneVisualStateData.outfitId)
            {
                changed = true;
                sceneVisualStateData.outfitId = outfitId;
            }
        }

        var generationData = AnimationConversationController.DATA;
        if (generationData != null)
        {
            var currentChain = generationData.currentGenerationChain;
            if (currentChain != null)
            {
                var isRunning = currentChain.State == GenerateChainState.IN_PROGRESS;
                if (currentChain.GenerationType != sceneVisualStateData.generationType ||
                    isRunning != sceneVisualStateData.isGenerationRunning)
                {
                    changed = true;
                    sceneVisualStateData.generationType = currentChain.GenerationType;
                    sceneVisualStateData.isGenerationRunning = isRunning;
                }
            }
        }

        // No send happens when nothing changed, so steady frames produce no native calls.
        if (changed)
        {
            Send(sceneVisualStateData);
        }
    }

    private static void Send(SceneVisualStateData sceneVisualStateData)
    {
        WriteSnapshot(sceneVisualStateData);
        // Serializes SNAPSHOT, not the component, so the generation type goes out as a lowercase
        // string.
        NativeApi.SendSceneVisualStateChanged(JsonUtility.ToJson(SceneVisualStateData.SNAPSHOT));
    }

    /// <summary>
    /// Fills SceneVisualStateData.SNAPSHOT from already-captured scene data, for on-demand pull via NativeApiDelegateImpl.GetSceneVisualStateJson()
    /// </summary>
    public static void WriteSnapshot(SceneVisualStateData sceneVisualStateData)
    {
        // List fields are assigned by reference, so SNAPSHOT shares the component's lists and
        // later Clear and AddRange calls on them also show up in SNAPSHOT.
        var snapshot = SceneVisualStateData.SNAPSHOT;
        snapshot.activeAnimatorEffects = sceneVisualStateData.activeAnimatorEffects;
        snapshot.otherActiveEffects = sceneVisualStateData.otherActiveEffects;
        snapshot.activeBodyAnimationStates = sceneVisualStateData.activeBodyAnimationStates;
        snapshot.activeFaceAnimationStates = sceneVisualStateData.activeFaceAnimationStates;
        snapshot.isGenerationRunning = sceneVisualStateData.isGenerationRunning;
        snapshot.generationType = GetGenerationTypeName(sceneVisualStateData.generationType);
        snapshot.isSpeaking = sceneVisualStateData.isSpeaking;
        snapshot.isReviewMode = sceneVisualStateData.isReviewMode;
        snapshot.outfitId = sceneVisualStateData.outfitId;
    }

    private static string GetDressedOutfitId(CharacterOutfitData characterOutfitData)
    {
        // A missing outfit data object or no dressed outfit gives an empty id, the same value an
        // empty outfit publishes.
        if (characterOutfitData == null || characterOutfitData.IsDressedOutfitNull())
        {
            return String.Empty;
        }

        return characterOutfitData.dressedOutfit.outfit.id;
    }

    /// <summary>
    /// Checks if any face states or face animations changed
    /// </summary>
    private static bool CheckIfFaceChanged(CharacterAnimationData animationData, SceneVisualStateData sceneVisualStateData)
    {
        var changed = false;

        var currentStateIndex = 0;
        var prevStateIndex = 0;
        if (animationData.hasAnimatorControllerNode)
        {
            // The previous weight is read before it is overwritten. Example: last frame 1.0 and
            // now 0.5 gives prev state 0 and current state 1, so the face counts as changed.
            var currentWeight = animationData.aiJobData.animatorBlendJobData.currentAIBlendShapeWeight.Value;
            currentStateIndex = GetAnimationState(currentWeight);
            prevStateIndex = GetAnimationState(sceneVisualStateData.prevCurrentAIBlendShapeWeight);
            sceneVisualStateData.prevCurrentAIBlendShapeWeight = currentWeight;
        }

        // Check if states changed
        if (currentStateIndex != prevStateIndex)
        {
            changed = true;
        }

        // Check if current animation changed
        if (currentStateIndex == 0 || currentStateIndex == 1)
        {
            changed = changed || animationData.faceBufferState != sceneVisualStateData.prevFaceBufferState;
        }

        // Check if controller animations changed
        if (currentStateIndex == 1 || currentStateIndex == 2)
        {
            // Animator states contribute in states 1 and 2. Without an animator-controller node
            // both indices stay 0, so only the buffer state is compared.
            changed = changed || animationData.animatorStatesData.currentStatesChanged;
        }

        // Stored unconditionally, so the next call compares against this frame.
        sceneVisualStateData.prevFaceBufferState = animationData.faceBufferState;
        return changed;
    }

    /// <summary>
    /// Checks if body states or body animations changed
    /// </summary>
    private static bool CheckIfBodyChanged(CharacterAnimationData animationData, SceneVisualStateData sceneVisualStateData)
    {
        var changed = false;

        var currentStateIndex = 0;
        var prevStateIndex = 0;
        if (animationData.hasAnimatorControllerNode)
        {
            var currentAnimatorNodeWeight = animationData.aiJobData.animatorBlendJobData.animatorNodeWeight.Value;
            // The node weight is inverted. For example, animatorNodeWeight 0 gives 1.0, which is
            // state 0 (buffer only), and animatorNodeWeight 1 gives state 2 (animator states
            // only).
            currentStateIndex = GetAnimationState(1.0f - currentAnimatorNodeWeight);
            prevStateIndex = GetAnimationState(1.0f - sceneVisualStateData.prevAnimatorNodeWeight);
            sceneVisualStateData.prevAnimatorNodeWeight = currentAnimatorNodeWeight;
        }

        // Check if states changed
        if (currentStateIndex != prevStateIndex)
        {
            changed = true;
        }

        // Check if current animation changed
        if (currentStateIndex == 0 || currentStateIndex == 1)
        {
            changed = changed || animationData.bodyBufferState != sceneVisualStateData.prevBodyBufferState;
        }

        // Check if controller animations changed
        if (currentStateIndex == 1 || currentStateIndex == 2)
        {
            changed = changed || animationData.animatorStatesData.currentStatesChanged;
        }

        sceneVisualStateData.prevBodyBufferState = animationData.bodyBufferState;
        return changed;
    }

    private static void UpdateFaceStates(CharacterAnimationData animationData, SceneVisualStateData sceneVisualStateData)
    {
        sceneVisualStateData.activeFaceAnimationStates.Clear();

        if (animationData.hasAnimatorControllerNode)
        {
            var currentAIBlendShapeWeight = animationData.aiJobData.animatorBlendJobData.currentAIBlendShapeWeight.Value;
            // With a weight of 0.5 both the buffer state and every playing animator state are
            // listed; with 1.0 only the buffer state is listed, and with 0.0 only the animator
            // states.
            if (currentAIBlendShapeWeight > TOLERANCE) sceneVisualStateData.activeFaceAnimationStates.Add(GetBufferAnimationState(animationData.faceBufferState));
            if (currentAIBlendShapeWeight < 1.0f - TOLERANCE) sceneVisualStateData.activeFaceAnimationStates.AddRange(animationData.animatorStatesData.currentPlayingStates);
        }
        else
        {
            sceneVisualStateData.activeFaceAnimationStates.Add(GetBufferAnimationState(animationData.faceBufferState));
        }
    }

    private static void UpdateBodyStates(CharacterAnimationData animationData, SceneVisualStateData sceneVisualStateData)
    {
        sceneVisualStateData.activeBodyAnimationStates.Clear();

        if (animationData.hasAnimatorControllerNode)
        {
            var animatorNodeWeight = 1.0f - animationData.aiJobData.animatorBlendJobData.animatorNodeWeight.Value;
            // Same split as the face, but applied to the inverted node weight.
            if (animatorNodeWeight > TOLERANCE) sceneVisualStateData.activeBodyAnimationStates.Add(GetBufferAnimationState(animationData.bodyBufferState));
            if (animatorNodeWeight < 1.0f - TOLERANCE) sceneVisualStateData.activeBodyAnimationStates.AddRange(animationData.animatorStatesData.currentPlayingStates);
        }
        else
        {
            sceneVisualStateData.activeBodyAnimationStates.Add(GetBufferAnimationState(animationData.bodyBufferState));
        }
    }


    /// <summary>
    /// ATTENTION: internal purpose only
    /// Returns some internal index that is used for internal purposes
    /// </summary>
    private static int GetAnimationState(float aiWeight)
    {
        // Sorts a weight into 0 (at or near 1), 2 (at or near 0) or 1 (between), matching which
        // sources UpdateFaceStates and UpdateBodyStates list.
        if (aiWeight >= 1.0f - TOLERANCE)
        {
            return 0;
        }
        else if (aiWeight <= TOLERANCE)
        {
            return 2;
        }

        return 1;
    }

    /// <summary>
    /// Any value not listed here, including none set, maps to "none".
    /// </summary>
    private static string GetGenerationTypeName(GenerationChainType type)
    {
        switch (type)
        {
            case GenerationChainType.SPEAKING: return "speaking";
            case GenerationChainType.IDLE: return "idle";
            case GenerationChainType.INBETWEEN: return "inbetween";
            default: return "none";
        }
    }

    /// <summary>
    /// The three command-animation variants report one string. An unlisted state throws, and during
    /// Update the catch in SceneLoop handles it.
    /// </summary>
    private static string GetBufferAnimationState(CharacterAnimationData.CharacterAnimationBufferState bufferState)
    {
        switch (bufferState)
        {
            case CharacterAnimationData.CharacterAnimationBufferState.IDLE:
                return "buffer_idle";
            case CharacterAnimationData.CharacterAnimationBufferState.AI_ANIMATION:
                return "buffer_generated";
            case CharacterAnimationData.CharacterAnimationBufferState.COMMAND_ANIMATION:
            case CharacterAnimationData.CharacterAnimationBufferState.COMMAND_ANIMATION_MIXED_FACE:
            case CharacterAnimationData.CharacterAnimationBufferState.COMMAND_ANIMATION_ULTIMATE:
                return "buffer_command_animation";
            default:
                throw new ArgumentOutOfRangeException();
        }
    }
}
