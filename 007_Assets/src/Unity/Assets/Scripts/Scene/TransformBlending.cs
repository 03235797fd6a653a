/*
 * On each LateUpdate, places this transform at the weighted blend of the world positions and
 * rotations of its sources.
 */
using Unity.Mathematics;
using UnityEngine;

public class TransformBlending : MonoBehaviour
{
    [System.Serializable]
    private struct SourceWeight
    {
        public Transform source;
        [Range(0f, 1f)]
        public float weight;
    }

    [SerializeField]
    private SourceWeight[] sourceWeights;

    void LateUpdate()
    {
        var blendedPosition = float3.zero;
        var blendedRotation = float4.zero;

        foreach (var sourceWeight in sourceWeights)
        {
            sourceWeight.source.GetPositionAndRotation(
                out var sourcePosition,
                out var sourceRotation
            );

            // Weights are not normalized. Two sources at 0.5 give their midpoint, while two at 0.3
            // pull the result toward the origin.
            blendedPosition += (float3)sourcePosition * sourceWeight.weight;
            var rotationValue = ((quaternion)sourceRotation).value;
            // A quaternion and its negation are the same rotation. Flipping one that points away
            // from the running sum keeps opposite-signed sources from cancelling.
            if (math.dot(blendedRotation, rotationValue) < 0f)
                rotationValue = -rotationValue;
            blendedRotation += rotationValue * sourceWeight.weight;
        }

        // Normalizing makes the result a unit quaternion, so only the rotation weights relative to
        // each other matter.
        blendedRotation = math.normalizesafe(blendedRotation);

        transform.SetPositionAndRotation(
            (Vector3)blendedPosition,
            new Quaternion(
                blendedRotation.x,
                blendedRotation.y,
                blendedRotation.z,
                blendedRotation.w
            )
        );
    }
}
