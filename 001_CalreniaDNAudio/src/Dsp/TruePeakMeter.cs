/*
 * Tracks the largest absolute value of a signal upsampled by 4, 2 or 1, chosen by sample rate, as
 * interleaved blocks arrive. The constructor splits one 49-tap Hann-windowed sinc into a
 * coefficient list and an offset list per output phase. Process writes each frame into a ring
 * buffer per channel, evaluates every phase against it and raises the running peak. Call Finish
 * after the last block; Peak then holds the result as a linear sample magnitude.
 */
namespace Calrenia.DN.Audio.Dsp;

/// <summary>
/// ITU-R BS.1770 Annex 2 true peak: an oversampling poly-phase FIR
/// interpolates between samples; reconstruction between samples can
/// overshoot full scale even when no sample does. Incremental, so the
/// whole song never becomes an in-memory PCM template.
/// </summary>
internal sealed class TruePeakMeter
{
    private const int Taps = 49;
    private readonly int _channels;
    private readonly int _factor;
    private readonly double[][] _coefficients;
    private readonly int[][] _offsets;
    private readonly double[][] _history;
    private readonly int _length;
    private int _position;
    private double _peak;

    public TruePeakMeter(int sampleRate, int channels)
    {
        _channels = channels;
        // At 192 kHz and above the factor is 1, every off-centre sinc tap lands on a zero, and the
        // meter reduces to the plain sample peak.
        _factor = sampleRate < 96000 ? 4 : sampleRate < 192000 ? 2 : 1;
        _length = (Taps + _factor - 1) / _factor;
        var phases = Enumerable.Range(0, _factor)
            .Select(_ => new List<double>())
            .ToArray();
        var offsets = Enumerable.Range(0, _factor)
            .Select(_ => new List<int>())
            .ToArray();
        for (var n = 0; n < Taps; n++)
        {
            var x = n - ((Taps - 1) / 2.0);
            var sinc = Math.Abs(x) < 1e-12
                ? 1.0
                : Math.Sin(x * Math.PI / _factor) / (x * Math.PI / _factor);
            var value = sinc * 0.5 * (1 - Math.Cos(2.0 * Math.PI * n / (Taps - 1)));
            // Taps on sinc or window zeros are dropped: at factor 4, phase 0 keeps only n = 24
            // (offset 6, value 1), so it returns the input sample six frames back.
            if (Math.Abs(value) > 1e-12)
            {
                phases[n % _factor].Add(value);
                offsets[n % _factor].Add(n / _factor);
            }
        }
        _coefficients = phases.Select(phase => phase.ToArray()).ToArray();
        _offsets = offsets.Select(phase => phase.ToArray()).ToArray();
        _history = Enumerable.Range(0, channels).Select(_ => new double[_length]).ToArray();
    }

    public int OversamplingFactor => _factor;

    public double Peak => _peak;

    public void Process(ReadOnlySpan<float> interleaved)
    {
        var frames = interleaved.Length / _channels;
        var peak = _peak;
        for (var frame = 0; frame < frames; frame++)
        {
            // Stepping back before writing leaves the newest sample at _position, so _position +
            // offset is that many frames in the past. Offsets never exceed _length - 1, so one
            // subtraction wraps the index.
            _position = _position == 0 ? _length - 1 : _position - 1;
            for (var channel = 0; channel < _channels; channel++)
            {
                var past = _history[channel];
                past[_position] = interleaved[(frame * _channels) + channel];
                for (var phase = 0; phase < _factor; phase++)
                {
                    var coefficients = _coefficients[phase];
                    var offsets = _offsets[phase];
                    var sum = 0.0;
                    for (var tap = 0; tap < coefficients.Length; tap++)
                    {
                        var index = _position + offsets[tap];
                        sum += coefficients[tap] * past[index >= _length ? index - _length : index];
                    }
                    var magnitude = Math.Abs(sum);
                    if (magnitude > peak)
                    {
                        peak = magnitude;
                    }
                }
            }
        }
        _peak = peak;
    }

    public void Finish()
    {
        // Feeds _length silent frames so the last real samples pass every tap.
        Process(new float[_length * _channels]);
    }
}
