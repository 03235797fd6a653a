using System;
using Unity.Collections;
using UnityEngine;

/// <summary>
/// RBF evaluator for corrective bones: <c>Σ_p weight_p · K(dist(input, point_p), kernel, epsilon)</c>.
/// Returns a density-space displacement vector (length = asset outputDimension). Caller decodes per bone.
/// </summary>
public static class CorrectiveTransformer
{
	/// <summary>
	/// Allocation-free form, for per-frame Play Mode use. <paramref name="point"/> must already be in the
	/// asset's point layout. <paramref name="controlPoints"/> is N*inDim flat floats; <paramref name="weights"/>
	/// is N*outDim flat row-major; <paramref name="displacement"/> is written with length outDim.
	/// </summary>
	public static void Evaluate(NativeArray<float> point, NativeArray<float> controlPoints, NativeArray<float> weights,
		int inDim, int outDim, RBFOptions options, NativeArray<double> displacement)
	{
		if (point.Length != inDim) {
			throw new ArgumentException($"point.Length {point.Length} != inDim {inDim}");
		}
		// The output buffer is supplied by the caller, so its length is checked too.
		if (displacement.Length != outDim) {
			throw new ArgumentException($"displacement.Length {displacement.Length} != outDim {outDim}");
		}
		// Integer division, e.g. 40 floats with inDim 8 gives 5 control points. Init rejects an
		// inputDimension of 0 before this is reached.
		int n = controlPoints.Length / inDim;
		if (weights.Length != n * outDim) {
			throw new ArgumentException($"weights.Length {weights.Length} != n*outDim ({n}*{outDim}).");
		}

		// The scratch buffer is reused across frames, so the previous sum must be cleared.
		for (int j = 0; j < outDim; j++) {
			displacement[j] = 0;
		}

		for (int p = 0; p < n; p++) {
			// GetSubArray gives a view of point p's inDim floats without copying.
			double d = RBFDistanceSolver.GetDistance(point, controlPoints.GetSubArray(p * inDim, inDim), options.distanceType);
			double k = RBFKernel.Compute(d, options.kernelType, options.epsilon);

			int wOff = p * outDim;
			for (int j = 0; j < outDim; j++) {
				// Row p of weights is outDim wide. Each output accumulates kernel × weight over
				// all points.
				displacement[j] += k * weights[wOff + j];
			}
		}
	}

	/// <summary>
	/// Allocating form for editor preview / triage loops, where GC pressure is not a concern.
	/// </summary>
	public static double[] Evaluate(double[] point, double[] controlPoints, double[] weights, int inDim, int outDim, RBFOptions options)
	{
		if (point.Length != inDim) {
			throw new ArgumentException($"point.Length {point.Length} != inDim {inDim}");
		}
		int n = controlPoints.Length / inDim;
		if (weights.Length != n * outDim) {
			throw new ArgumentException($"weights.Length {weights.Length} != n*outDim ({n}*{outDim}).");
		}

		// New arrays start at zero, so no clear loop is needed. pointData is reused for every
		// control point.
		double[] displacement = new double[outDim];
		double[] pointData = new double[inDim];
		// Resolved once, outside the per-point loop.
		IRBFDistanceSolver solver = RBFDistanceSolver.GetDistanceSolver(options.distanceType);
		for (int p = 0; p < n; p++) {
			for (int i = 0; i < inDim; i++) {
				pointData[i] = controlPoints[p * inDim + i];
			}
			double d = solver.GetDistance(point, pointData);
			double k = RBFKernel.Compute(d, options.kernelType, options.epsilon);

			int wOff = p * outDim;
			for (int j = 0; j < outDim; j++) {
				displacement[j] += k * weights[wOff + j];
			}
		}
		return displacement;
	}

	/// <summary>
	/// Reads only the first three doubles of a slot, the rotation log.
	/// </summary>
	public static Quaternion DecodeSlot(NativeArray<double> displacement, int slotOffset, Quaternion rest)
	{
		Vector3 logOffset = new Vector3(
			(float)displacement[slotOffset + 0],
			(float)displacement[slotOffset + 1],
			(float)displacement[slotOffset + 2]);
		// Exp(Log(q)) == q is the round trip that defines the corrective pair, so EncodeCorrectiveDelta and
		// DecodeSlot must agree on (angleRad * unitDirection). RBFUtil.Decode's contract.
		return RBFUtil.Decode(logOffset, rest);
	}

	/// <summary>
	/// Must decode exactly like the NativeArray overload so editor previews match runtime.
	/// </summary>
	public static Quaternion DecodeSlot(double[] displacement, int slotOffset, Quaternion rest)
	{
		Vector3 logOffset = new Vector3(
			(float)displacement[slotOffset + 0],
			(float)displacement[slotOffset + 1],
			(float)displacement[slotOffset + 2]);
		return RBFUtil.Decode(logOffset, rest);
	}

	// Decode three floats at a raw array offset. The decoder only indexes displacement[offset..+2], and
	// EncodeCorrectiveDelta lays each slot out at i * 9 (rotation, then position at +3, then scale at +6),
	// so a caller decoding bone i passes i * 9 + 3 for position and i * 9 + 6 for scale.
	public static Vector3 DecodePosition(NativeArray<double> displacement, int offset, Vector3 restPos)
	{
		return restPos + new Vector3(
			(float)displacement[offset + 0],
			(float)displacement[offset + 1],
			(float)displacement[offset + 2]);
	}

	public static Vector3 DecodePosition(double[] displacement, int offset, Vector3 restPos)
	{
		return restPos + new Vector3(
			(float)displacement[offset + 0],
			(float)displacement[offset + 1],
			(float)displacement[offset + 2]);
	}

	public static Vector3 DecodeScale(NativeArray<double> displacement, int offset, Vector3 restScale)
	{
		return restScale + new Vector3(
			(float)displacement[offset + 0],
			(float)displacement[offset + 1],
			(float)displacement[offset + 2]);
	}

	public static Vector3 DecodeScale(double[] displacement, int offset, Vector3 restScale)
	{
		return restScale + new Vector3(
			(float)displacement[offset + 0],
			(float)displacement[offset + 1],
			(float)displacement[offset + 2]);
	}
}
