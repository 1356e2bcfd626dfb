using Calrenia.DN.Audio.Dsp;
using Calrenia.DN.Core.Duplicates;

namespace Calrenia.DN.Audio.Analysis;

/// <summary>
/// Streaming Chromaprint-style acoustic fingerprint: the song is
/// decoded incrementally, resampled to 5.5 kHz, cut into 2048-sample
/// Hann frames every 256 samples, the FFT energy of 33 logarithmic
/// bands between 300 Hz and 2 kHz is computed, and every frame emits
/// 32 bits — does each band's margin over its upper neighbour grow
/// relative to the same margin in the previous frame? That relative
/// comparison is what survives loudness changes, recording gain and
/// spectral coloration. Recognition runs at most the first 15 minutes,
/// so memory stays bounded whatever the song's length.
/// </summary>
internal sealed class FingerprintBuilder
{
    public const int FrameSize = 2048;
    public const int Bands = 33;
    private const double MinHz = 300.0, MaxHz = 2000.0;

    public static readonly TimeSpan MaxLength = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Frames quieter than -55 dBFS RMS are flagged silent.
    /// </summary>
    private static readonly double SilentRms = Math.Pow(10.0, -55.0 / 20.0);
    private static readonly double[] Window = Enumerable.Range(0, FrameSize)
        .Select(i => 0.5 - (0.5 * Math.Cos(2.0 * Math.PI * i / FrameSize))).ToArray();
    private static readonly (int Low, int Upper)[] BandBins = CreateBands();

    private readonly int _channels;
    private readonly long _limit;
    private readonly Resampler _resampler;
    private readonly List<float> _resampled = new(FrameSize * 4);
    private readonly List<uint> _codes = [];
    private readonly List<bool> _silent = [];
    private readonly double[] _re = new double[FrameSize];
    private readonly double[] _im = new double[FrameSize];
    private readonly double[] _energy = new double[Bands];
    private readonly double[] _previous = new double[Bands];
    private float[] _mono = new float[FrameSize * 4];

    private long _frames;
    private int _consumed;
    private long _nextFrameStart;
    private bool _hasPrevious;

    public FingerprintBuilder(int sampleRate, int channels)
    {
        _channels = channels;
        // Source frames beyond 15 minutes are ignored; at 44.1 kHz the limit is 39,690,000 frames.
        _limit = (long)(MaxLength.TotalSeconds * sampleRate);
        _resampler = new Resampler(sampleRate);
    }

    /// <summary>
    /// Takes interleaved frames by reference: the caller decodes in
    /// its own window and nothing stored here keeps a native buffer.
    /// </summary>
    public void Add(ReadOnlySpan<float> interleaved)
    {
        var frames = interleaved.Length / _channels;
        if (_frames >= _limit || frames == 0)
        {
            return;
        }

        // Caps the last chunk at the limit so _frames never passes _limit.
        frames = (int)Math.Min(frames, _limit - _frames);
        if (_mono.Length < frames)
        {
            _mono = new float[frames];
        }

        for (var frame = 0; frame < frames; frame++)
        {
            var sum = 0f;
            for (var channel = 0; channel < _channels; channel++)
            {
                sum += interleaved[(frame * _channels) + channel];
            }

            // Downmixes by averaging so channel count does not change level.
            _mono[frame] = sum / _channels;
        }

        _frames += frames;
        _resampler.Push(_mono.AsSpan(0, frames), _resampled);
        ProcessFrames();
    }

    public AudioFingerprint Finish(TimeSpan decoded)
    {
        _resampler.Finish(_resampled);
        ProcessFrames();
        return new AudioFingerprint([.. _codes], [.. _silent], decoded);
    }

    private void ProcessFrames()
    {
        // _consumed is the absolute resampled index of _resampled[0]; frame starts are absolute
        // too.
        while (_nextFrameStart + FrameSize <= _consumed + _resampled.Count)
        {
            var offset = (int)(_nextFrameStart - _consumed);
            var power = 0.0;
            for (var n = 0; n < FrameSize; n++)
            {
                var x = _resampled[offset + n];
                power += x * x;
                _re[n] = x * Window[n];
                _im[n] = 0;
            }

            Fft.Transform(_re, _im);
            for (var band = 0; band < Bands; band++)
            {
                var energy = 0.0;
                for (var bin = BandBins[band].Low; bin < BandBins[band].Upper; bin++)
                {
                    energy += (_re[bin] * _re[bin]) + (_im[bin] * _im[bin]);
                }

                _energy[band] = energy;
            }

            uint code = 0;
            for (var band = 0; band < Bands - 1; band++)
            {
                // Bit set when band's margin over band+1 grew since the previous frame; 33 bands
                // give 32 bits.
                var edge = (_energy[band] - _energy[band + 1])
                           - (_previous[band] - _previous[band + 1]);
                if (edge > 0)
                {
                    code |= 1u << band;
                }
            }

            _codes.Add(code);
            // The first frame has no real predecessor, so its code is always flagged silent.
            _silent.Add(!_hasPrevious || Math.Sqrt(power / FrameSize) < SilentRms);
            Array.Copy(_energy, _previous, Bands);
            _hasPrevious = true;
            // Hop is 2048/8 = 256 samples, about 46 ms at 5512.5 Hz.
            _nextFrameStart += AudioFingerprint.Hop;
        }

        // Keep whatever the next frame still needs and no more.
        var keep = (int)(_nextFrameStart - _consumed);
        // Trims only once over 65,536 samples are spent, to avoid shifting the list on every call.
        if (keep > FrameSize * 32)
        {
            _resampled.RemoveRange(0, keep);
            _consumed += keep;
        }
    }

    /// <summary>
    /// Logarithmic bands between 300 and 2000 Hz as FFT bin ranges
    /// (5512.5 Hz / 2048 grid, the same layout every builder uses so
    /// codes are comparable across platforms).
    /// </summary>
    private static (int Low, int Upper)[] CreateBands()
    {
        const double Grid = Resampler.OutputRate / FrameSize;
        var bands = new (int Low, int Upper)[Bands];
        for (var band = 0; band < Bands; band++)
        {
            var low = MinHz * Math.Pow(MaxHz / MinHz, (double)band / Bands);
            var high = MinHz * Math.Pow(MaxHz / MinHz, (double)(band + 1) / Bands);
            var binLow = (int)Math.Round(low / Grid);
            // Forces at least one bin per band, since low bands are narrower than the 2.69 Hz
            // grid.
            var binHigh = Math.Max(binLow + 1, (int)Math.Round(high / Grid));
            bands[band] = (binLow, binHigh);
        }
        return bands;
    }
}
