// Stand-in for Unity.Mathematics: the math functions the project calls, with the real package's formulas.
namespace Unity.Mathematics
{
    public static class math
    {
        public enum RotationOrder : byte
        {
            XYZ,
            XZY,
            YXZ,
            YZX,
            ZXY,
            ZYX,
            Default = ZXY,
        }

        public const float PI = 3.14159265358979323846f;
        public const float TAU = 6.28318530717958647692f;
        const float FLT_MIN_NORMAL = 1.175494351e-38f;

        public static float2 float2(float x, float y) => new float2(x, y);
        public static float3 float3(float x, float y, float z) => new float3(x, y, z);

        public static float3 up() => new float3(0f, 1f, 0f);

        public static float abs(float x) => System.MathF.Abs(x);
        public static float3 abs(float3 x) => new float3(abs(x.x), abs(x.y), abs(x.z));

        public static int min(int x, int y) => x < y ? x : y;
        public static float min(float x, float y) => float.IsNaN(y) || x < y ? x : y;
        public static float3 min(float3 x, float3 y) => new float3(min(x.x, y.x), min(x.y, y.y), min(x.z, y.z));
        public static float4 min(float4 x, float4 y) => new float4(min(x.x, y.x), min(x.y, y.y), min(x.z, y.z), min(x.w, y.w));

        public static int max(int x, int y) => x > y ? x : y;
        public static float max(float x, float y) => float.IsNaN(y) || x > y ? x : y;
        public static float3 max(float3 x, float3 y) => new float3(max(x.x, y.x), max(x.y, y.y), max(x.z, y.z));

        public static int clamp(int x, int a, int b) => max(a, min(b, x));
        public static float clamp(float x, float a, float b) => max(a, min(b, x));
        public static float3 clamp(float3 x, float3 a, float3 b) => max(a, min(b, x));
        public static double clamp(double x, double a, double b) => System.Math.Max(a, System.Math.Min(b, x));

        public static float saturate(float x) => clamp(x, 0f, 1f);

        public static float lerp(float x, float y, float s) => x + s * (y - x);
        public static float2 lerp(float2 x, float2 y, float s) => x + s * (y - x);
        public static float3 lerp(float3 x, float3 y, float s) => x + s * (y - x);
        public static float4 lerp(float4 x, float4 y, float s) => x + s * (y - x);

        public static float sign(float x) => (x > 0f ? 1f : 0f) - (x < 0f ? 1f : 0f);
        public static float floor(float x) => System.MathF.Floor(x);
        public static float ceil(float x) => System.MathF.Ceiling(x);
        public static float frac(float x) => x - floor(x);
        public static float exp(float x) => System.MathF.Exp(x);
        public static float sqrt(float x) => System.MathF.Sqrt(x);
        public static double sqrt(double x) => System.Math.Sqrt(x);
        public static float4 sqrt(float4 x) => new float4(sqrt(x.x), sqrt(x.y), sqrt(x.z), sqrt(x.w));
        public static float rsqrt(float x) => 1f / sqrt(x);
        public static float tan(float x) => System.MathF.Tan(x);
        public static float sin(float x) => System.MathF.Sin(x);
        public static float3 sin(float3 x) => new float3(sin(x.x), sin(x.y), sin(x.z));
        public static float cos(float x) => System.MathF.Cos(x);
        public static float2 cos(float2 x) => new float2(cos(x.x), cos(x.y));
        public static float3 cos(float3 x) => new float3(cos(x.x), cos(x.y), cos(x.z));
        public static float4 cos(float4 x) => new float4(cos(x.x), cos(x.y), cos(x.z), cos(x.w));
        public static float acos(float x) => System.MathF.Acos(x);
        public static float atan2(float y, float x) => System.MathF.Atan2(y, x);

        public static void sincos(float x, out float s, out float c)
        {
            s = sin(x);
            c = cos(x);
        }

        public static void sincos(float3 x, out float3 s, out float3 c)
        {
            s = new float3(sin(x.x), sin(x.y), sin(x.z));
            c = new float3(cos(x.x), cos(x.y), cos(x.z));
        }

