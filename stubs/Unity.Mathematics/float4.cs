// Stand-in for Unity.Mathematics: 4D float vector with component-wise math and the swizzles the project uses.
using UnityEngine;

namespace Unity.Mathematics
{
    public struct float4
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public static readonly float4 zero;

        public float4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public float4(float3 xyz, float w)
        {
            x = xyz.x;
            y = xyz.y;
            z = xyz.z;
            this.w = w;
        }

        public float4(float v)
        {
            x = v;
            y = v;
            z = v;
            w = v;
        }

        public float3 xyz
        {
            get => new float3(x, y, z);
            set { x = value.x; y = value.y; z = value.z; }
        }

        public float3 yzw
        {
            get => new float3(y, z, w);
            set { y = value.x; z = value.y; w = value.z; }
        }

        public float2 xy
        {
            get => new float2(x, y);
            set { x = value.x; y = value.y; }
        }

        public float2 zw
        {
            get => new float2(z, w);
            set { z = value.x; w = value.y; }
        }

        public static implicit operator float4(float v) => new float4(v);
        public static implicit operator float4(Vector4 v) => new float4(v.x, v.y, v.z, v.w);
        public static implicit operator Vector4(float4 v) => new Vector4(v.x, v.y, v.z, v.w);

        public static float4 operator +(float4 a, float4 b) => new float4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
        public static float4 operator -(float4 a, float4 b) => new float4(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w);
        public static float4 operator *(float4 a, float4 b) => new float4(a.x * b.x, a.y * b.y, a.z * b.z, a.w * b.w);
        public static float4 operator /(float4 a, float4 b) => new float4(a.x / b.x, a.y / b.y, a.z / b.z, a.w / b.w);
        public static float4 operator -(float4 a) => new float4(-a.x, -a.y, -a.z, -a.w);

        public override string ToString() => $"float4({x}f, {y}f, {z}f, {w}f)";
    }
}
