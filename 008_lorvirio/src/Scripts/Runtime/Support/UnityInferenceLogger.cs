using UnityEngine;
using System.Globalization;

/// <summary>
/// Centralized logger for ONNX inference debugging.
/// Enabled by default; set <see cref="Enabled"/> to false to silence it.
/// </summary>
public static class UnityInferenceLogger {
	/// <summary>
	/// A static flag shared by every caller, checked on each call, so toggling it takes effect
	/// immediately.
	/// </summary>
	public static bool Enabled = true;

	private const string PREFIX = "UNITY_INFERENCE";
	/// <summary>
	/// The invariant culture keeps the format the same across machine locales. The time is local,
	/// with six fractional-second digits.
	/// </summary>
	private const string TIMESTAMP_FORMAT = "dd.MM.yyyy HH:mm:ss.ffffff";

	private static string Timestamp() {
		return System.DateTime.Now.ToString(TIMESTAMP_FORMAT, CultureInfo.InvariantCulture);
	}

	private static string FormatMessage(string message) {
		return $"{Timestamp()} [{PREFIX}] {message}";
	}

	public static void Log(string message) {
		if (!Enabled) {
			return;
		}
		Debug.Log(FormatMessage(message));
	}

	public static void LogWarning(string message) {
		if (!Enabled) {
			return;
		}
		Debug.LogWarning(FormatMessage(message));
	}

	public static void LogError(string message) {
		if (!Enabled) {
			return;
		}
		Debug.LogError(FormatMessage(message));
	}
}
