/*
 * Decides from the character Animator's state callbacks which props are shown, and records and
 * replays prop transforms for snapshot playback. OnStateEnter and OnTransitionToExitStarted keep
 * the set of active state ids, plus entry time and length for ids with the hiding suffix. Update
 * matches each prop's stateIds against that set to call Show or Hide. LateUpdate records the props
 * root and each active prop into per-frame tracks. In playback mode Update samples those tracks
 * into the NativeArrays that PropReviewGraphUtil allocates, while prop Animators are disabled; the
 * props and transform arrays built in Awake are what that utility lays out.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;

[DefaultExecutionOrder(10)] // Run after animator
public class AnimatedPropsRoot : MonoBehaviour, IAnimatorStateListener
{
    // Floats per transform in the review snapshot: position.xyz, rotation.xyzw, scale.xyz.
    public const int VALUES_PER_TRANSFORM = 10;

    /// <summary>
    /// Parent scanned for AnimatedProp components, inactive ones included; also recorded as
    /// transform 0 of the snapshot.
    /// </summary>
    public Transform propsRoot;
    [NonSerialized]
    public List<AnimatedProp> props = new();
    public CharacterData characterData;

    /// <summary>
    /// Ids entered and not yet transitioning out, read every Update.
    /// </summary>
    private HashSet<string> activeStates = new HashSet<string>();
    /// <summary>
    /// Keyed by hiding-state id and overwritten on re-entry, never removed; stale entries are
    /// ignored because ReachedHideProgress first checks activeStates.
    /// </summary>
    private readonly Dictionary<string, float> hidingStateEnterTimes = new();
    private readonly Dictionary<string, float> hidingStateLengths = new();
    [NonSerialized]
    public PropReviewTrack propsRootTrack;
    [NonSerialized]
    public int propsRootValuesOffset = -1;
    private PropReviewSample propsRootSample;
    private Animator characterAnimator;
    // Preallocated transform list for recording the props root.
    private Transform[] propsRootTransforms;

    public void Awake()
    {
        // If this GameObject has no Animator, EnteringStateLength yields 0 and hiding states never
        // hide early.
        characterAnimator = GetComponent<Animator>();
        // Fills the existing list in place, inactive props included, so hidden props are still
        // tracked and recorded.
        propsRoot.GetComponentsInChildren(true, props);

        foreach (AnimatedProp prop in props)
        {
            // Sample sizes and value offsets depend on this count staying fixed after Awake.
            prop.reviewTransforms = prop.GetComponentsInChildren<Transform>(true);
            prop.reviewSample = new PropReviewSample(prop.reviewTransforms.Length);
        }

        propsRootTransforms = new[] { propsRoot };
        propsRootSample = new PropReviewSample(1);
        // The root track exists from the start; prop tracks are only made on the first frame a
        // prop is active.
        propsRootTrack = PropReviewTrackUtil.Create(1, CharacterAnimationData.PLAYBACK_BUFFER_FRAME_CAPACITY);
    }

    public void Update()
    {
        try
        {
            CharacterAnimationData ad = characterData.animationData;
            if (!ad.inited)
                return;

            ReviewModeData rd = characterData.reviewModeData;
            AnimationJobData jobData = ad.aiJobData;
            // The mode switch is handled once, on the frame the flag changes, before this frame's
            // playback or visibility logic.
            if (rd.reviewAnimationModeJustChanged)
            {
                if (rd.reviewAnimationMode)
                    EnterReview();
                else
                    ExitReview(jobData);
            }

            if (rd.reviewAnimationMode)
            {
                // Same epsilon as AIAnimationController.ReachedReviewProgress -> EvaluateReviewFrame.
                if (ReviewClockUtil.TryGetPlaybackFrame(jobData, rd.reviewPlaybackProgress, out float frame))
                    ApplyReviewFrame(jobData, frame);
                // In playback mode the state-driven visibility below is skipped entirely.
                return;
            }

            if (!ad.hasAnimatorControllerNode)
                return;

            foreach (AnimatedProp prop in props)
            {
                // Example: stateIds {"wave_hiding"}, hideDuringStateProgress 0.5, a 2 s state
                // entered at t=10: at t=11 the prop hides and hiddenDuringState stays true until
                // the id leaves activeStates, which clears it so the prop can show again.
                bool matches = HasActiveState(prop, activeStates);
                if (!matches)
                {
                    // Outside any listed state: rearm.
                    prop.hiddenDuringState = false;
                }
                else if (!prop.hiddenDuringState && ReachedHideProgress(prop, activeStates, hidingStateEnterTimes, hidingStateLengths, Time.time))
                {
                    // The state has played for the selected portion of its length: hide now, still inside the state.
                    prop.hiddenDuringState = true;
                    // Only lowers the bool; the GameObject stays active until the hide animation
                    // ends.
                    prop.Hide();
                }

                // Must stay symmetric with AIAnimationController.ReachedReviewProgress /
                // ModifyVisibility during sample playback: no wake-up once hidden.
                if (!prop.hiddenDuringState && matches != prop.IsVisible)
                {
                    // Show or Hide is called only on a mismatch, so the Animator bool is not set
                    // again every frame.
                    if (matches)
                        prop.Show();
                    else
                        prop.Hide();
                }
            }
        }
        catch (Exception e)
        {
            // Caught here so an exception does not propagate out of Update.
            UpdateLoopGuard.Report("AnimatedPropsRoot.Update", e);
        }
    }

    // Record happens after the Animator job each frame; skipped during review.
    public void LateUpdate()
    {
        try
        {
            CharacterAnimationData ad = characterData.animationData;
            if (!ad.inited)
                return;
            if (characterData.reviewModeData.reviewAnimationMode)
                return;
            // When no record frame is given, nothing is recorded this frame.
            if (ReviewClockUtil.TryGetRecordFrame(ad.aiJobData, out int frame))
                RecordFrame(frame);
        }
        catch (Exception e)
        {
            UpdateLoopGuard.Report("AnimatedPropsRoot.LateUpdate", e);
        }
    }

    // Should be received from Animation Jobs thread
    public void OnStateExit(string stateId)
    {
    }

    /// <summary>
    /// Removal happens when the exit transition starts, so props start hiding while the state
    /// blends out.
    /// </summary>
    public void OnTransitionToExitStarted(string stateId)
    {
        activeStates.Remove(stateId);
    }

    public void OnStateEnter(string stateId)
    {
        activeStates.Add(stateId);

        // Only hiding states get timestamps; re-entering overwrites both values.
        if (stateId.EndsWith(AnimatedProp.HIDING_STATE_SUFFIX))
        {
            hidingStateEnterTimes[stateId] = Time.time;
            hidingStateLengths[stateId] = EnteringStateLength();
        }
    }

    // Length of the state being entered, including an in-progress transition into it.
    private float EnteringStateLength()
    {
        if (characterAnimator == null)
            return 0f;
        // Layer 0 only; during a transition into the state, the next state's length is the one
        // that applies.
        AnimatorStateInfo info = characterAnimator.IsInTransition(0)
            ? characterAnimator.GetNextAnimatorStateInfo(0)
            : characterAnimator.GetCurrentAnimatorStateInfo(0);
        return info.length;
    }

    private static bool ReachedHideProgress(AnimatedProp prop, HashSet<string> activeStates,
        Dictionary<string, float> enterTimes, Dictionary<string, float> lengths, float now)
    {
        if (prop.hideDuringStateProgress >= 1f)
            return false; // At 100%, only rest-pose decay handles it.

        foreach (string stateId in prop.stateIds)
        {
            // An id counts only if it carries the suffix and is active now; plain ids in stateIds
            // are skipped here.
            if (!stateId.EndsWith(AnimatedProp.HIDING_STATE_SUFFIX) || !activeStates.Contains(stateId))
                continue;
            // A missing timestamp or a zero length means this state never triggers an early hide.
            if (!enterTimes.TryGetValue(stateId, out float enterTime) || !lengths.TryGetValue(stateId, out float length) || length <= 0f)
                continue;
            // Any single qualifying state reaching its threshold is enough.
            if (now - enterTime >= length * prop.hideDuringStateProgress)
                return true;
        }

        return false;
    }

    private static bool HasActiveState(AnimatedProp prop, HashSet<string> activeStates)
    {
        foreach (string stateId in prop.stateIds)
        {
            if (activeStates.Contains(stateId))
                return true;
        }

        return false;
    }

    private void RecordFrame(int frame)
    {
        ReadTransforms(propsRootTransforms, propsRootSample);
        // The root is always recorded as active with alpha 1.
        propsRootSample.active = true;
        propsRootSample.alpha = 1f;
        PropReviewTrackUtil.Record(propsRootTrack, frame, propsRootSample);

        foreach (AnimatedProp prop in props)
        {
            PropReviewSample sample = prop.reviewSample;
            if (prop.gameObject.activeSelf)
            {
                // A prop that has never been active has a null track and records nothing.
                prop.reviewTrack ??= PropReviewTrackUtil.Create(prop.reviewTransforms.Length, CharacterAnimationData.PLAYBACK_BUFFER_FRAME_CAPACITY);
                ReadTransforms(prop.reviewTransforms, sample);
                sample.active = true;
                sample.alpha = prop.alpha;
                PropReviewTrackUtil.Record(prop.reviewTrack, frame, sample);
            }
            else if (prop.reviewTrack != null)
            {
                // Only active is cleared; the sample still holds the transforms last read.
                sample.active = false;
                PropReviewTrackUtil.Record(prop.reviewTrack, frame, sample);
            }
        }
    }

    private void ApplyReviewFrame(AnimationJobData jobData, float frame)
    {
        // Before the apply playable has allocated the arrays there is nothing to write to.
        if (!jobData.propReviewValues.IsCreated)
            return;
        NativeArray<float> values = jobData.propReviewValues;
        NativeArray<byte> visible = jobData.propReviewVisible;

        if (PropReviewTrackUtil.Sample(propsRootTrack, frame, propsRootSample))
        {
            WriteValues(values, propsRootValuesOffset, propsRootSample);
            // One transform, so one visible flag at the root's offset.
            SetVisible(visible, propsRootValuesOffset, 1, true);
        }

        foreach (AnimatedProp prop in props)
        {
            PropReviewSample sample = prop.reviewSample;
            // Drawn only when the track yields a sample and that sample was recorded active.
            bool drawn = PropReviewTrackUtil.Sample(prop.reviewTrack, frame, sample) && sample.active;
            // Flags are written for all of the prop's transforms even when undrawn, so the apply
            // job leaves them alone.
            SetVisible(visible, prop.reviewValuesOffset, prop.reviewTransforms.Length, drawn);
            if (!drawn)
            {
                // GameObject activity follows the recorded flag.
                if (prop.gameObject.activeSelf)
                    prop.gameObject.SetActive(false);
                continue;
            }

            if (!prop.gameObject.activeSelf)
                prop.gameObject.SetActive(true);

            WriteValues(values, prop.reviewValuesOffset, sample);
            // Recorded alpha is pushed at once rather than waiting for the prop's own Update.
            prop.alpha = sample.alpha;
            prop.ApplyAlpha();
        }
    }

    private void EnterReview()
    {
        foreach (AnimatedProp prop in props)
        {
            // Keep prop state stable while the character animation is paused: the PropReviewApplyJob
            // drives the transforms, GameObject active flags and alpha.
            prop.animator.keepAnimatorStateOnDisable = true;
            prop.animator.enabled = false;
        }
    }

    private void ExitReview(AnimationJobData jobData)
    {
        // Clearing every flag stops the apply job from overriding any transform once live
        // animation resumes.
        if (jobData.propReviewVisible.IsCreated)
            SetVisible(jobData.propReviewVisible, 0, jobData.propReviewVisible.Length, false);

        foreach (AnimatedProp prop in props)
        {
            // Enabled while keepAnimatorStateOnDisable is still true, so the Animator resumes from
            // its kept state; the flag is cleared afterwards.
            prop.animator.enabled = true;
            prop.animator.keepAnimatorStateOnDisable = false;
            // Rearmed so an active hiding state can hide the prop again.
            prop.hiddenDuringState = false;
            // Review deactivation bypassed the normal hide animation: drop back to the recorded state
            // instead of fading the prop out on the first animation frame.
            if (HasActiveState(prop, activeStates))
                prop.Show();
            else
                prop.HideImmediately();
        }
    }

    private static void ReadTransforms(Transform[] transforms, PropReviewSample sample)
    {
        for (int i = 0; i < transforms.Length; i++)
        {
            Transform t = transforms[i];
            // Local values, matching the stream-local TRS the apply job writes.
            sample.positions[i] = t.localPosition;
            sample.rotations[i] = t.localRotation;
            sample.scales[i] = t.localScale;
        }
    }

    private static void SetVisible(NativeArray<byte> visibleFlags, int valuesOffset, int transformCount, bool visible)
    {
        // Flags are one per transform while offsets count floats: a prop at offset 30 starts at
        // flag 3.
        int visibleOffset = valuesOffset / VALUES_PER_TRANSFORM;
        byte value = visible ? (byte)1 : (byte)0;
        for (int i = 0; i < transformCount; i++)
            visibleFlags[visibleOffset + i] = value;
    }

    private static void WriteValues(NativeArray<float> values, int offset, PropReviewSample sample)
    {
        for (int i = 0; i < sample.positions.Length; i++)
        {
            // Example: offset 30 and i 1 give o 40, filling floats 40 to 49.
            int o = offset + i * VALUES_PER_TRANSFORM;
            float3 p = sample.positions[i];
            quaternion q = sample.rotations[i];
            float3 s = sample.scales[i];
            values[o + 0] = p.x;
            values[o + 1] = p.y;
            values[o + 2] = p.z;
            values[o + 3] = q.value.x;
            values[o + 4] = q.value.y;
            values[o + 5] = q.value.z;
            values[o + 6] = q.value.w;
            values[o + 7] = s.x;
            values[o + 8] = s.y;
            values[o + 9] = s.z;
        }
    }
}
