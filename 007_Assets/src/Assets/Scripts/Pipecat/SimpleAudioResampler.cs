using System;

/// <summary>Sample-rate conversion by linear interpolation, and float to 16-bit PCM.</summary>
public static class SimpleAudioResampler
{
    /// <summary>
    /// Resamples src (at srcRate) into dst (at dstRate). Returns the samples written:
    /// src.Length * dstRate / srcRate, at most dst.Length.
    /// </summary>
    public static int ResampleLinear(float[] src, int srcRate, float[] dst, int dstRate)
    {
        if (src == null || dst == null || src.Length == 0 || srcRate <= 0 || dstRate <= 0)
            return 0;
        if (srcRate == dstRate)
        {
            int copied = Math.Min(src.Length, dst.Length);
            Array.Copy(src, dst, copied);
            return copied;
        }

        int count = (int)Math.Min(dst.Length, (long)src.Length * dstRate / srcRate);
        double step = (double)srcRate / dstRate;
        int last = src.Length - 1;
        for (int i = 0; i < count; i++)
        {
            double position = i * step;
            int index = (int)position;
            float fraction = (float)(position - index);
            float a = src[Math.Min(index, last)];
            float b = src[Math.Min(index + 1, last)];
            dst[i] = a + (b - a) * fraction;
        }
        return count;
    }

    /// <summary>Converts count floats (clamped to [-1, 1]) to 16-bit PCM.</summary>
    public static void FloatsToPcm16(short[] dst, int dstOffset, float[] src, int srcOffset, int count)
    {
        for (int i = 0; i < count; i++)
        {
            float v = Math.Clamp(src[srcOffset + i], -1f, 1f);
            dst[dstOffset + i] = (short)MathF.Round(v * short.MaxValue);
        }
    }
}
