using UnityEngine;

/// <summary>
/// Per-child alpha fader for the PiP hover overlay: interpolates an alpha value
/// over a given duration with an ease-out-cubic curve. Pure value holder — the
/// owner reads <see cref="CurrentAlpha"/> and calls <see cref="Update"/> once
/// per frame. Uses unscaled time so the fade rate is constant against
/// Time.timeScale changes.
/// </summary>
public class PiPAlphaAnimator
{
	float fromAlpha;
	float toAlpha;
	float duration;
	/// <summary>
	/// A negative t marks the animator as idle.
	/// </summary>
	float t = -1f;

	public bool IsPlaying => t >= 0f;
	public float CurrentAlpha { get; private set; }

	public void Start(float from, float to, float animDuration)
	{
		fromAlpha = from;
		toAlpha = to;
		duration = animDuration;
		t = 0f;
		CurrentAlpha = from;
	}

	public bool Update()
	{
		if (t < 0f) return false;
		t += Time.unscaledDeltaTime / duration;
		bool finished = t >= 1f;
		// Clamped so the last step lands exactly on toAlpha.
		float eased = EaseOutCubic(Mathf.Clamp01(t));
		CurrentAlpha = Mathf.Lerp(fromAlpha, toAlpha, eased);
		// Returns true once, on the frame that finishes; later calls return false.
		if (finished) t = -1f;
		return finished;
	}

	static float EaseOutCubic(float v) => 1f - (1f - v) * (1f - v) * (1f - v);
}
