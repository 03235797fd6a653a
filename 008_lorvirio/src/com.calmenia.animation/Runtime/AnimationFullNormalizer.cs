/*
 * Runs the plugin's full-animation normalization on one keyframe buffer and returns the result as
 * a new float array. It creates a plugin context, sets the acceleration mode, loads the models and
 * normalizes into an output buffer as long as the input. The context is destroyed in every case.
 * Null input, a non-positive frameCount or any failing plugin step gives null instead of an array.
 */
using System;
using UnityEngine;

public static class AnimationFullNormalizer
{
    public static float[] Normalize(float[] keyframes, int frameCount, string acceleration = "dml")
    {
        if (keyframes == null || frameCount <= 0)
        {
            return null;
        }

        // A zero handle means no context was created, so there is nothing to destroy and the
        // method returns before the try.
        IntPtr ctx = AnimationPluginFunctions.ANI_Create();
        if (ctx == IntPtr.Zero)
        {
            return null;
        }

        // The finally destroys the context on every exit from here on, including the early null
        // returns and any exception from the plugin calls.
        try
        {
            AnimationPluginFunctions.ANI_SetAcceleration(ctx, acceleration);
            if (AnimationPluginFunctions.ANI_LoadModels(ctx) == 0)
            {
                return null;
            }

            // Capacity passed to the plugin equals the input length, so the normalized data is
            // assumed to be no larger than the keyframes.
            float[] normalized = new float[keyframes.Length];
            
            if (AnimationPluginFunctions.ANI_NormalizeFullAnimation(
                ctx,
                keyframes,
                frameCount,
                normalized,
                normalized.Length,
                out int normalizedFloatCount
            ) == 0 || normalizedFloatCount <= 0)
            {
                return null;
            }

            // The plugin reports how many floats it wrote. When it filled the whole buffer, that
            // buffer is returned without copying.
            if (normalizedFloatCount == normalized.Length)
            {
                return normalized;
            }

            // A shorter result is copied into an exact-size array: for 100 input floats and a
            // reported count of 80, the caller gets an 80-float array.
            float[] trimmed = new float[normalizedFloatCount];
            Array.Copy(normalized, trimmed, normalizedFloatCount);
            return trimmed;
        }
        finally
        {
            AnimationPluginFunctions.ANI_Destroy(ctx);
        }
    }
}
