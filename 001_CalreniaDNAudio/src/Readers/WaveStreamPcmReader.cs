/*
 * Adapts a NAudio WaveStream to IPcmReader. Samples come from its sample-provider view, while
 * length, position and seeking work on the wave stream's bytes divided by the block alignment. An
 * optional second stream is disposed together with it.
 */
using NAudio.Wave;

namespace Calrenia.DN.Audio.Readers;

/// <summary>PCM čitač iznad svakog WaveStream-a: odbirke daje NAudio-ov ISampleProvider.</summary>
internal sealed class WaveStreamPcmReader : IPcmReader
{
    private readonly WaveStream _stream;
    private readonly ISampleProvider _samples;
    private readonly Stream? _owned;
    private readonly int _channels;

    public WaveStreamPcmReader(WaveStream stream, string decoder, string codec, Stream? ownsStream = null)
    {
        _stream = stream;
        _owned = ownsStream;
        _samples = stream.ToSampleProvider();
        _channels = _samples.WaveFormat.Channels;
        DecoderName = decoder;
        Codec = codec;
        if (_channels <= 0 || _samples.WaveFormat.SampleRate <= 0)
            throw new AudioDecodeException("Dekoder je prijavio neispravan format zvuka.");
    }

    public int SampleRate => _samples.WaveFormat.SampleRate;
    public int Channels => _channels;
    /// <summary>
    /// Converts bytes to frames by BlockAlign, e.g. 1,764,000 bytes of 16-bit stereo (BlockAlign 4)
    /// is 441,000 frames, 10 s at 44.1 kHz; a zero length reads as unknown.
    /// </summary>
    public long? LengthFrames => _stream.Length > 0 ? _stream.Length / _stream.WaveFormat.BlockAlign : null;
    public TimeSpan? Duration => LengthFrames is { } f ? TimeSpan.FromSeconds((double)f / SampleRate) : null;
    public long PositionFrames => _stream.Position / _stream.WaveFormat.BlockAlign;
    public string DecoderName { get; }
    public string Codec { get; }
    public bool CanSeek => _stream.CanSeek;

    public int Read(Span<float> buffer)
    {
        // Vraća se samo ceo kanalni okvir kako bi kanali ostali u sinhronizaciji.
        var safe = buffer.Length - buffer.Length % _channels;
        var read = _samples.Read(buffer[..safe]);
        // For example, a 1001-float stereo buffer asks for 1000 floats, and a short read of 7
        // floats returns 6.
        return read - read % _channels;
    }

    public void Seek(TimeSpan position)
    {
        // Frames times BlockAlign gives the byte offset, e.g. 1.5 s at 44.1 kHz with BlockAlign 4
        // is 264,600; it is clamped only when the length is known.
        var target = (long)(Math.Max(0, position.TotalSeconds) * SampleRate) * _stream.WaveFormat.BlockAlign;
        _stream.Position = _stream.Length > 0 ? Math.Min(target, _stream.Length) : target;
    }

    public void Dispose()
    {
        _stream.Dispose();
        _owned?.Dispose();
    }
}
