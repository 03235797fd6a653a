/// <summary>
/// Pure logic for the diagnostic underrun RecordFace incident path. Extracted so the
/// gate conditions can be unit-tested without Unity components / network state.
/// </summary>
public static class UnderrunDetector {
	/// <summary>
	/// True when the diagnostic incident path should run: underrun detection is still
	/// armed (first detection only) and the first apply is not pending.
	/// </summary>
	public static bool ShouldLogUnderrun(bool underrunLogged, bool firstApplyPending) {
		// Any earlier log or a pending first apply suppresses it. Only false, false yields true.
		return !underrunLogged && !firstApplyPending;
	}

	/// <summary>
	/// True when the empty-buffer underrun proxy should fire in the speech-idle
	/// poll path. Mirrors the expression-idle proxy in
	/// ExpressionAnimationController.Update: an IK-paused drain-empty buffer with
	/// animation still expected (speech active, first apply taken, not the last batch,
	/// not an interrupt reset). Also gated on
	/// <see cref="ShouldLogEmptyBufferUnderrun(bool, int)"/>'s pouredAheadFrames==0
	/// guard (supplied by the caller), and kept on the existing ShouldLogUnderrun
	/// gate so it fires at most once and never vetoes/conflicts with the first
	/// mid-phrase-underrun detection.
	/// </summary>
	public static bool ShouldCheckEmptyBuffer(bool underrunLogged, bool hasSpeech,
			bool firstApplyPending, bool lastBatchReceived, bool forInterrupt) {
		// All five conditions must hold, and any single one vetoes the check. This includes a last
		// batch already received, since an empty buffer is then expected.
		return !underrunLogged && hasSpeech && !firstApplyPending &&
				!lastBatchReceived && !forInterrupt;
	}

	/// <summary>
	/// True when the one diagnostic incident (one ERROR log + one Incident, i.e. one
	/// bug-reporter UPLOAD) for an empty-buffer underrun proxy should be added, IF AND ONLY IF no real
	/// forensics overwrite has already been poured over the silence latch
	/// (<paramref name="pouredAheadFrames"/> == 0).
	/// <para>
	/// This is deliberately distinct from
	/// <see cref="ShouldCheckEmptyBuffer"/> (which gates the DETECTION check): an
	/// enriched underrun's forensics (ApplyUnderrunForensics) overwrite-and-pours up to
	/// 20 real buffered frames over the silence IK latch, which is the
	/// pouredAheadFrames==0 == "no IK-veto" trigger this method keys off — so in that
	/// (genuine mid-phrase) case this returns false and does NOT double- or triple-fire
	/// a second independent incident. This guards against a double incident, not a
	/// double check.
	/// </para>
	/// </summary>
	public static bool ShouldLogEmptyBufferUnderrun(bool underrunLogged, int pouredAheadFrames) {
		// For example, 20 poured-ahead frames give false even when nothing was logged yet. It
		// checks neither speech nor batch state, so callers combine it with
		// ShouldCheckEmptyBuffer.
		return !underrunLogged && pouredAheadFrames == 0;
	}
}
