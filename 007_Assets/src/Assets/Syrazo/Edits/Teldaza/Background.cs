/*
 * Drives two procedural background shaders from the CPU. Each component copies its renderers'
 * materials once in Awake. Then, in every LateUpdate, it reads tuning floats and colours back from
 * each material, computes per-iteration or per-plane vector arrays, and writes them back with
 * SetVectorArray. BG_Rainbow turns elapsed level time, speed and a colour shift into two parameter
 * arrays per iteration. BG_Tunnelgrid turns elapsed time into a window of plane IDs, giving each
 * plane a depth, a gradient colour, a value in [0, 1) and a palette colour, plus a spacing value
 * and a fixed sine/cosine pair.
 */
using UnityEngine;
using Unity.Mathematics;

public class BG_Rainbow : MonoBehaviour
{
    public Renderer[] renderers;
    
    /// <summary>
    /// Caps both the shader's _Iterations value and the length of the two uploaded arrays, so
    /// larger iteration counts are clamped to 16.
    /// </summary>
    private const int MaxIterations = 16;
    private Material[] materials;
    /// <summary>
    /// Per-iteration vectors reused every frame for every material; slot i-1 holds the values for
    /// iteration i.
    /// </summary>
    private readonly Vector4[] iterationParams0 = new Vector4[MaxIterations];
    private readonly Vector4[] iterationParams1 = new Vector4[MaxIterations];

    // Cache shader property IDs
    private static class ShaderIDs
    {
        public static readonly int _Iterations = Shader.PropertyToID("_Iterations");
        public static readonly int _IterationParams0 = Shader.PropertyToID("_IterationParams0");
        public static readonly int _IterationParams1 = Shader.PropertyToID("_IterationParams1");
        public static readonly int _Speed = Shader.PropertyToID("_Speed");
        public static readonly int _TimeScale = Shader.PropertyToID("_TimeScale");
        public static readonly int _ColorShift = Shader.PropertyToID("_ColorShift");
    }

    void Awake()
    {
        // Reading Renderer.material gives each renderer its own material instance, so the
        // per-frame writes below affect only these renderers; this array must exist before
        // LateUpdate runs.
        materials = new Material[renderers.Length];
        for (int r = 0; r < renderers.Length; r++)
        {
            materials[r] = renderers[r].material;
        }
    }

    void LateUpdate()
    {
        foreach (Material mat in materials)
        {
            float iterations = mat.GetFloat(ShaderIDs._Iterations);
            // The loop runs for i from 1 while i is below this value, so 16 fills slots 0 to 14
            // and a value of 1 or less writes nothing; unwritten slots keep values from an earlier
            // frame or from the previous material.
            iterations = math.min(iterations, MaxIterations);

            float patternTime = GetPatternTime(mat);
            
            for (int i = 1; i < iterations; i++)
            {
                float fi = i;

                float4 p0 = default;
                // x and y are cosines of phase-shifted time plus (0, 4 - i), all divided by i, so
                // higher iterations get smaller offsets.
                p0.xy = (math.cos(fi * math.float2(0.8f, 0.5f) + patternTime) + math.float2(0.0f, 4.0f - fi)) / fi;
                // For i = 1 this is (4, sin(1) * 0.4); for i = 2 it is (2, sin(2) * 0.2).
                p0.zw = math.float2(4.0f, math.sin(fi) * 0.4f) / fi;
                iterationParams0[i - 1] = p0;

                float4 p1 = default;
                // Adding 1 keeps each channel in [0, 2]; the 0, 2, 4 offsets put the three
                // channels out of phase, and _ColorShift shifts all of them together.
                p1.xyz = math.cos(fi + math.float3(0.0f, 2.0f, 4.0f) + mat.GetFloat(ShaderIDs._ColorShift)) + 1.0f;
                // The divisor is 5 for i = 1 and 2, then i squared from i = 3 on (9, 16, ...), so
                // colour weight falls off for later iterations.
                p1.xyz /= math.max(fi * fi, 5.0f);
                // w is the squared length of p0.zw, floored at 0.0001 so it is never zero.
                p1.w = math.max(math.dot(p0.zw, p0.zw), 0.0001f);
                
                iterationParams1[i - 1] = p1;
            }

            // The full 16-element arrays are uploaded each frame, whatever the clamped iteration
            // count.
            mat.SetVectorArray(ShaderIDs._IterationParams0, iterationParams0);
            mat.SetVectorArray(ShaderIDs._IterationParams1, iterationParams1);
        }
    }

    private static float GetPatternTime(Material material)
    {
        // Seconds since the level loaded, scaled by both _Speed and _TimeScale, so either one set
        // to 0 freezes the pattern.
        return Time.timeSinceLevelLoad 
               * material.GetFloat(ShaderIDs._Speed) 
               * material.GetFloat(ShaderIDs._TimeScale);
    }
}
public class BG_Tunnelgrid : MonoBehaviour
{
    private const int MaxPlanes = 16;
    public Renderer[] renderers;

    private Material[] materials;
    private readonly Vector4[] params0 = new Vector4[MaxPlanes];
    private readonly Vector4[] params1 = new Vector4[MaxPlanes];