        public static float radians(float x) => x * 0.0174532925f;
        public static float3 radians(float3 x) => x * 0.0174532925f;
        public static float degrees(float x) => x * 57.295779513f;

        public static float dot(float2 x, float2 y) => x.x * y.x + x.y * y.y;
        public static float dot(float3 x, float3 y) => x.x * y.x + x.y * y.y + x.z * y.z;
        public static float dot(float4 x, float4 y) => x.x * y.x + x.y * y.y + x.z * y.z + x.w * y.w;
        public static float dot(quaternion a, quaternion b) => dot(a.value, b.value);

        public static float3 cross(float3 x, float3 y) => new float3(x.y * y.z - x.z * y.y, x.z * y.x - x.x * y.z, x.x * y.y - x.y * y.x);

        public static float length(float2 x) => sqrt(dot(x, x));
        public static float length(float3 x) => sqrt(dot(x, x));
        public static float lengthsq(float3 x) => dot(x, x);
        public static float lengthsq(float4 x) => dot(x, x);
        public static float distance(float2 x, float2 y) => length(y - x);
        public static float distance(float3 x, float3 y) => length(y - x);

        public static float3 normalize(float3 x) => rsqrt(dot(x, x)) * x;

        public static quaternion normalize(quaternion q)
        {
            float4 x = q.value;
            return new quaternion(rsqrt(dot(x, x)) * x);
        }

        public static float3 normalizesafe(float3 x, float3 defaultvalue = new float3())
        {
            float len = dot(x, x);
            return len > FLT_MIN_NORMAL ? x * rsqrt(len) : defaultvalue;
        }

        public static float4 normalizesafe(float4 x, float4 defaultvalue = new float4())
        {
            float len = dot(x, x);
            return len > FLT_MIN_NORMAL ? x * rsqrt(len) : defaultvalue;
        }

        public static quaternion mul(quaternion a, quaternion b)
        {
            float4 p = a.value;
            float4 q = b.value;
            return new quaternion(
                p.w * q.x + p.x * q.w + p.y * q.z - p.z * q.y,
                p.w * q.y + p.y * q.w + p.z * q.x - p.x * q.z,
                p.w * q.z + p.z * q.w + p.x * q.y - p.y * q.x,
                p.w * q.w - p.x * q.x - p.y * q.y - p.z * q.z);
        }

        public static float3 mul(quaternion q, float3 v)
        {
            float3 t = 2f * cross(q.value.xyz, v);
            return v + q.value.w * t + cross(q.value.xyz, t);
        }

        public static float4 mul(float4x4 a, float4 b) => a.c0 * b.x + a.c1 * b.y + a.c2 * b.z + a.c3 * b.w;

        public static quaternion inverse(quaternion q)
        {
            float4 x = q.value;
            return new quaternion(1f / dot(x, x) * x * new float4(-1f, -1f, -1f, 1f));
        }

