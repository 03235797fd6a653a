/*
 * Computes the discrete Fourier transform of a complex array in place: the samples are split into
 * even and odd halves, each half is transformed recursively, and the halves are recombined with
 * twiddle factors.
 */
using System.Numerics;

public class CooleyTukeyFFT
{
    public static void FFT(Complex[] buffer)
    {
        int n = buffer.Length;
        if (n <= 1) return;

        Complex[] even = new Complex[n / 2];
        Complex[] odd = new Complex[n / 2];

        for (int i = 0; i < n / 2; i++)
        {
            even[i] = buffer[i * 2];
            odd[i] = buffer[i * 2 + 1];
        }

        FFT(even);
        FFT(odd);

        for (int i = 0; i < n / 2; i++)
        {
            // For n = 4 and i = 1, the angle is -π/2.
            double angle = -2.0 * i * System.Math.PI / n;
            Complex factor = new Complex(System.Math.Cos(angle), System.Math.Sin(angle)) * odd[i];

            buffer[i] = even[i] + factor;
            buffer[i + n / 2] = even[i] - factor;
        }
    }
}
