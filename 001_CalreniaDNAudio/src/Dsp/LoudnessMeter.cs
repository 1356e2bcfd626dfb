namespace Calrenia.DN.Audio.Dsp;

/// <summary>
/// Glasnoća prema EBU R128 / ITU-R BS.1770, u LUFS.
/// Apsolutni (-70 LUFS) i relativni (-10 LU) prag.
/// Blokovi od 400 ms na svakih 100 ms (preklapanje 75%); integrisana glasnoća, raspon glasnoće (informativno)
/// i najveća momentalna i kratkoročna glasnoća.
/// </summary>
sealed class LoudnessMeter
{
    public const double AbsoluteGate = -70.0;
    const double Offset = -0.691;
    const int StepsPerBlock = 4;     // 400 ms u koracima od 100 ms
    const int StepsPerShortTerm = 30;

    readonly int _sampleRate;
    readonly int _channels;
    readonly double[] _weights;
    readonly KWeightingFilter _filter;

    double _energy;
    int _framesInStep;
    long _framesTotal;
    long _nextBoundary;

    readonly SlidingMax _momentary;
    readonly SlidingMax _shortTerm;

    readonly List<double> _stepEnergy = [];
    readonly List<int> _stepFrames = [];

    public LoudnessMeter(int sampleRate, int channels)
    {
        _sampleRate = sampleRate;
        _channels = channels;
        _weights = ChannelWeights(channels);
        _filter = new KWeightingFilter(sampleRate, channels);
        // First step boundary is 100 ms; with 44100 Hz it is (44100 + 5) / 10 = 4410 frames.
        _nextBoundary = Boundary(1);
        // SlidingMax works per frame, so its maxima are not tied to 100 ms step edges.
        _momentary = new SlidingMax((int)Math.Round(0.4 * sampleRate));
        _shortTerm = new SlidingMax(3 * sampleRate);
    }

    /// <summary>Težine kanala (BS.1770): prvi kanali 1,0, LFE 0, okružujući 1,41, ostali 1,0.</summary>
    public static double[] ChannelWeights(int channels) => channels switch
    {
        1 => [1.0],
        2 => [1.0, 1.0],
        3 => [1.0, 1.0, 1.0],
        4 => [1.0, 1.0, 1.41, 1.41],
        5 => [1.0, 1.0, 1.0, 1.41, 1.41],
        _ => new[] { 1.0, 1.0, 1.0, 0.0, 1.41, 1.41 }.Concat(Enumerable.Repeat(1.0, Math.Max(0, channels - 6))).Take(channels).ToArray(),
    };

    // Granica k-tog koraka od 100 ms, zaokružena na ceo odbirak.
    long Boundary(long k) => (k * _sampleRate + 5) / 10;

    /// <summary>Odbirci interleavovani preko kanala (gain se primenjuje u pozivaocu).</summary>
    public void Process(ReadOnlySpan<float> interleaved)
    {
        int frames = interleaved.Length / _channels;
        for (int frame = 0; frame < frames; frame++)
        {
            double sum = 0;
            int at = frame * _channels;
            for (int channel = 0; channel < _channels; channel++)
            {
                double v = _filter.Process(channel, interleaved[at + channel]);
                sum += _weights[channel] * v * v;
            }

            _energy += sum;
            _momentary.Add(sum);
            _shortTerm.Add(sum);
            _framesInStep++;

            if (++_framesTotal == _nextBoundary)
            {
                // Frame counts are kept per step because rounded boundaries make steps differ by
                // one frame.
                _stepEnergy.Add(_energy);
                _stepFrames.Add(_framesInStep);
                _energy = 0;
                _framesInStep = 0;
                _nextBoundary = Boundary(_stepEnergy.Count + 1);
            }
        }
        _filter.FlushDenormals();
    }

    public int Steps => _stepEnergy.Count;

    /// <summary>
    /// Najveća momentalna glasnoća (400 ms) u LUFS; null ispod apsolutnog praga.
    /// </summary>
    public double? MaxMomentary() => Max(_momentary);

    /// <summary>Najveća kratkoročna glasnoća (3 s) u LUFS; null ispod apsolutnog praga.</summary>
    public double? MaxShortTerm() => Max(_shortTerm);

    static double? Max(SlidingMax window)
    {
        if (window.Max is not { } mean) return null;
        double value = ToLufs(mean);
        return value > AbsoluteGate ? value : null;
    }

    /// <summary>Momentalna glasnoća svih blokova od 400 ms, u LUFS.</summary>
    public IEnumerable<double> MomentaryValues() => Windows(StepsPerBlock).Select(ToLufs);

