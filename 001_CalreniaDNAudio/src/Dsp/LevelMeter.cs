namespace Calrenia.DN.Audio.Dsp;

/// <summary>
/// Merenja amplitude i nivoa po kanalima: vršna vrednost odbirka, odsecanje, odbirci preko pune skale,
/// tišina na početku i kraju, nivo šuma, DC ofset i pregled talasnog oblika.
/// Stanje se čuva između poziva Process; Finish zatvara nepotpune prozore.
/// </summary>
sealed class LevelMeter
{
    /// <summary>
    /// Prag tišine u dBFS za „nema govora".
    /// </summary>
    public const double SilenceThresholdDbfs = -60.0;

    /// <summary>
    /// Neposredno ispod pune skale: 16-bitni PCM vrh (32767/32768 = 0,99997) bi se sa pragom 1,0 propustio.
    /// </summary>
    public const float FullScale = 0.9999f;

    /// <summary>
    /// Najmanji broj uzastopnih odbiraka na punoj skali koji se broji kao odsecanje; jedan ili dva
    /// takva odbirka javljaju se i u ispravnom snimku.
    /// </summary>
    public const int MinClipRun = 3;

    /// <summary>
    /// Najveći broj tačaka u pregledu talasnog oblika.
    /// </summary>
    public const int OverviewPoints = 1000;

    readonly int _channels;
    readonly int _windowFrames;
    readonly int _overviewFrames;

    readonly int[] _run;
    readonly double[] _dcSum;

    double _peak;
    long _clipped, _over, _frames;

    double _windowPeak, _windowSquares;
    int _windowFill;
    long _windows;
    double _leadingSquares;
    long _leadingSamples;
    double _tailSquares;
    long _tailSamples;
    long _firstLoudWindow = -1, _lastLoudWindow = -1;

    float _overviewPeak;
    int _overviewFill;
    readonly List<float> _overview = [];

    public int ClipEvents { get; private set; }

    public LevelMeter(int sampleRate, int channels)
    {
        _channels = channels;
        // Silence and noise windows are 10 ms (48000 Hz gives 480 frames); Max keeps them at least
        // one frame for very low rates.
        _windowFrames = Math.Max(1, sampleRate / 100);
        // Overview blocks are 100 ms; Overview() later merges them down to at most OverviewPoints
        // values.
        _overviewFrames = Math.Max(1, sampleRate / 10);
        _run = new int[channels];
        _dcSum = new double[channels];
    }

    /// <summary>Odbirci interleavovani preko kanala.</summary>
    public void Process(ReadOnlySpan<float> interleaved)
    {
        // A trailing partial frame (length not a multiple of channels) is dropped, not carried
        // into the next call.
        int frames = interleaved.Length / _channels;
        for (int frame = 0; frame < frames; frame++)
        {
            float frameMax = 0f;
            for (int channel = 0; channel < _channels; channel++)
            {
                float value = interleaved[frame * _channels + channel];
                float magnitude = Math.Abs(value);
                _dcSum[channel] += value;
                // Squares of all channels go into one window sum, so noise floor is a mean over
                // samples, not frames.
                _windowSquares += (double)value * value;
                if (magnitude > frameMax) frameMax = magnitude;
                // Only magnitudes strictly above 1.0 count as over full scale; FullScale itself
                // does not.
                if (magnitude > 1f) _over++;

                if (magnitude >= FullScale)
                {
                    // A run is counted once it reaches MinClipRun, adding all three samples at
                    // once; each later sample in the same run adds one. Runs persist across
                    // Process calls.
                    if (++_run[channel] == MinClipRun)
                    {
                        ClipEvents++;
                        _clipped += MinClipRun;
                    }
                    else if (_run[channel] > MinClipRun)
                    {
                        _clipped++;
                    }
                }
                else
                {
                    _run[channel] = 0;
                }
            }

            if (frameMax > _peak) _peak = frameMax;
            if (frameMax > _windowPeak) _windowPeak = frameMax;
            if (frameMax > _overviewPeak) _overviewPeak = frameMax;
            _frames++;

            // Windows close on frame count alone, so window index times _windowFrames gives the
            // start frame used by LeadingSilence.
            if (++_windowFill == _windowFrames) CloseWindow();
            if (++_overviewFill == _overviewFrames)
            {
                _overview.Add(_overviewPeak);
                _overviewPeak = 0f;
                _overviewFill = 0;
            }
        }
    }

