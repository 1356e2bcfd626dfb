/*
 * Recognises the codec of an Ogg stream from its first packet, parses the Opus identification
 * header and measures how many samples the container's pages cover. OpusPcmReader uses these
 * probes, decodes raw packets from OpusOggReadStream with its own Concentus decoder, drops the
 * pre-skip frames, applies the header gain and stops at the declared length. Open rewinds the
 * stream to 0, so the stream must be seekable.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using Concentus;
using Concentus.Oggfile;

namespace Calrenia.DN.Audio.Readers;

/// <summary>OpusHead sa ID stranice zaglavlja.</summary>
internal sealed record OpusHead(int Channels, int PreSkip, int InputSampleRate, double OutputGainDb, int MappingFamily);

/// <summary>Provera kontejnera Ogg kod oba dekodera: prepoznavanje kodeka, OpusHead zaglavlje
/// i broj odbiraka koje pokrivaju stranice fajla.</summary>
internal static class OggProbe
{
    /// <summary>
    /// Reads from the current position, so it expects the stream to be at the first page; it
    /// advances the stream and leaves restoring it to the caller.
    /// </summary>
    public static OggCodec Detect(Stream stream)
    {
        var packet = FirstPacket(stream);
        if (packet is null) return OggCodec.Unknown;
        if (packet.Length >= 7 && packet[0] == 0x01 && Encoding.ASCII.GetString(packet, 1, 6) == "vorbis") return OggCodec.Vorbis;
        if (packet.Length >= 8 && Encoding.ASCII.GetString(packet, 0, 8) == "OpusHead") return OggCodec.Opus;
        return packet.Length >= 5 && packet[0] == 0x7F && Encoding.ASCII.GetString(packet, 1, 4) == "FLAC" ? OggCodec.Flac : OggCodec.Unknown;
    }

    public static OpusHead? ReadOpusHead(Stream stream)
    {
        var packet = FirstPacket(stream);
        // After the 8-byte magic come the version at byte 8, the channel count at 9, a 16-bit
        // pre-skip at 10, a 32-bit input rate at 12, a signed 16-bit gain in 1/256 dB at 16 (e.g.
        // 512 gives 2.0 dB) and the mapping family at 18, so fewer than 19 bytes is rejected.
        if (packet is null || packet.Length < 19 || Encoding.ASCII.GetString(packet, 0, 8) != "OpusHead") return null;
        return new OpusHead(packet[9], BinaryPrimitives.ReadUInt16LittleEndian(packet.AsSpan(10)),
            (int)BinaryPrimitives.ReadUInt32LittleEndian(packet.AsSpan(12)), BinaryPrimitives.ReadInt16LittleEndian(packet.AsSpan(16)) / 256.0, packet[18]);
    }

    /// <summary>Broj odbiraka koje pokrivaju stranice kontejnera: razlika granulepos-a poslednje
    /// ispravne stranice i prve stranice sa zvukom. Pozicija toka se posle merenja vraća.</summary>
    public static long? CoveredSamples(Stream stream)
    {
        if (!stream.CanSeek) return null;
        var origin = stream.Position;
        try
        {
            stream.Position = 0;
            var first = FirstAudioGranule(stream);
            var last = LastGranule(stream);
            // Returns null unless both granules exist and the last exceeds the first, e.g. 480312
            // − 1272 = 479040; the finally block restores the caller's position even when an
            // IOException ends the measurement.
            return first is { } a && last is { } b && b > a ? b - a : null;
        }
        catch (IOException) { return null; }
        finally { stream.Position = origin; }
    }

    /// <summary>Obilazi stranice od početka dok ne nađe onu sa granulepos-om koji vodi ka zvuku.</summary>
    private static long? FirstAudioGranule(Stream stream)
    {
        var header = new byte[27];
        // Header-only pages carry granule 0, so pages are skipped until a positive granule
        // appears, each body length being the sum of its lacing values; the search gives up after
        // 64 pages.
        for (var pages = 0; pages < 64; pages++)
        {
            if (stream.ReadAtLeast(header, header.Length, false) < header.Length || Encoding.ASCII.GetString(header, 0, 4) != "OggS") return null;
            var segments = new byte[header[26]];
            if (stream.ReadAtLeast(segments, segments.Length, false) < segments.Length) return null;
            var granule = BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(6));
            if (granule > 0) return granule;
            stream.Position += segments.Sum(b => (long)b);
        }
        return null;
    }

    /// <summary>Poslednja stranica sa važećim CRC-om, čitana sa repa fajla (do 256 KiB).</summary>
    private static long? LastGranule(Stream stream)
    {
        // At most the last 256 KiB are searched, scanning backwards so that the first verified
        // page found is the last one in the file.
        var length = (int)Math.Min(stream.Length, 256 * 1024);
        var tail = new byte[length];
        stream.Position = stream.Length - length;
        stream.ReadExactly(tail);
        for (var i = length - 27; i >= 0; i--)
        {
            if (tail[i] != (byte)'O' || tail[i + 1] != (byte)'g' || tail[i + 2] != (byte)'g' || tail[i + 3] != (byte)'S' || tail[i + 4] != 0) continue;
            var segments = tail[i + 26];
            var size = 27 + segments;
            // The segment table must fit before its lacing values are summed, and the whole page
            // must fit before the CRC check; a granule of -1 marks a page on which no packet ends
            // and is passed over.
            if (i + size > length) continue;
            for (var j = 0; j < segments; j++)
                size += tail[i + 27 + j];
            var granule = BinaryPrimitives.ReadInt64LittleEndian(tail.AsSpan(i + 6));
            if (i + size <= length && granule >= 0 && CrcMatches(tail.AsSpan(i, size))) return granule;
        }
        return null;
    }

    /// <summary>CRC iz Ogg specifikacije: polinom 0x04C11DB7 bez refleksije, početna vrednost 0.</summary>
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256)
        .Select(i =>
        {
            var register = (uint)(i << 24);
            for (var b = 0; b < 8; b++) register = (register & 0x80000000) != 0 ? (register << 1) ^ 0x04C11DB7 : register << 1;
            return register;
        })
        .ToArray();

    private static bool CrcMatches(ReadOnlySpan<byte> page)
    {
        var expected = BinaryPrimitives.ReadUInt32LittleEndian(page[22..]);
        var crc = 0u;
        for (var i = 0; i < page.Length; i++)
        {
            // The stored CRC bytes 22–25 count as zero while the CRC is computed, and the result
            // is then compared with their little-endian value.
            var value = i is >= 22 and < 26 ? (byte)0 : page[i];
            crc = (crc << 8) ^ CrcTable[((int)(crc >> 24) ^ value) & 0xFF];
        }
        return crc == expected;
    }

    /// <summary>Prvi paket sa početka toka, iz tela prve Ogg stranice
    /// (OpusHead, Vorbis-ovo identifikaciono zaglavlje ili FLAC zaglavlje).</summary>
    private static byte[]? FirstPacket(Stream stream)
    {
        var header = new byte[27];
        if (stream.ReadAtLeast(header, header.Length, false) < header.Length) return null;
        if (Encoding.ASCII.GetString(header, 0, 4) != "OggS") return null;
        var segments = new byte[header[26]];
        if (stream.ReadAtLeast(segments, segments.Length, false) < segments.Length) return null;
        var size = 0;
        foreach (var segment in segments)
        {
            size += segment;
            // A lacing value below 255 ends the packet, e.g. lacing 255, 255, 10 gives a 520-byte
            // packet.
            if (segment < 255) break;
        }
        var packet = new byte[size];
        return stream.ReadAtLeast(packet, size, false) >= size ? packet : null;
    }
}

/// <summary>Ogg Opus dekoder: Concentus posle kontejnerskog čitača koji izdaje pojedinačne
/// pakete; pozicija se broji po dekodiranim odbircima.</summary>
internal sealed class OpusPcmReader : IPcmReader
{
    /// <summary>
    /// Opus is decoded at 48 kHz here; 5760 frames is 120 ms, the longest Opus packet, so _decoded
    /// can hold any single packet.
    /// </summary>
    private const int Rate = 48000;
    private const int MaxFrame = 5760;

    private readonly Stream _stream;
    private readonly OpusHead _head;
    private readonly float _gain;
    private readonly long? _length;
    private readonly long? _covered;
    private readonly float[] _decoded;
    private OpusOggReadStream _reader;
    private IOpusDecoder _decoder;
    /// <summary>
    /// These count floats, not frames: the decoded samples in _decoded that are still waiting to be
    /// handed out.
    /// </summary>
    private int _pendingCount, _pendingOffset;
    private long _toSkip;
    private long _position;
    /// <summary>
    /// True while _position counts from the start of the stream; a seek to any other point clears
    /// it, which turns off the cut-short check.
    /// </summary>
    private bool _exact = true;

    public OpusPcmReader(Stream stream)
    {
        _stream = stream;
        _head = OggProbe.ReadOpusHead(stream)
            ?? throw new AudioDecodeException("Opus zaglavlje (OpusHead) nedostaje ili je oštećeno.");
        if (_head.Channels is < 1 or > 2)
        {
            stream.Dispose();
            throw new AudioDecodeException($"Opus sa {_head.Channels} kanala (višekanalni tok) nije podržan — samo mono i stereo.");
        }
        _decoded = new float[MaxFrame * _head.Channels];
        (_reader, _decoder) = Open();
        // Converts decibels to a linear factor: 6 dB gives about 1.995, and 0 dB gives 1.
        _gain = (float)Math.Pow(10, _head.OutputGainDb / 20.0);
        _toSkip = _head.PreSkip;
        // GranuleCount includes the pre-skip, e.g. 480312 − 312 = 480000 frames, which is 10 s; a
        // count that is not larger leaves the length unknown.
        _length = _reader.GranuleCount > _head.PreSkip ? _reader.GranuleCount - _head.PreSkip : null;
        _covered = OggProbe.CoveredSamples(stream);
    }

    public int SampleRate => Rate;
    public int Channels => _head.Channels;
    public long? LengthFrames => _length;
    public TimeSpan? Duration => _length is { } frames ? TimeSpan.FromSeconds(frames / (double)Rate) : null;
    public long PositionFrames => _position;
    public string DecoderName => "Concentus";
    public string Codec => "Opus";
    public bool CanSeek => _reader.CanSeek;

    public int Read(Span<float> buffer)
    {
        var channels = Channels;
        var written = 0;
        // Loops while a whole frame still fits, so the returned count is always a multiple of the
        // channel count.
        while (written + channels <= buffer.Length)
        {
            if (_length is { } length && _position >= length)
            {
                ThrowIfCutShort();
                break;
            }
            if (_pendingOffset >= _pendingCount)
            {
                if (!DecodeNextPacket()) break;
                continue;
            }
            if (_toSkip > 0)
            {
                // Pre-skip frames are dropped from the start of the decoded output, possibly
                // across several packets.
                var skip = (int)Math.Min(_toSkip, (_pendingCount - _pendingOffset) / channels);
                _pendingOffset += skip * channels;
                _toSkip -= skip;
                continue;
            }
            var frames = Math.Min((buffer.Length - written) / channels, (_pendingCount - _pendingOffset) / channels);
            // Clipping to the declared length cuts any samples decoded past the final granule.
            if (_length is { } end) frames = (int)Math.Min(frames, end - _position);
            for (var i = 0; i < frames * channels; i++)
                buffer[written + i] = _decoded[_pendingOffset + i] * _gain;
            _pendingOffset += frames * channels;
            written += frames * channels;
            _position += frames;
        }
        return written;
    }

    private bool DecodeNextPacket()
    {
        var packet = _reader.HasNextPacket ? _reader.ReadNextRawPacket() : null;
        if (packet is null)
        {
            // Čitač vraća kraj i na presečenom toku i na oštećenoj stranici; greška iz
            // LastError razlikuje oštećenje od kraja.
            var error = _reader.LastError;
            if (error is not null && error.Length > 0)
                throw new AudioDecodeException($"Opus tok je oštećen posle {_position / (double)Rate:0.0} s: {error}");
            ThrowIfCutShort();
            return false;
        }
        try
        {
            // Decode returns frames per channel, e.g. 960 for a 20 ms packet, so the float count
            // is that number times the channels.
            var samples = _decoder.Decode(packet, _decoded, MaxFrame, false);
            _pendingCount = samples * Channels;
            _pendingOffset = 0;
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            throw new AudioDecodeException($"Opus paket posle {_position / (double)Rate:0.0} s nije dekodiran: {ex.Message}", ex);
        }
    }

    /// <summary>Ako stranice fajla pokrivaju više zvuka nego što je dekodirano, tok je odsečen
    /// ili oštećen. Tolerancija je 50 ms. Provera važi samo dok je pozicija tačna, tj. dok
    /// nije bilo pretraživanja na mesto različito od početka.</summary>
    private void ThrowIfCutShort()
    {
        // Rate / 20 is 2400 frames, the 50 ms tolerance; e.g. with 480000 covered frames after the
        // pre-skip, a stop at 470000 throws because 472400 still falls short.
        if (_exact && _covered is { } covered && _position + Rate / 20 < covered - _head.PreSkip)
            throw new AudioDecodeException(string.Create(CultureInfo.GetCultureInfo("sr-Latn-RS"),
                $"Opus tok je oštećen: dekodiranje je stalo posle {_position / (double)Rate:0.0} s, a stranice fajla pokrivaju bar {(covered - _head.PreSkip) / (double)Rate:0.0} s."));
    }

    public void Seek(TimeSpan position)
    {
        // Converts seconds to frames, e.g. 2.5 s is 120000 frames, clamped to the length when it
        // is known.
        var target = (long)(Math.Max(0, position.TotalSeconds) * Rate);
        if (_length is { } length) target = Math.Min(target, length);
        _pendingCount = _pendingOffset = 0;
        // Čitač ne ume da se vrati na početak — posle iscrpljenja ostaje iscrpljen.
        if (target == 0 || !_reader.HasNextPacket) (_reader, _decoder) = Open();
        // Only a seek to 0 restores exact counting and the pre-skip.
        _exact = target == 0;
        if (target == 0) _toSkip = _head.PreSkip;
        else
        {
            // The container position includes the pre-skip, so 120000 frames seeks to 120312/48000
            // s; resetting the decoder keeps audio from before the jump out, and _position is then
            // taken to be the target.
            _reader.SeekTo(TimeSpan.FromSeconds((target + _head.PreSkip) / (double)Rate));
            _decoder.ResetState();
            _toSkip = 0;
        }
        _position = target;
    }

    private (OpusOggReadStream reader, IOpusDecoder decoder) Open()
    {
        _stream.Position = 0;
        // The first decoder goes to the Ogg reader, which here only hands out raw packets; the
        // second decodes those packets in DecodeNextPacket.
        return (new OpusOggReadStream(OpusCodecFactory.CreateDecoder(Rate, _head.Channels), _stream),
            OpusCodecFactory.CreateDecoder(Rate, _head.Channels));
    }

    public void Dispose() => _stream.Dispose();
}
