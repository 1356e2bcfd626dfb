namespace Calrenia.DN.Audio.Analysis;

/// <summary>
/// Streaming resampling to 5512.5 Hz (11025 Hz / 2) with a
/// low-pass windowed-sinc FIR: decimation without anti-aliasing
/// folds music's high frequencies down onto speech and ruins the
/// 300-2000 Hz fingerprint. The cut-off sits midway between the
/// fingerprint band's top and the aliasing wall.
/// </summary>
internal sealed class Resampler
{
    public const double OutputRate = 5512.5; // 11025 Hz / 2
    private const double PassHz = 2000.0, StopHz = 3500.0; // FP band, aliasing walls
    private const int Phases = 64;                         // fractional positions supported

    private readonly double _step;
    private readonly int _taps;
    private readonly float[][] _rows;
    private float[] _input;
    private long _inputStart; // absolute index of _input[0]
    private int _inputCount;
    private long _next;

    public Resampler(int inputRate)
    {
        if (inputRate <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(inputRate));
        }

        // Input samples advanced per output sample; 44.1 kHz gives exactly 8.
        _step = inputRate / OutputRate;
        // Never above 45 % of the input rate, leaving a usable transition below Nyquist.
        var cutoff = Math.Min((PassHz + StopHz) / 2, inputRate * 0.45) / inputRate;
        // Half-length grows with input rate for a fixed 1.5 kHz transition: 44.1 kHz gives 118, so
        // 236 taps.
        var half = Math.Max(8, (int)Math.Ceiling(4.0 * inputRate / (StopHz - PassHz)));
        _taps = 2 * half;
        // Phases + 1 rows, because rounding the fraction can reach 64.
        _rows = new float[Phases + 1][];
        for (var phase = 0; phase <= Phases; phase++)
        {
            var row = new float[_taps];
            for (var tap = 0; tap < _taps; tap++)
            {
                // Row for phase p is the kernel shifted by p/64 of an input sample.
                var x = tap - half + 1 - ((double)phase / Phases);
                var sinc = Math.Abs(x) < 1e-12 ? 1.0 : Math.Sin(2 * Math.PI * cutoff * x) / (2 * Math.PI * cutoff * x);
                var hann = Math.Abs(x) >= half ? 0.0 : 0.5 + (0.5 * Math.Cos(Math.PI * x / half));
                row[tap] = (float)(2 * cutoff * sinc * hann);
            }
            _rows[phase] = row;
        }
        _input = new float[Math.Max(16384, 4 * _taps)];
        // Starting with half a kernel of zeros lets the first output centre on sample 0.
        _inputCount = half; // leading half-kernel padding is silence
        _inputStart = -half;
    }

    /// <summary>
    /// Appends mono input at the source rate and adds the newly
    /// emitted output samples to <paramref name="output"/>. Emission
    /// keeps half a kernel of lookahead; end of file needs a Finish
    /// to emit the tail too.
    /// </summary>
    public void Push(ReadOnlySpan<float> mono, List<float> output)
    {
        Append(mono);
        var half = _taps / 2;
        var last = _inputStart + _inputCount - 1;
        while (true)
        {
            var position = _next * _step;
            var lowIndex = (long)Math.Floor(position);
            // An output needs half taps after lowIndex; stop until they arrive.
            if (lowIndex + half > last)
            {
                break; // not enough lookahead yet
            }

            var phase = (int)Math.Round((position - lowIndex) * Phases);
            var baseIndex = (int)(lowIndex - half + 1 - _inputStart);
            output.Add(Dot(_input.AsSpan(baseIndex, _taps), _rows[phase]));
            _next++;
        }

        // Keep what the next kernel still needs and no more.
        var keep = (long)Math.Floor(_next * _step) - half - 1;
        if (keep > _inputStart + 8192)
        {
            var drop = (int)(keep - _inputStart);
            Array.Copy(_input, drop, _input, 0, _inputCount - drop);
            _inputCount -= drop;
            _inputStart += drop;
        }
    }

    public void Finish(List<float> output)
    {
        // A kernel of zeros gives the lookahead to emit the last real outputs.
        Push(new float[_taps], output); // flush the anti-alias tail
    }

    private static float Dot(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        // SIMD dot product: the FIR is the measurement's hot loop
        // and scalar multiply-adds left the speedup on the table.
        var vector = System.Numerics.Vector<float>.Zero;
        int i = 0;
        // Vector<float> width depends on the hardware; the scalar loop handles the rest.
        for (; i <= a.Length - System.Numerics.Vector<float>.Count; i += System.Numerics.Vector<float>.Count)
        {
            vector += new System.Numerics.Vector<float>(a.Slice(i))
                      * new System.Numerics.Vector<float>(b.Slice(i));
        }
        var sum = System.Numerics.Vector.Sum(vector);
        for (; i < a.Length; i++)
        {
            sum += a[i] * b[i];
        }
        return sum;
    }

    private void Append(ReadOnlySpan<float> samples)
    {
        if (_inputCount + samples.Length > _input.Length)
        {
            // Grows at least twofold so repeated appends stay amortised.
            Array.Resize(ref _input, Math.Max(_input.Length * 2, _inputCount + samples.Length));
        }
        samples.CopyTo(_input.AsSpan(_inputCount));
        _inputCount += samples.Length;
    }
}
