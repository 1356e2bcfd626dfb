/*
 * Turns interleaved audio into an estimate of where its high-frequency content stops and whether
 * that stop is abrupt. Process averages each frame's channels to mono and fills a buffer of _size
 * samples. Each full buffer that is loud enough gets a Hann window and an FFT, and its per-bin
 * power is added to _power. Samples left over when a buffer is not full at the end never reach the
 * spectrum. Result groups the summed bins into 100 Hz bands in dB, sets a reference level, locates
 * the cutoff band and classifies it.
 */
using System.Globalization;

namespace Calrenia.DN.Audio.Dsp;

/// <summary>Rezultat merenja stvarnog frekvencijskog opsega snimka.</summary>
/// <param name="FrequencyHz">Najviša frekvencija sadržaja u Hz; null kada se ne može izmeriti.</param>
/// <param name="Status">Klasa ocene.</param>
/// <param name="Detail">Objašnjenje ocene.</param>
public readonly record struct BandwidthResult(double? FrequencyHz, AudioBandwidthStatus Status, string? Detail)
{
    /// <summary>Sadržaj se završava oštrim rezom.</summary>
    internal bool Sharp { get; init; }
}

/// <summary>
/// FFT analiza frekvencijskog opsega snimka: gde sadržaj prestaje i da li je rez oštar, što ukazuje
/// na ranije gubitničko kodiranje.
/// </summary>
internal sealed class SpectrumAnalyzer
{
    const double BandHz = 100.0;           // širina pojasa
    const double ContentRangeDb = 75.0;    // opseg sadržaja ispod referentnog nivoa
    const double SharpDropDb = 30.0;       // pad koji se smatra oštrim rezom
    const double FrameSilenceDbfs = -60.0;
    const double MinimumSeconds = 2.0;

    readonly int _sampleRate, _channels, _size;
    readonly double[] _window, _frame;
    readonly double[] _re, _im, _power;
    int _fill;
    long _usedFrames;

    public SpectrumAnalyzer(int sampleRate, int channels)
    {
        _sampleRate = sampleRate;
        _channels = channels;
        // The FFT size is the next power of two at or above max(1024, sampleRate/6). For example,
        // 48000/6 = 8000 gives 8192, while 8000 Hz gives 1333 and so 2048.
        _size = 1 << (int)Math.Ceiling(Math.Log2(Math.Max(1024, sampleRate / 6.0)));
        // This is a symmetric Hann window: it divides by _size − 1, so both end samples are zero.
        _window = Enumerable.Range(0, _size).Select(i => 0.5 * (1 - Math.Cos(2 * Math.PI * i / (_size - 1)))).ToArray();
        _frame = new double[_size];
        _re = new double[_size]; _im = new double[_size];
        _power = new double[_size / 2 + 1];
    }

    /// <summary>Odbirci interleavovani preko kanala; kanali se usrednjavaju u mono pre analize.</summary>
    public void Process(ReadOnlySpan<float> interleaved)
    {
        int frames = interleaved.Length / _channels;
        for (int frame = 0; frame < frames; frame++)
        {
            double sum = 0;
            for (int ch = 0; ch < _channels; ch++) sum += interleaved[frame * _channels + ch];
            _frame[_fill++] = sum / _channels;
            if (_fill == _size)
            {
                Analyze();
                _fill = 0;
            }
        }
    }

    void Analyze()
    {
        double energy = 0;
        for (int i = 0; i < _size; i++) energy += _frame[i] * _frame[i];
        // energy/_size is the buffer's mean square. A buffer below −60 dBFS adds no power and does
        // not count toward _usedFrames.
        if (energy <= 0 || 10.0 * Math.Log10(energy / _size) < FrameSilenceDbfs) return;

        for (int i = 0; i < _size; i++) { _re[i] = _frame[i] * _window[i]; _im[i] = 0; }
        Fft.Transform(_re, _im);
        // Power is summed over buffers rather than averaged. Later steps only compare band levels
        // with each other, so the sum gives the same result.
        for (int bin = 0; bin < _power.Length; bin++) _power[bin] += _re[bin] * _re[bin] + _im[bin] * _im[bin];
        _usedFrames += _size;
    }