    /// <summary>Kratkoročna glasnoća svih prozora od 3 s, u LUFS.</summary>
    public IEnumerable<double> ShortTermValues() => Windows(StepsPerShortTerm).Select(ToLufs);

    /// <summary>Integrisana glasnoća sa apsolutnim i relativnim pragom; null i razlog kada nije merljiva.</summary>
    public (double? Lufs, string? Reason) Integrated()
    {
        double[] windows = Windows(StepsPerBlock);
        if (windows.Length == 0)
            return (null, "snimak je kraći od 400 ms (najmanji blok merenja)");

        var absoluteGated = windows.Where(b => ToLufs(b) > AbsoluteGate).ToList();
        if (absoluteGated.Count == 0) return (null, "snimak je tišina (ispod −70 LUFS)");

        // Relative gate is computed from the mean energy of gated blocks, not the mean of their
        // LUFS values.
        double relativeGate = ToLufs(absoluteGated.Average()) - RelativeLoudnessDeduction;
        return (ToLufs(absoluteGated.Where(b => ToLufs(b) > relativeGate).Average()), null);
    }

    /// <summary>Raspon glasnoće (LU) — informativno.</summary>
    public (double? Lu, string? Reason) LoudnessRange()
    {
        double[] windows = Windows(StepsPerShortTerm);
        if (windows.Length == 0) return (null, "snimak je kraći od 3 s (potrebno za kratkoročnu glasnoću)");

        var absoluteGated = windows.Where(b => ToLufs(b) > AbsoluteGate).ToList();
        if (absoluteGated.Count == 0) return (null, "snimak je tišina (ispod −70 LUFS)");

        // Loudness range uses a 20 LU relative gate and the 10th to 95th percentile of short-term
        // values.
        double relativeGate = ToLufs(absoluteGated.Average()) - 20.0;
        double[] loudness = absoluteGated.Select(ToLufs).Where(l => l > relativeGate).Order().ToArray();
        // Index rounds to nearest; with 11 values low is index 1 and high index 10.
        double low = loudness[(int)((loudness.Length - 1) * 0.10 + 0.5)];
        double high = loudness[(int)((loudness.Length - 1) * 0.95 + 0.5)];
        return (high - low, null);
    }

    /// <summary>Glasnoća srednje energije u LUFS.</summary>
    public static double ToLufs(double meanSquare) => meanSquare <= 0 ? double.NegativeInfinity : Offset + 10 * Math.Log10(meanSquare);

    internal static double LufsToMeanSquare(double lufs) => Math.Pow(10, (lufs - Offset) / 10);

    // EBU R128: relativni prag je 10 LU ispod proseka blokova iznad apsolutnog praga.
    const double RelativeLoudnessDeduction = 10.0;

    /// <summary>Srednja energija klizećih prozora od zadatog broja koraka po 100 ms.</summary>
    double[] Windows(int length)
    {
        // A window needs length full steps; partial steps at the end are never included.
        int count = _stepEnergy.Count - length + 1;
        if (count <= 0) return [];

        var result = new double[count];
        double sum = 0;
        long frames = 0;
        for (int s = 0; s < length; s++)
        {
            sum += _stepEnergy[s];
            frames += _stepFrames[s];
        }
        result[0] = sum / frames;

        for (int w = 1; w < count; w++)
        {
            // Running sums slide by one step; frames are summed too so the mean uses real frame
            // counts.
            sum += _stepEnergy[w + length - 1] - _stepEnergy[w - 1];
            frames += _stepFrames[w + length - 1] - _stepFrames[w - 1];
            result[w] = sum / frames;
        }
        return result;
    }

    /// <summary>Najveća srednja energija kliznog prozora zadate dužine.</summary>
    sealed class SlidingMax(int length)
    {
        readonly double[] _ring = new double[Math.Max(1, length)];
        int _index;
        long _seen;
        double _sum;

        public double? Max { get; private set; }

        public void Add(double value)
        {
            _sum += value - _ring[_index];
            _ring[_index] = value;
            if (++_index == _ring.Length)
            {
                _index = 0;
                // Full recompute once per ring pass limits rounding drift in the incremental sum.
                _sum = _ring.Sum();
            }

            // No maximum is reported until the ring has filled once.
            if (++_seen < _ring.Length) return;

            double mean = Math.Max(0, _sum) / _ring.Length;
            if (Max is not { } current || mean > current) Max = mean;
        }
    }
}