    // Cache property IDs to avoid name lookup every frame
    private static class ShaderIDs
    {
        public static readonly int _Params0 = Shader.PropertyToID("_Params0");
        public static readonly int _Params1 = Shader.PropertyToID("_Params1");
        public static readonly int _Planes = Shader.PropertyToID("_Planes");
        public static readonly int _GlobalSpeed = Shader.PropertyToID("_GlobalSpeed");
        public static readonly int _Speed = Shader.PropertyToID("_Speed");
        public static readonly int _Color1 = Shader.PropertyToID("_Color1");
        public static readonly int _Color2 = Shader.PropertyToID("_Color2");
        public static readonly int _Color3 = Shader.PropertyToID("_Color3");
        public static readonly int _PlaneSpacing = Shader.PropertyToID("_PlaneSpacing");
        public static readonly int _Spacing = Shader.PropertyToID("_Spacing");
        public static readonly int _RotationSpeed = Shader.PropertyToID("_RotationSpeed");
        public static readonly int _RotMatParams = Shader.PropertyToID("_RotMatParams");
    }

    void Awake()
    {
        materials = new Material[renderers.Length];
        for (int r = 0; r < renderers.Length; r++)
        {
            materials[r] = renderers[r].material;
        }
    }

    void LateUpdate()
    {
        foreach (Material material in materials)
        {
            float planeCount = material.GetFloat(ShaderIDs._Planes);
            // Clamped so the loop never writes past params0/params1; a non-integer count rounds
            // the loop up, e.g. 3.5 runs i = 0 to 3.
            planeCount = math.min(planeCount, MaxPlanes);
            float time = Time.timeSinceLevelLoad;
            float zOffset = time * material.GetFloat(ShaderIDs._Speed) * material.GetFloat(ShaderIDs._GlobalSpeed) + 10.0f;
            float timeGlobal = time * material.GetFloat(ShaderIDs._GlobalSpeed);
            // Snaps to a multiple of planeCount: with 16 planes and zOffset 10, floor(-0.625) = -1
            // gives startIndex -16 and plane IDs -16 to -1; as zOffset grows the window of IDs
            // moves in steps of planeCount.
            float startIndex = math.floor(-zOffset / planeCount) * planeCount;

            float spacingValue;
            float2 sinCos;
            for (int i = 0; i < planeCount; i++)
            {
                float planeID = startIndex + i;
                
                #region Zposition
                float4 paramValue = default;
                // x oscillates between 15 and 25, each plane's phase offset by its ID.
                paramValue.x = 20f + 5f * math.sin(timeGlobal + planeID);
                #endregion

                paramValue.yzw = GetGradientColor(material, planeID, timeGlobal);
                params0[i] = paramValue;

                #region Rotation
                float4 paramValue1 = default;
                // The fractional part gives a value in [0, 1) that depends only on planeID, so
                // each plane keeps the same value from frame to frame.
                float randomFactor = math.frac(math.sin(math.dot(
                    math.float2(planeID * 0.1f, planeID * 0.7f),
                    math.float2(12.9898f, 78.233f))) * 43758.5453f);
                paramValue1.x = randomFactor;
                #endregion

                // With a = 1.4 and b = 0.7 per channel, each channel lands in [0.7, 2.1], varying
                // with planeID * 0.1.
                paramValue1.yzw = Pal(1.4f, math.float3(1, 1, 1) * 0.7f, math.float3(0.87f, 4.4f, 1.8f), math.float3(3.7f, 2.5f, 1.1f), (planeID) * 0.1f);
                params1[i] = paramValue1;
            }

            material.SetVectorArray(ShaderIDs._Params0, params0);
            material.SetVectorArray(ShaderIDs._Params1, params1);

            // Spacing wobbles by up to 0.02 either side of _Spacing, at a rate of _RotationSpeed
            // times _GlobalSpeed.
            spacingValue = material.GetFloat(ShaderIDs._Spacing) + math.sin(time * material.GetFloat(ShaderIDs._RotationSpeed) * material.GetFloat(ShaderIDs._GlobalSpeed)) * 0.02f;
            material.SetFloat(ShaderIDs._PlaneSpacing, spacingValue);

            sinCos = default;
            // The angle is constant, so this pair is the same every frame; it is sent as x and y,
            // with z and w left at 0.
            math.sincos(0.785398185253143f, out sinCos.x, out sinCos.y);
            material.SetVector(ShaderIDs._RotMatParams, new Vector4(sinCos.x, sinCos.y));
        }
    }

    private static float3 GetGradientColor(Material material, float id, float time)
    {
        // s lies in [0, 1]: the lower half blends _Color1 into _Color2 and the upper half _Color2
        // into _Color3, e.g. s = 0.25 gives the midpoint of c1 and c2, s = 0.75 that of c2 and c3.
        float s = math.sin(id * 0.1f + time) * 0.5f + 0.5f;

        // Only RGB is kept; alpha is dropped.
        float3 c1 = ((float4)(Vector4)material.GetColor(ShaderIDs._Color1)).xyz;
        float3 c2 = ((float4)(Vector4)material.GetColor(ShaderIDs._Color2)).xyz;
        float3 c3 = ((float4)(Vector4)material.GetColor(ShaderIDs._Color3)).xyz;

        float3 result;
        if (s < 0.5f)
        {
            result = math.lerp(c1, c2, s * 2.0f);
        }
        else
        {
            result = math.lerp(c2, c3, (s - 0.5f) * 2.0f);
        }

        return result;
    }

    private static float3 Pal(float a, float3 b, float3 c, float3 d, float e)
    {
        // Each channel is a plus b times a sine, so its range is a minus b to a plus b per
        // channel.
        return a + b * math.sin(6.2831855f * (c * d + e));
    }
}
