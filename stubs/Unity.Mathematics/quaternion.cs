// Stand-in for Unity.Mathematics: rotation quaternion stored as float4 value, with the real package's constructions.
using UnityEngine;

namespace Unity.Mathematics
{
    public struct quaternion
    {
        public float4 value;

        public static readonly quaternion identity = new quaternion(0f, 0f, 0f, 1f);

        public quaternion(float x, float y, float z, float w)
        {
            value = new float4(x, y, z, w);
        }

        public quaternion(float4 value)
        {
            this.value = value;
        }

        public static implicit operator quaternion(Quaternion q) => new quaternion(q.x, q.y, q.z, q.w);
        public static implicit operator Quaternion(quaternion q) => new Quaternion(q.value.x, q.value.y, q.value.z, q.value.w);

        public static quaternion AxisAngle(float3 axis, float angle)
        {
            math.sincos(0.5f * angle, out float s, out float c);
            return new quaternion(new float4(axis * s, c));
        }

        static quaternion EulerXYZ(float3 xyz)
        {
            math.sincos(0.5f * xyz, out float3 s, out float3 c);
            return new quaternion(
                s.x * c.y * c.z - s.y * s.z * c.x,
                s.y * c.x * c.z + s.x * s.z * c.y,
                s.z * c.x * c.y - s.x * s.y * c.z,
                c.x * c.y * c.z + s.y * s.z * s.x);
        }

        static quaternion EulerXZY(float3 xyz)
        {
            math.sincos(0.5f * xyz, out float3 s, out float3 c);
            return new quaternion(
                s.x * c.y * c.z + s.y * s.z * c.x,
                s.y * c.x * c.z + s.x * s.z * c.y,
                s.z * c.x * c.y - s.x * s.y * c.z,
                c.x * c.y * c.z - s.y * s.z * s.x);
        }

        static quaternion EulerYXZ(float3 xyz)
        {
            math.sincos(0.5f * xyz, out float3 s, out float3 c);
            return new quaternion(
                s.x * c.y * c.z - s.y * s.z * c.x,
                s.y * c.x * c.z + s.x * s.z * c.y,
                s.z * c.x * c.y + s.x * s.y * c.z,
                c.x * c.y * c.z - s.y * s.z * s.x);
        }

        static quaternion EulerYZX(float3 xyz)
        {
            math.sincos(0.5f * xyz, out float3 s, out float3 c);
            return new quaternion(
                s.x * c.y * c.z - s.y * s.z * c.x,
                s.y * c.x * c.z - s.x * s.z * c.y,
                s.z * c.x * c.y + s.x * s.y * c.z,
                c.x * c.y * c.z + s.y * s.z * s.x);
        }

        static quaternion EulerZXY(float3 xyz)
        {
            math.sincos(0.5f * xyz, out float3 s, out float3 c);
            return new quaternion(
                s.x * c.y * c.z + s.y * s.z * c.x,
                s.y * c.x * c.z - s.x * s.z * c.y,
                s.z * c.x * c.y - s.x * s.y * c.z,
                c.x * c.y * c.z + s.y * s.z * s.x);
        }

        static quaternion EulerZYX(float3 xyz)
        {
            math.sincos(0.5f * xyz, out float3 s, out float3 c);
            return new quaternion(
                s.x * c.y * c.z + s.y * s.z * c.x,
                s.y * c.x * c.z - s.x * s.z * c.y,
                s.z * c.x * c.y + s.x * s.y * c.z,
                c.x * c.y * c.z - s.y * s.x * s.z);
        }

        public static quaternion Euler(float3 xyz, math.RotationOrder order = math.RotationOrder.ZXY)
        {
            switch (order)
            {
                case math.RotationOrder.XYZ: return EulerXYZ(xyz);
                case math.RotationOrder.XZY: return EulerXZY(xyz);
                case math.RotationOrder.YXZ: return EulerYXZ(xyz);
                case math.RotationOrder.YZX: return EulerYZX(xyz);
                case math.RotationOrder.ZXY: return EulerZXY(xyz);
                case math.RotationOrder.ZYX: return EulerZYX(xyz);
                default: return identity;
            }
        }

        public static quaternion LookRotation(float3 forward, float3 up)
        {
            float3 t = math.normalize(math.cross(up, forward));
            return FromColumns(t, math.cross(forward, t), forward);
        }

        static quaternion FromColumns(float3 u, float3 v, float3 w)
        {
            const uint S = 0x80000000;
            uint uSign = AsUint(u.x) & S;
            float t = v.y + AsFloat(AsUint(w.z) ^ uSign);
            uint uMask = (uint)((int)uSign >> 31);
            uint tMask = (uint)(AsInt(t) >> 31);
            float tr = 1f + math.abs(u.x);
            uint[] flips =
            {
                0u ^ (tMask & S),
                S ^ (uMask & S) ^ (tMask & S),
                S ^ (tMask & S),
                S ^ (uMask & S),
            };
            float[] a = { tr, u.y, w.x, v.z };
            float[] b = { t, v.x, u.z, w.y };
            float[] q = new float[4];
            for (int i = 0; i < 4; i++)
            {
                q[i] = a[i] + AsFloat(AsUint(b[i]) ^ flips[i]);
            }
            if (uMask != 0)
            {
                q = new[] { q[2], q[3], q[0], q[1] };
            }
            if (tMask == 0)
            {
                q = new[] { q[3], q[2], q[1], q[0] };
            }
            return math.normalize(new quaternion(q[0], q[1], q[2], q[3]));
        }

        static uint AsUint(float f) => System.BitConverter.SingleToUInt32Bits(f);
        static int AsInt(float f) => System.BitConverter.SingleToInt32Bits(f);
        static float AsFloat(uint u) => System.BitConverter.UInt32BitsToSingle(u);

        public override string ToString() => $"quaternion({value.x}f, {value.y}f, {value.z}f, {value.w}f)";
    }
}
