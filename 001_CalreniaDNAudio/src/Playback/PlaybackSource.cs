using NAudio.Wave;
using Calrenia.DN.Audio.Dsp;

namespace Calrenia.DN.Audio.Playback;

/// <summary>
/// Live-owned source: the UI thread seeks/toggles mute while the audio thread pulls.
/// Every touch of the reader is serialised by a lock, so a seek can at worst delay
/// the next callback by one (short) read.
/// </summary>
internal sealed class PlaybackSource : ISampleProvider
{
    private readonly Lock _gate = new();
    private IPcmReader? _reader;
    private readonly int _inChannels;
    private float[] _scratch;
    private bool _closed;

    public PlaybackSource(IPcmReader reader)
    {
        _reader = reader;
        _inChannels = reader.Channels;
        _scratch = [];
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(reader.SampleRate, Math.Min(2, reader.Channels));
        Volume = 1f;
        Gain = 1f;
    }

    public WaveFormat WaveFormat { get; } // at most stereo: wider layouts are folded down

    public float Volume { get; set; }
    public bool IsMuted { get; set; }

    /// <summary>Loudness-normalisation factor; fixed for the life of the source.</summary>
    public float Gain { get; init; }

    /// <summary>Per-file level readout; fed on the audio thread, read by the UI's render loop.</summary>
    public LiveMeter? Meter { get; init; }

    /// <summary>Non-null once the decoder has thrown; the player reports it when the output stops.</summary>
    public Exception? Error { get; private set; }

    public int Read(Span<float> buffer)
    {
        try
        {
            int frames;
            lock (_gate)
            {
                if (_closed) return 0;

                if (_inChannels <= 2)
                {
                    // Read returns samples; dividing by the channel count gives whole frames.
                    frames = _reader!.Read(buffer) / _inChannels;
                }
                else
                {
                    // Output is stereo, so a buffer of N samples holds N/2 frames, each needing
                    // _inChannels input samples.
                    frames = buffer.Length / 2;
                    // Scratch only grows, so steady-state reads allocate nothing.
                    if (_scratch.Length < frames * _inChannels) _scratch = new float[frames * _inChannels];
                    frames = _reader!.Read(_scratch.AsSpan(0, frames * _inChannels)) / _inChannels;
                    FoldToStereo(_scratch, buffer, frames);
                }
            }

            // The meter sees the level after file gain but before volume and mute.
            Meter?.Process(buffer[..(frames * WaveFormat.Channels)], Gain);

            var gain = IsMuted ? 0f : Volume * Gain;
            var count = frames * WaveFormat.Channels;
            // At unity gain the multiply loop is skipped.
            if (gain != 1f)
            {
                for (var i = 0; i < count; i++) buffer[i] *= gain;
            }
            return count;
        }
        catch (Exception ex)
        {
            // Returning 0 ends the output's stream, which reaches OnOutputStopped, where this
            // error is reported.
            Error = ex; // surfaced by the player on the UI's terms
            return 0;
        }
    }

    /// <summary>Downmix to stereo: centre and surrounds at -3 dB, LFE dropped, result halved.</summary>
    private void FoldToStereo(float[] input, Span<float> output, int frames)
    {
        // Channel order assumed per frame:
        //   3.0  FL FR FC             4.0  FL FR BL BR
        //   5.0  FL FR FC SL SR       5.1  FL FR FC LFE SL SR
        //   (wider layouts are folded with the 5.1 positions.)
        var (centre, left, right) = _inChannels switch
        {
            3 => (2, -1, -1),
            4 => (-1, 2, 3),
            5 => (2, 3, 4),
            _ => (2, 4, 5),
        };

        for (var i = 0; i < frames; i++)
        {
            var o = i * _inChannels;
            var l = input[o];
            var r = input[o + 1];
            // 0.7071 is about -3 dB. Example: FL 0.2, FC 0.4 gives left (0.2 + 0.283) * 0.5, about
            // 0.241.
            if (centre >= 0) { l += 0.7071f * input[o + centre]; r += 0.7071f * input[o + centre]; }
            if (left >= 0) { l += 0.7071f * input[o + left]; r += 0.7071f * input[o + right]; }
            output[2 * i] = l * 0.5f;
            output[2 * i + 1] = r * 0.5f;
        }
    }

    public void Seek(TimeSpan position)
    {
        lock (_gate)
        {
            if (_closed) return;
            _reader!.Seek(position);
            // Level history from before the jump is discarded so the meter doesn't show stale
            // peaks.
            Meter?.Reset();
        }
    }

    public void Close()
    {
        lock (_gate)
        {
            if (_closed) return;
            // Set before disposing so any later Read or Seek returns without touching the reader.
            _closed = true;
            _reader!.Dispose();
        }
    }
}
