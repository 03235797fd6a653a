/*
 * Scales a text sticker toward 0 or 1 and records State snapshots into CharacterStickerGameData.
 * Appear and Disappear set the target and record a snapshot. TickAnimation moves the scale and
 * records another snapshot on arrival. Interpolate and LoadState let the recorded snapshots be
 * blended and replayed.
 */
using TMPro;
using UnityEngine;

public class Sticker : MonoBehaviour
{
    public TMP_Text text;
    [Min(0)] public float scaleSpeed = 2f;

    private float targetScale = 1f;

    private void Awake()
    {
        transform.localScale = Vector3.zero;
    }

    public void TickAnimation(CharacterStickerGameData data, float deltaTime)
    {
        var target = targetScale * Vector3.one;
        var currentScale = transform.localScale;
        // The scale vector moves at most scaleSpeed * deltaTime in length per tick. From zero to
        // one (length about 1.73) at speed 2, that takes about 0.87 seconds.
        var scale = Vector3.MoveTowards(
            currentScale,
            target,
            scaleSpeed * deltaTime
        );

        transform.localScale = scale;

        // Shrinking to zero deactivates the object, so the sticker hides itself after Disappear.
        if (Mathf.Approximately(scale.sqrMagnitude, 0f))
        {
            gameObject.SetActive(false);
        }

        // This compares the scale before the step with the target, so a snapshot is recorded only
        // on the tick that arrives, not on later ticks that already sit at the target.
        var stateApproximatelyEqual = Mathf.Approximately(
            (target - currentScale).sqrMagnitude,
            0f
        );

        if (!stateApproximatelyEqual)
        {
            var reachedTargetState = Mathf.Approximately(
                (target - scale).sqrMagnitude,
                0f
            );

            if (reachedTargetState)
            {
                data.AddTimestamp(CaptureState());
            }
        }
    }

    public void Appear(CharacterStickerGameData data, string updatedText)
    {
        text.text = updatedText;
        gameObject.SetActive(true);
        targetScale = 1f;
        data.AddTimestamp(CaptureState());
    }

    public void Disappear(CharacterStickerGameData data)
    {
        targetScale = 0f;
        data.AddTimestamp(CaptureState());
    }

    public struct State
    {
        public readonly Vector3 localScale;
        public readonly string text;
        public readonly bool active;
        public readonly float targetScale;

        public State(Sticker sticker)
        {
            localScale = sticker.transform.localScale;
            text = sticker.text.text;
            active = sticker.gameObject.activeSelf;
            targetScale = sticker.targetScale;
        }

        public State(Vector3 localScale, string text, bool active, float targetScale)
        {
            this.localScale = localScale;
            this.text = text;
            this.active = active;
            this.targetScale = targetScale;
        }

        /// <summary>
        /// Only localScale is blended. Text, active and targetScale come from s1.
        /// </summary>
        public static State Interpolate(State s1, State s2, float t)
        {
            var result = new State(
                Vector3.Lerp(s1.localScale, s2.localScale, t),
                s1.text,
                s1.active,
                s1.targetScale
            );

            return result;
        }
    }

    public State CaptureState()
    {
        var result = new State(this);

        return result;
    }

    /// <summary>
    /// targetScale is left as it is, so later ticks keep heading for the current target.
    /// </summary>
    public void LoadState(Sticker.State state)
    {
        transform.localScale = state.localScale;
        text.text = state.text;
        gameObject.SetActive(state.active);
    }
}