    /// <summary>Ocena frekvencijskog opsega iz sabranog spektra.</summary>
    public BandwidthResult Result(bool losslessContainer)
    {
        double nyquist = _sampleRate / 2.0;
        // Only analysed buffers count. At 48 kHz, 96000 samples are needed, which means 12 buffers
        // of 8192.
        if (_usedFrames < MinimumSeconds * _sampleRate)
            return new(null, AudioBandwidthStatus.InsufficientData, "premalo zvuka iznad tišine (potrebno bar 2 s)");

        double hzPerBin = (double)_sampleRate / _size;
        int bands = (int)(nyquist / BandHz);
        var level = new double[bands];
        for (int b = 0; b < bands; b++)
        {
            // At 48 kHz and 8192 points, a bin is about 5.86 Hz wide. Band 0 takes bins 0–17 and
            // band 1 takes bins 18–34. A band with no bins or zero power gets −400 as a sentinel.
            int low = (int)Math.Ceiling(b * BandHz / hzPerBin);
            int high = Math.Min(_power.Length - 1, (int)Math.Floor((b + 1) * BandHz / hzPerBin));
            double sum = 0;
            int n = 0;
            for (int bin = low; bin <= high; bin++) { sum += _power[bin]; n++; }
            level[b] = n == 0 || sum <= 0 ? -400 : 10 * Math.Log10(sum / n);
        }

        // Referentni nivo iz pojaseva od 1 do 8 kHz.
        double[] sorted = level.Skip(10).Take(Math.Max(1, Math.Min(bands, 80) - 10)).Order().ToArray();
        // The reference is the 95th-percentile level of bands 10–79, which covers 1–8 kHz.
        double reference = sorted[(int)((sorted.Length - 1) * 0.95)];
        int cliff = Cliff(level);
        // When Cliff finds no sharp drop, the cutoff is the highest band within 75 dB of the
        // reference.
        for (int b = bands - 1; cliff < 0 && b >= 0; b--) if (level[b] >= reference - ContentRangeDb) cliff = b;

        double[] shoulder = level.Skip(10).Take(Math.Max(0, cliff - 10)).ToArray();
        // Bands 10 up to the cutoff must be mostly, at least half, within 40 dB of the reference.
        // This rejects sparse spectra such as a single tone.
        if (cliff < 10 || shoulder.Length == 0 || shoulder.Count(l => l >= reference - 40) < shoulder.Length * 0.5)
            return new(null, AudioBandwidthStatus.InsufficientData, "spektar je preuzak za procenu (npr. jedan ton)");

        // The frequency is the top edge of the cutoff band. Band 159, for example, gives 16000 Hz.
        double frequency = Math.Min(nyquist, (cliff + 1) * BandHz);
        // At 44.1 kHz, 0.95·22050 = 20947.5, so the expected limit is 19500 Hz. At 32 kHz it is
        // 15200 Hz.
        double expected = Math.Min(19500.0, 0.95 * nyquist);
        if (frequency >= expected) return new(frequency, AudioBandwidthStatus.Normal, null);

        double before = Average(level, cliff - 14, cliff - 5), after = Average(level, cliff + 2, cliff + 12);
        bool sharp = before - after >= SharpDropDb;
        // Serbian Latin formatting uses a decimal comma, so 16000 Hz becomes "16,0".
        string hz = (frequency / 1000.0).ToString("0.0", CultureInfo.GetCultureInfo("sr-Latn-RS"));
        if (sharp && losslessContainer && frequency >= 10000)
            return new(frequency, AudioBandwidthStatus.LossySuspect, $"oštar rez na {hz} kHz u fajlu bez gubitaka — sadržaj je verovatno ranije bio gubitnički kodiran (sumnja, ne dokaz)") { Sharp = sharp };

        return new(frequency, AudioBandwidthStatus.Limited, sharp ? $"oštar rez na {hz} kHz (uobičajeno za gubitničko kodiranje)" : $"sadržaj postepeno opada do {hz} kHz (npr. stariji ili tamniji snimak)") { Sharp = sharp };
    }

    /// <summary>Traži najviši pojas iza kog nivo pada bar 30 dB; -1 ako takvog nema.</summary>
    internal static int Cliff(double[] level)
    {
        // The scan starts near the top band and goes down to band 100 (10 kHz), so the first match
        // is the highest one. Band bin+1 is left out of both averages.
        for (int bin = level.Length - 14; bin >= 100; bin--)
        {
            double before = Average(level, bin - 10, bin - 1), after = Average(level, bin + 2, bin + 12);
            if (before - after < SharpDropDb) continue;
            double boundary = (before + after) / 2;
            // The returned band is the highest one from bin+1 down to bin−10 that reaches the
            // midpoint between the two averages.
            for (int b = Math.Min(level.Length - 1, bin + 1); b >= bin - 10; b--) if (level[b] >= boundary) return b;
            return bin - 1;
        }
        return -1;
    }

    static double Average(double[] level, int from, int to)
    {
        from = Math.Max(0, from); to = Math.Min(level.Length - 1, to);
        // If the range is empty after clamping, the level at the clamped start index is returned.
        if (to < from) return level[Math.Clamp(from, 0, level.Length - 1)];
        double sum = 0;
        // Levels are floored at −200 so that −400 sentinels do not drag the average down.
        for (int i = from; i <= to; i++) sum += Math.Max(level[i], -200);
        return sum / (to - from + 1);
    }
}
