using UnityEngine;

/// <summary>
/// One component of a speech-embedding style mix. <see cref="style"/> indexes the
/// speaker's <c>styles_&lt;prefix&gt;.npy</c>; <see cref="weight"/> is its share of the
/// mix (weights needn't be pre-normalized — inference normalizes them).
/// </summary>
[System.Serializable]
public struct StyleWeight {
	public int style;
	[Min(0f)] public float weight;

	public StyleWeight(int style, float weight) {
		this.style = style;
		this.weight = weight;
	}
}

public static class StyleMix {
	/// <summary>
	/// Only strictly positive weights count. A null, empty or all-zero mix has no entries.
	/// </summary>
	public static bool HasEntries(StyleWeight[] mix) {
		if (mix == null) return false;
		foreach (var w in mix) if (w.weight > 0f) return true;
		return false;
	}

	/// <summary>
	/// Style row to send as the required scalar <c>style_idx</c>: the highest-weight
	/// entry (UI / fallback), else <paramref name="fallback"/>.
	/// </summary>
	public static int Dominant(int fallback, StyleWeight[] mix) {
		if (!HasEntries(mix)) return fallback;
		int best = fallback;
		float bestW = 0f;
		// A strict > keeps the first entry on ties. Zero weights never win, because bestW starts
		// at 0.
		foreach (var w in mix) if (w.weight > bestW) { bestW = w.weight; best = w.style; }
		return best;
	}

	/// <summary>
	/// Unlike the other helpers, mix must not be null. Zero-weight entries are copied as they are,
	/// in order.
	/// </summary>
	public static void ToArrays(StyleWeight[] mix, out int[] ids, out float[] weights) {
		ids = new int[mix.Length];
		weights = new float[mix.Length];
		for (var i = 0; i < mix.Length; i++) {
			ids[i] = mix[i].style;
			weights[i] = mix[i].weight;
		}
	}

	/// <summary>Deep-copies a mix array (returns an empty array for null).</summary>
	public static StyleWeight[] Copy(StyleWeight[] mix) =>
		mix == null ? System.Array.Empty<StyleWeight>() : (StyleWeight[])mix.Clone();
}
