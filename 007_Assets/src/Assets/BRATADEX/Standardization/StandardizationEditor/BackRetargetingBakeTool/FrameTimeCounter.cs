/*
 * Shows smoothed frame rate, GPU frame time and inference timings on TextMeshPro labels. Update
 * accumulates unscaled frame time and GPU samples. Once updateIntervalInSec has passed, it writes
 * the averages and resets the counters. While enabled, it turns on timing in the assigned
 * InferenceData and exposes itself through Instance.
 */
using TMPro;
using UnityEngine;

public class FrameTimeCounter : MonoBehaviour
{
	private const string NoDataText = "N/A";
	private const string FpsFormat = "{0:0} fps";
	private const string MsFormat = "{0:0.0} ms";

	[SerializeField] float updateIntervalInSec = 0.1f;

	[SerializeField] private TMP_Text avgText;
	[SerializeField] private TMP_Text maxText;
	[SerializeField] private TMP_Text fpsText;
	[SerializeField] private TMP_Text inferenceText;
	[SerializeField] private TMP_Text inbetweenInferenceText;
	[SerializeField] private Color activeRolloutColor = new Color(0.6f, 0.9f, 0.6f);
	[SerializeField] private Color inactiveRolloutColor = Color.white;

	[SerializeField] private InferenceData inferenceData;

	/// <summary>
	/// Set in Awake and cleared in OnDestroy only if it still points here, so destroying an older
	/// counter does not unset a newer one.
	/// </summary>
	public static FrameTimeCounter Instance { get; private set; }

	// Timing state
	private float accumFrameTime = 0f;
	private int frameCount = 0;

	// GPU frame timing state
	private double accumGpuTime = 0d;
	private double maxGpuTime = 0d;
	private int frameTimingSampleCount = 0;
	private readonly FrameTiming[] frameTimings = new FrameTiming[1];

	void Awake()
	{
		Instance = this;
	}

	void OnDestroy()
	{
		if (Instance == this)
		{
			Instance = null;
		}
	}

	void OnEnable()
	{
		ResetCounters();
		// Resetting here keeps a re-enabled counter from averaging in time counted before it was
		// disabled.
		if (inferenceData != null) inferenceData.isTimingEnabled = true;
	}

	void OnDisable()
	{
		if (inferenceData != null) inferenceData.isTimingEnabled = false;
	}

	void Update()
	{
		// Accumulate frame timing data
		accumFrameTime += Time.unscaledDeltaTime;
		frameCount++;

		// Measure GPU frame time
		FrameTimingManager.CaptureFrameTimings();
		// GetLatestTimings returns how many timings it filled. When it returns 0, no GPU sample is
		// added, and the GPU labels fall back to N/A.
		if (FrameTimingManager.GetLatestTimings(1, frameTimings) > 0)
		{
			double gpuMs = frameTimings[0].gpuFrameTime;
			accumGpuTime += gpuMs;
			// maxGpuTime keeps the worst GPU time of the current window.
			if (gpuMs > maxGpuTime) maxGpuTime = gpuMs;
			frameTimingSampleCount++;
		}

		// Update display at specified interval
		if (accumFrameTime >= updateIntervalInSec)
		{
			UpdateDisplay();
			ResetCounters();
		}
	}

	// Read averages
	void UpdateDisplay()
	{
		if (accumFrameTime > 0f)
		{
			// For example, 12 frames over 0.2 s gives 60 fps.
			float fps = frameCount / accumFrameTime;
			SetText(fpsText, FpsFormat, fps);
		}
		else
		{
			fpsText.text = NoDataText;
		}

		if (frameTimingSampleCount > 0)
		{
			float avgGpuMs = (float)(accumGpuTime / frameTimingSampleCount);
			float worstGpuMs = (float)maxGpuTime;
			SetText(avgText, MsFormat, avgGpuMs);
			SetText(maxText, MsFormat, worstGpuMs);
		}
		else
		{
			avgText.text = NoDataText;
			maxText.text = NoDataText;
		}

		// Negative inference times are shown as N/A; otherwise the label colour marks whether that
		// rollout is active.
		if (inferenceData != null && inferenceData.animationMs >= 0f)
		{
			SetText(inferenceText, MsFormat, inferenceData.animationMs);
			inferenceText.color = inferenceData.isAnimationRolloutActive ? activeRolloutColor : inactiveRolloutColor;
		}
		else
		{
			inferenceText.text = NoDataText;
			inferenceText.color = inactiveRolloutColor;
		}

		if (inferenceData != null && inferenceData.inBetweenMs >= 0f)
		{
			SetText(inbetweenInferenceText, MsFormat, inferenceData.inBetweenMs);
			inbetweenInferenceText.color = inferenceData.isInBetweenRolloutActive ? activeRolloutColor : inactiveRolloutColor;
		}
		else
		{
			inbetweenInferenceText.text = NoDataText;
			inbetweenInferenceText.color = inactiveRolloutColor;
		}
	}

	void ResetCounters()
	{
		accumFrameTime = 0f;
		frameCount = 0;
		accumGpuTime = 0d;
		maxGpuTime = 0d;
		frameTimingSampleCount = 0;
	}

	private static void SetText(TMP_Text text, string format, float value)
	{
		// TMP's SetText(string, float) overload formats the value into the label.
		text.SetText(format, value);
	}
}
