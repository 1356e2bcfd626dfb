namespace Calrenia.DN.Audio.Dsp;

/// <summary>Trenutni nivoi za prikaz merača tokom reprodukcije.</summary>
/// <param name="LeftPeakDbfs">Najviši odbirak levog kanala, dBFS; tišina -120.</param>
/// <param name="RightPeakDbfs">Najviši odbirak desnog kanala, dBFS; tišina -120.</param>
/// <param name="MomentaryLufs">Momentalna glasnoća u LUFS za prozor od 400 ms; null kada je energija zanemarljiva.</param>
public readonly record struct LiveLevels(double LeftPeakDbfs, double RightPeakDbfs, double? MomentaryLufs);

/// <summary>Merač nivoa za reprodukciju: vršne vrednosti levog i desnog kanala i momentalna glasnoća.</summary>
/// <remarks>
/// Process i Take mogu se pozivati iz različitih niti; stanje štiti zaključavanje.
/// </remarks>
public sealed class LiveMeter
{
    readonly KWeightingFilter _filter;
    readonly int _channels;
    readonly int _stride;
    readonly double[] _ring;
    int _ringAt;
    double _ringSum;
    float _left;
    float _right;
    readonly object _gate = new();

    public LiveMeter(int sampleRate, int channels)
    {
        // Only one or two channels are metered; with more, only the first two are read per frame.
        _channels = Math.Clamp(channels, 1, 2);
        _stride = Math.Max(channels, 1);
        _filter = new KWeightingFilter(sampleRate, _channels);
        // Ring holds one energy value per frame for 400 ms, e.g. 19200 slots at 48 kHz.
        _ring = new double[Math.Max(1, (int)(sampleRate * 0.4))];
    }

    /// <summary>
    /// Odbirci interleavovani preko kanala; gain se primenjuje pre merenja.
    /// </summary>
    public void Process(ReadOnlySpan<float> interleaved, float gain)
    {
        lock (_gate)
        {
            for (int index = 0; index + _stride <= interleaved.Length; index += _stride)
            {
                double blockEnergy = 0;
                for (int channel = 0; channel < _channels; channel++)
                {
                    float value = interleaved[index + channel] * gain;
                    float magnitude = Math.Abs(value);
                    if (channel == 0 && magnitude > _left) _left = magnitude;
                    // Mono input drives both meters from the single channel.
                    if (channel == 1 || _channels == 1)
                    {
                        if (magnitude > _right) _right = magnitude;
                    }

                    // The filter is fed the gained value, so momentary loudness follows the gain.
                    double weighted = _filter.Process(channel, value);
                    blockEnergy += weighted * weighted;
                }

                // Klizni zbir energije za 400 ms.
                _ringSum += blockEnergy - _ring[_ringAt];
                _ring[_ringAt] = blockEnergy;
                _ringAt = (_ringAt + 1) % _ring.Length;
            }
            // Flushing once per buffer keeps denormal cost out of the per-sample loop.
            _filter.FlushDenormals();
        }
    }

    /// <summary>
    /// Vraća nivoe od prethodnog poziva i poništava vršne vrednosti.
    /// </summary>
    public LiveLevels Take()
    {
        lock (_gate)
        {
            // Dividing by the full ring length makes loudness read low during the first 400 ms
            // after construction or Reset.
            double meanEnergy = Math.Max(0, _ringSum) / _ring.Length;
            double leftDbfs = Db(_left), rightDbfs = Db(_right);
            // 1e-10 mean energy is about -100.7 LUFS; below it no value is reported.
            double? lufs = meanEnergy <= 1e-10 ? null : LoudnessMeter.ToLufs(meanEnergy);

            _left = 0;
            _right = 0;
            return new LiveLevels(leftDbfs, rightDbfs, lufs);
        }
    }

    public void Reset()
    {
        lock (_gate)
        {
            // Filter state is left untouched here, so old samples still ring in the filter
            // briefly.
            Array.Clear(_ring);
            _ringSum = 0;
            _left = 0;
            _right = 0;
        }
    }

    /// <summary>Tišina je -120 dBFS.</summary>
    static double Db(float linear) => linear <= 1e-6f ? -120.0 : 20.0 * Math.Log10(linear);
}
