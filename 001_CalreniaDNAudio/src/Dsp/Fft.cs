namespace Calrenia.DN.Audio.Dsp;

/// <summary>
/// In-place Cooley–Tukey FFT of a power-of-two size. Allocation-free;
/// the caller owns the buffers and reuses them across frames.
/// </summary>
internal static class Fft
{
    /// <summary>
    /// <paramref name="re"/>/<paramref name="im"/> hold the real and
    /// imaginary parts; both must be the same power-of-two length.
    /// </summary>
    public static void Transform(double[] re, double[] im)
    {
        // Assumes im has the same length and that n is a power of two; any other length gives a
        // wrong permutation silently.
        var n = re.Length;

        // Bit-reversal permutation.
        for (int i = 1, j = 0; i < n; i++)
        {
            var bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1)
            {
                j ^= bit;
            }

            // j is i's bit-reversed index; swapping only when i < j keeps every pair from being
            // swapped twice.
            j ^= bit;
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }

        // Butterfly stages double in span, 2, 4, 8 up to n, so a 2048-point frame runs 11 stages.
        for (var length = 2; length <= n; length <<= 1)
        {
            var angle = -2.0 * Math.PI / length;
            var cosStep = Math.Cos(angle);
            var sinStep = Math.Sin(angle);

            for (var start = 0; start < n; start += length)
            {
                // The twiddle restarts at angle zero for each block and is rotated incrementally,
                // avoiding a Cos/Sin call per butterfly.
                double cos = 1.0, sin = 0.0;
                for (var k = 0; k < length / 2; k++)
                {
                    var even = start + k;
                    var odd = even + (length / 2);
                    var tr = (re[odd] * cos) - (im[odd] * sin);
                    var ti = (re[odd] * sin) + (im[odd] * cos);
                    re[odd] = re[even] - tr;
                    im[odd] = im[even] - ti;
                    re[even] += tr;
                    im[even] += ti;

                    // Rotate the twiddle factor by the step angle.
                    (cos, sin) = (cos * cosStep - sin * sinStep, cos * sinStep + sin * cosStep);
                }
            }
        }
    }
}