    void CloseWindow()
    {
        // Uses _windowFill rather than _windowFrames so the short last window from Finish is
        // weighted by its real length.
        long windowSamples = _windowFill * (long)_channels;
        bool isLoud = _windowPeak > SilenceThreshold;

        if (isLoud)
        {
            if (_firstLoudWindow < 0) _firstLoudWindow = _windows;
            _lastLoudWindow = _windows;
            // A loud window discards the tail gathered so far; only silence after the last loud
            // window counts as trailing.
            _tailSquares = 0;
            _tailSamples = 0;
        }
        else
        {
            if (_firstLoudWindow < 0)
            {
                // Leading energy accumulates only until the first loud window and is never reset
                // afterwards.
                _leadingSquares += _windowSquares;
                _leadingSamples += windowSamples;
            }

            _tailSquares += _windowSquares;
            _tailSamples += windowSamples;
        }

        _windows++;
        _windowPeak = 0;
        _windowSquares = 0;
        _windowFill = 0;
    }

    /// <summary>Zatvara nepotpuni prozor i nepotpunu tačku pregleda.</summary>
    public void Finish()
    {
        // Call once after the last Process; calling Process after Finish mixes a partial window
        // into the next one.
        if (_windowFill > 0) CloseWindow();
        if (_overviewFill > 0)
        {
            _overview.Add(_overviewPeak);
            _overviewFill = 0;
        }
    }

    /// <summary>Nijedan prozor nije prešao prag tišine.</summary>
    public bool IsSilent => _firstLoudWindow < 0;

    public double SamplePeak => _peak;
    public long Frames => _frames;
    public long ClippedSamples => _clipped;
    public long OverFullScaleSamples => _over;
    public TimeSpan WindowLength(int sampleRate) => TimeSpan.FromSeconds((double)_windowFrames / sampleRate);

    /// <summary>Tišina pre prvog prozora iznad praga; null za tih snimak.</summary>
    public TimeSpan? LeadingSilence(int sampleRate)
        => IsSilent ? null : TimeSpan.FromSeconds((double)_firstLoudWindow * _windowFrames / sampleRate);

    public TimeSpan? TrailingSilence(int sampleRate)
        => IsSilent ? null : TimeSpan.FromSeconds(Math.Max(0L, _frames - (_lastLoudWindow + 1L) * _windowFrames) / (double)sampleRate);

    /// <summary>
    /// Nivo šuma u dBFS iz tihih prozora na početku i kraju snimka. Null ako je snimak tih
    /// ili ako tihih delova ima manje od 0,2 s.
    /// </summary>
    public double? NoiseFloorDbfs(int sampleRate)
    {
        if (IsSilent) return null;

        long samples = _leadingSamples + _tailSamples;
        // Needs at least 0.2 s of quiet samples across all channels, e.g. 9600 at 48 kHz stereo.
        if (samples < 0.2 * sampleRate * _channels) return null;

        double mean = (_leadingSquares + _tailSquares) / samples;
        return mean <= 0 ? double.NegativeInfinity : 10 * Math.Log10(mean);
    }

    /// <summary>Najveća srednja vrednost po kanalu, u procentima pune skale.</summary>
    public double DcOffsetPercent()
        => _frames == 0 ? 0 : _dcSum.Max(s => Math.Abs(s / _frames)) * 100.0;

    /// <summary>
    /// Najviše 1000 tačaka vršne amplitude (0…255) za prikaz talasnog oblika; svaka tačka je maksimum
    /// blokova od 100 ms koji joj pripadaju.
    /// </summary>
    public byte[] Overview()
    {
        if (_overview.Count == 0) return [];

        int count = Math.Min(OverviewPoints, _overview.Count);
        var result = new byte[count];
        for (int point = 0; point < count; point++)
        {
            // Maps each output point to a proportional slice of blocks; with 2500 blocks, point 0
            // covers indices 0 to 1.
            int low = (int)((long)point * _overview.Count / count);
            int high = (int)((long)(point + 1) * _overview.Count / count);
            float max = 0;
            // Math.Max(high, low + 1) makes each point read at least one block even when slices
            // would be empty.
            for (int index = low; index < Math.Max(high, low + 1); index++) max = Math.Max(max, _overview[index]);
            result[point] = (byte)Math.Round(Math.Clamp(max, 0f, 1f) * 255f);
        }
        return result;
    }

    // Prag tišine u amplitudi: −60 dBFS = 0,001.
    static readonly double SilenceThreshold = Math.Pow(10, SilenceThresholdDbfs / 20.0);
}
