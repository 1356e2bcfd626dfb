namespace Calrenia.DN.Audio.Dsp;

/// <summary>
/// K-ponderacija prema ITU-R BS.1770: predfilter (visokotonski šelf) i visokopropusni RLB filter,
/// po kanalu, kao dva biquad filtera.
/// </summary>
internal sealed class KWeightingFilter
{
    readonly double _b0, _b1, _b2, _a1, _a2; // predfilter — BS.1770-4 Table 1
    readonly double _c0, _c1, _c2, _d1, _d2; // Table 2

    readonly double[] _s1, _s2, _s3, _s4;

    public KWeightingFilter(int sampleRate, int channels)
    {
        (_b0, _b1, _b2, _a1, _a2) = PreFilter(sampleRate);
        (_c0, _c1, _c2, _d1, _d2) = HighPass(sampleRate);
        _s1 = new double[channels];
        _s2 = new double[channels];
        _s3 = new double[channels];
        _s4 = new double[channels];
    }

    /// <summary>Predfilter iz BS.1770-4 Annex 1, preračunat za zadatu frekvenciju odabiranja.</summary>
    public static (double B0, double B1, double B2, double A1, double A2) PreFilter(int sampleRate)
    {
        const double g = 3.999843853973347;     // +3,999843853973347 db
        const double q = 0.7071752369554196;
        // Bilinear design with prewarped tangent; the constants reproduce the BS.1770 coefficients
        // at 48 kHz and adapt them for other rates.
        double k = Math.Tan(Math.PI * 1681.974450955533 / sampleRate);
        double vh = Math.Pow(10, g / 20);
        double vb = Math.Pow(vh, 0.4996667741545416);

        double denominator = 1 + k / q + k * k;
        return ((vh + vb * k / q + k * k) / denominator,
                2 * (k * k - vh) / denominator,
                (vh - vb * k / q + k * k) / denominator,
                2 * (k * k - 1) / denominator,
                (1 - k / q + k * k) / denominator);
    }

    /// <summary>Visokopropusni RLB filter iz BS.1770-4 Annex 1, preračunat za zadatu frekvenciju odabiranja.</summary>
    public static (double B0, double B1, double B2, double A1, double A2) HighPass(int sampleRate)
    {
        const double q = 0.5003270373238773;
        double k = Math.Tan(Math.PI * 38.13547087602444 / sampleRate);
        double denominator = 1 + k / q + k * k;
        // Numerator is fixed at 1, -2, 1 and left unnormalised, matching the BS.1770 table.
        return (1, -2, 1, 2 * (k * k - 1) / denominator, (1 - k / q + k * k) / denominator);
    }

    /// <summary>Propušta odbirak kanala kroz oba filtera (transponovani direktni oblik II).</summary>
    public double Process(int channel, double x)
    {
        // Output of the pre-filter feeds the high-pass in the same call, so channel state must
        // advance one sample at a time.
        double mid = _b0 * x + _s1[channel];
        _s1[channel] = _b1 * x - _a1 * mid + _s2[channel];
        _s2[channel] = _b2 * x - _a2 * mid;

        double y = _c0 * mid + _s3[channel];
        _s3[channel] = _c1 * mid - _d1 * y + _s4[channel];
        _s4[channel] = _c2 * mid - _d2 * y;

        return y;
    }

    /// <summary>
    /// Nulira stanja filtera manja od 1e-25 da se izbegnu denormalni brojevi.
    /// </summary>
    public void FlushDenormals()
    {
        FlushBuffer(_s1);
        FlushBuffer(_s2);
        FlushBuffer(_s3);
        FlushBuffer(_s4);
    }
    static void FlushBuffer(double[] data) { for (int i = 0;i<data.Length;i++) { if(Math.Abs(data[i])<1e-25) data[i] = 0; } }
}