        public static float4x4 inverse(float4x4 m)
        {
            float[] a =
            {
                m.c0.x, m.c0.y, m.c0.z, m.c0.w,
                m.c1.x, m.c1.y, m.c1.z, m.c1.w,
                m.c2.x, m.c2.y, m.c2.z, m.c2.w,
                m.c3.x, m.c3.y, m.c3.z, m.c3.w,
            };
            float[] r = new float[16];
            r[0] = a[5] * a[10] * a[15] - a[5] * a[11] * a[14] - a[9] * a[6] * a[15] + a[9] * a[7] * a[14] + a[13] * a[6] * a[11] - a[13] * a[7] * a[10];
            r[4] = -a[4] * a[10] * a[15] + a[4] * a[11] * a[14] + a[8] * a[6] * a[15] - a[8] * a[7] * a[14] - a[12] * a[6] * a[11] + a[12] * a[7] * a[10];
            r[8] = a[4] * a[9] * a[15] - a[4] * a[11] * a[13] - a[8] * a[5] * a[15] + a[8] * a[7] * a[13] + a[12] * a[5] * a[11] - a[12] * a[7] * a[9];
            r[12] = -a[4] * a[9] * a[14] + a[4] * a[10] * a[13] + a[8] * a[5] * a[14] - a[8] * a[6] * a[13] - a[12] * a[5] * a[10] + a[12] * a[6] * a[9];
            r[1] = -a[1] * a[10] * a[15] + a[1] * a[11] * a[14] + a[9] * a[2] * a[15] - a[9] * a[3] * a[14] - a[13] * a[2] * a[11] + a[13] * a[3] * a[10];
            r[5] = a[0] * a[10] * a[15] - a[0] * a[11] * a[14] - a[8] * a[2] * a[15] + a[8] * a[3] * a[14] + a[12] * a[2] * a[11] - a[12] * a[3] * a[10];
            r[9] = -a[0] * a[9] * a[15] + a[0] * a[11] * a[13] + a[8] * a[1] * a[15] - a[8] * a[3] * a[13] - a[12] * a[1] * a[11] + a[12] * a[3] * a[9];
            r[13] = a[0] * a[9] * a[14] - a[0] * a[10] * a[13] - a[8] * a[1] * a[14] + a[8] * a[2] * a[13] + a[12] * a[1] * a[10] - a[12] * a[2] * a[9];
            r[2] = a[1] * a[6] * a[15] - a[1] * a[7] * a[14] - a[5] * a[2] * a[15] + a[5] * a[3] * a[14] + a[13] * a[2] * a[7] - a[13] * a[3] * a[6];
            r[6] = -a[0] * a[6] * a[15] + a[0] * a[7] * a[14] + a[4] * a[2] * a[15] - a[4] * a[3] * a[14] - a[12] * a[2] * a[7] + a[12] * a[3] * a[6];
            r[10] = a[0] * a[5] * a[15] - a[0] * a[7] * a[13] - a[4] * a[1] * a[15] + a[4] * a[3] * a[13] + a[12] * a[1] * a[7] - a[12] * a[3] * a[5];
            r[14] = -a[0] * a[5] * a[14] + a[0] * a[6] * a[13] + a[4] * a[1] * a[14] - a[4] * a[2] * a[13] - a[12] * a[1] * a[6] + a[12] * a[2] * a[5];
            r[3] = -a[1] * a[6] * a[11] + a[1] * a[7] * a[10] + a[5] * a[2] * a[11] - a[5] * a[3] * a[10] - a[9] * a[2] * a[7] + a[9] * a[3] * a[6];
            r[7] = a[0] * a[6] * a[11] - a[0] * a[7] * a[10] - a[4] * a[2] * a[11] + a[4] * a[3] * a[10] + a[8] * a[2] * a[7] - a[8] * a[3] * a[6];
            r[11] = -a[0] * a[5] * a[11] + a[0] * a[7] * a[9] + a[4] * a[1] * a[11] - a[4] * a[3] * a[9] - a[8] * a[1] * a[7] + a[8] * a[3] * a[5];
            r[15] = a[0] * a[5] * a[10] - a[0] * a[6] * a[9] - a[4] * a[1] * a[10] + a[4] * a[2] * a[9] + a[8] * a[1] * a[6] - a[8] * a[2] * a[5];
            float invDet = 1f / (a[0] * r[0] + a[1] * r[4] + a[2] * r[8] + a[3] * r[12]);
            return new float4x4(
                new float4(r[0], r[1], r[2], r[3]) * invDet,
                new float4(r[4], r[5], r[6], r[7]) * invDet,
                new float4(r[8], r[9], r[10], r[11]) * invDet,
                new float4(r[12], r[13], r[14], r[15]) * invDet);
        }

        public static quaternion nlerp(quaternion q1, quaternion q2, float t)
        {
            if (dot(q1, q2) < 0f)
            {
                q2.value = -q2.value;
            }
            return normalize(new quaternion(lerp(q1.value, q2.value, t)));
        }

        public static quaternion slerp(quaternion q1, quaternion q2, float t)
        {
            float dt = dot(q1, q2);
            if (dt < 0f)
            {
                dt = -dt;
                q2.value = -q2.value;
            }
            if (dt < 0.9995f)
            {
                float angle = acos(dt);
                float s = rsqrt(1f - dt * dt);
                float w1 = sin(angle * (1f - t)) * s;
                float w2 = sin(angle * t) * s;
                return new quaternion(q1.value * w1 + q2.value * w2);
            }
            return nlerp(q1, q2, t);
        }
    }
}
