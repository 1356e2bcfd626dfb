using NVorbis;

namespace Calrenia.DN.Audio.Readers;

/// <summary>Ogg Vorbis dekoder: NVorbis. ClipSamples je isključen da dekoder ne seče
/// odbirke na ±1.0.</summary>
internal sealed class VorbisPcmReader : IPcmReader
{
    private readonly VorbisReader _reader;
    private readonly long? _covered;

    public VorbisPcmReader(Stream stream)
    {
        // Pokrivenost stranica se meri pre nego što čitač počne da troši tok.
        _covered = OggProbe.CoveredSamples(stream);
        try
        {
            _reader = new VorbisReader(stream, closeOnDispose: true) { ClipSamples = false };
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException or IndexOutOfRangeException)
        {
            stream.Dispose();
            throw new AudioDecodeException("Ogg Vorbis zaglavlje je oštećeno: " + ex.Message, ex);
        }
        if (_reader.Channels <= 0 || _reader.SampleRate <= 0)
        {
            _reader.Dispose();
            throw new AudioDecodeException("Ogg Vorbis tok nema ispravan format zvuka.");
        }
    }

    public int SampleRate => _reader.SampleRate;
    public int Channels => _reader.Channels;
    /// <summary>
    /// A total of 0 or less is treated as an unknown length.
    /// </summary>
    public long? LengthFrames => _reader.TotalSamples > 0 ? _reader.TotalSamples : null;
    public TimeSpan? Duration => _reader.TotalSamples > 0 ? _reader.TotalTime : null;
    public long PositionFrames => _reader.SamplePosition;
    public string DecoderName => "NVorbis";
    public string Codec => "Vorbis";
    public bool CanSeek => true;

    public int Read(Span<float> buffer)
    {
        // Traži se samo ceo broj okvira, da kanali ostanu poravnati.
        var safe = buffer.Length - buffer.Length % Channels;
        try
        {
            var read = _reader.ReadSamples(buffer[..safe]);
            // NVorbis na oštećenom ili presečenom toku vrati 0 kao na kraju; pravi kraj se
            // prepoznaje po tome što pozicija stiže do zvuka koji pokrivaju stranice fajla.
            if (read == 0 && safe > 0 && _covered is { } covered && _reader.SamplePosition + SampleRate / 20 < covered)
                throw new AudioDecodeException($"Ogg Vorbis tok je oštećen: dekodiranje je stalo posle {_reader.SamplePosition / (double)SampleRate:0.0} s, " +
                    $"a stranice fajla pokrivaju bar {covered / (double)SampleRate:0.0} s.");
            return read - read % Channels;
        }
        catch (Exception ex) when (ex is InvalidDataException or IndexOutOfRangeException or ArgumentException or EndOfStreamException)
        {
            throw new AudioDecodeException("Ogg Vorbis podaci su oštećeni ili odsečeni: " + ex.Message, ex);
        }
    }

    public void Seek(TimeSpan position)
    {
        var target = (long)(Math.Max(0, position.TotalSeconds) * SampleRate);
        // Clamped to the last sample, not to the total, so the position set stays inside the
        // stream.
        if (_reader.TotalSamples > 0) target = Math.Min(target, Math.Max(0, _reader.TotalSamples - 1));
        try { _reader.SamplePosition = target; }
        catch (InvalidDataException) { _reader.SamplePosition = Math.Max(0, target - 2 * SampleRate); }
    }

    public void Dispose() => _reader.Dispose();
}
