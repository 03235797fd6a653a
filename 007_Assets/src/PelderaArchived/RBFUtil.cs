/*
 * Quaternion helpers for RBF features. ConvertToParent and ConvertToLocal turn a chain of per-link
 * rotations into running products and back. Encode takes the rotation relative to qRef and maps it
 * with Log to an axis-times-angle vector; Decode applies Exp and multiplies by qRef. GetSample and
 * Decode pack and unpack lists as three doubles per rotation, while GetSampleRaw and DecodeRaw use
 * four.
 */
using System.Collections.Generic;
using UnityEngine;

public class RBFUtil
{
    public static List<Quaternion> ConvertToParent(List<Quaternion> rotations, Quaternion parent)
    {
        var result = new List<Quaternion>();
        for (int i = 0; i < rotations.Count; i++)
        {
            // Each result feeds the next step. Example: three 10 degree turns about one axis give
            // 10, 20 and 30 degrees.
            var r = parent * rotations[i];
            parent = r;
            result.Add(r);
        }

        return result;
    }

    public static List<Quaternion> ConvertToLocal(List<Quaternion> rotations, Quaternion parent)
    {
        var result = new List<Quaternion>();
        for (int i = 0; i < rotations.Count; i++)
        {
            // Each output is relative to the previous input, so ConvertToParent with the same
            // starting parent returns the original list.
            var r = Quaternion.Inverse(parent) * rotations[i];
            parent = rotations[i];
            result.Add(r);
        }

        return result;
    }

    public static double[] GetSample(List<Quaternion> rotations, Quaternion qRef)
    {
        var result = new double[rotations.Count * 3];

        for (int i = 0; i < rotations.Count; i++)
        {
            var qRel = rotations[i];

            var e = Encode(qRel, qRef);
            result[i * 3] = e.x;
            result[i * 3 + 1] = e.y;
            result[i * 3 + 2] = e.z;
        }

        return result;
    }

    public static List<Quaternion> Decode(double[] result, Quaternion qRef)
    {
        var rotations = new List<Quaternion>();
        for (int i = 0; i < result.Length; i += 3)
        {
            var ex = result[i];
            var ey = result[i + 1];
            var ez = result[i + 2];

            var q = Decode(new Vector3((float)ex, (float)ey, (float)ez), qRef);

            rotations.Add(q);
        }

        return rotations;
    }

    // raw-quaternion point (RAW_LOCAL_SPACE): 4 floats written verbatim, just normalized back
    public static List<Quaternion> DecodeRaw(double[] val, Quaternion qRef)
    {
        // qRef is not read here or in GetSampleRaw, and neither method flips signs; values are
        // only normalized.
        var rotations = new List<Quaternion>();
        for (int i = 0; i < val.Length; i += 4)
        {
            var q = new Quaternion((float)val[i], (float)val[i + 1], (float)val[i + 2], (float)val[i + 3]);
            q.Normalize();
            rotations.Add(q);
        }

        return rotations;
    }

    public static double[] GetSampleRaw(List<Quaternion> rotations, Quaternion qRef)
    {
        var result = new double[rotations.Count * 4];
        for (int i = 0; i < rotations.Count; i++)
        {
            var q = rotations[i];
            q.Normalize();
            result[i * 4] = q.x;
            result[i * 4 + 1] = q.y;
            result[i * 4 + 2] = q.z;
            result[i * 4 + 3] = q.w;
        }

        return result;
    }

    public static Vector3 Log(Quaternion q)
    {
        q = Quaternion.Normalize(q);
        // Example: 90 degrees about y is (0, 0.7071, 0, 0.7071); theta is pi / 2, and dividing by
        // 0.7071 gives axis (0, 1, 0), so the result is (0, pi / 2, 0).
        float theta = 2 * Mathf.Acos(q.w);
        float sinThetaOver2 = Mathf.Sqrt(1 - q.w * q.w);

        // Near the identity the sine approaches zero, so the components are used unscaled instead
        // of being divided by it.
        return (sinThetaOver2 < .001f
            ? new Vector3(q.x, q.y, q.z)
            : new Vector3(q.x / sinThetaOver2, q.y / sinThetaOver2, q.z / sinThetaOver2)
        ) * theta;
    }

    public static Quaternion Exp(Vector3 v)
    {
        float mag = v.magnitude;
        // Magnitudes below 0.001 radians, about 0.057 degrees, decode to the identity.
        if (mag < 1e-3f) return Quaternion.identity;

        Vector3 axis = v / mag;
        float sin = Mathf.Sin(mag * .5f), cos = Mathf.Cos(mag * .5f);
        return new Quaternion(axis.x * sin, axis.y * sin, axis.z * sin, cos);
    }

    // covert q to q_rel
    public static Vector3 Encode(Quaternion q, Quaternion qRef) => Log(Quaternion.Inverse(qRef) * q);

    // inverse of Encode: q = qRef * Exp(v)
    public static Quaternion Decode(Vector3 v, Quaternion qRef) => qRef * Exp(v);
}
