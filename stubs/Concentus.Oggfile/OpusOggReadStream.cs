// Stand-in for Concentus.Oggfile's OpusOggReadStream (not served by NuGet): reads the Opus packets
// of an Ogg stream, page by page, with the members OpusPcmReader calls.
using System.Buffers.Binary;
using Concentus.Structs;

namespace Concentus.Oggfile;

/// <summary>
/// Reads the audio packets of an Ogg Opus stream from its position: each page CRC-checked, the
/// lacing joined into packets, OpusHead and OpusTags left out.
/// </summary>
public sealed class OpusOggReadStream
{
    private const int Rate = 48000;
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(i =>
    {
        var r = (uint)i << 24;
        for (var bit = 0; bit < 8; bit++)
            r = (r & 0x80000000) != 0 ? (r << 1) ^ 0x04C11DB7 : r << 1;
        return r;
    }).ToArray();

    private readonly Stream _stream;
    private readonly List<(long Offset, long Granule)> _pages = [];
    private readonly Queue<byte[]> _packets = new();
    private readonly MemoryStream _partial = new();
    private bool _ended;

    public OpusOggReadStream(IOpusDecoder decoder, Stream stream)
    {
        _stream = stream;
        if (stream.CanSeek)
        {
            var start = stream.Position;
            IndexPages();
            stream.Position = start;
        }
    }

    /// <summary>Why reading stopped on a broken or cut stream; null at a clean end.</summary>
    public string? LastError { get; private set; }

    /// <summary>The granule position of the last page: the length at 48 kHz, pre-skip included.</summary>
    public long GranuleCount => _pages.Count > 0 ? _pages.Max(p => p.Granule) : 0;

    public bool CanSeek => _stream.CanSeek;

    public bool HasNextPacket
    {
        get
        {
            while (_packets.Count == 0 && !_ended)
                ReadPage(keep: true);
            return _packets.Count > 0;
        }
    }

    /// <summary>The next audio packet; null at the end or at a broken page.</summary>
    public byte[]? ReadNextRawPacket() => HasNextPacket ? _packets.Dequeue() : null;

    /// <summary>Afterwards the next packet is the one playing at <paramref name="time"/>.</summary>
    public void SeekTo(TimeSpan time)
    {
        var target = (long)(time.TotalSeconds * Rate);
        // The last page whose packets all end at or before the target; reading starts there and
        // its own packets are dropped.
        var from = _pages.Where(p => p.Granule >= 0 && p.Granule <= target).DefaultIfEmpty(_pages.FirstOrDefault()).Last();
        _stream.Position = from.Offset;
        _packets.Clear();
        _partial.SetLength(0);
        _ended = false;
        LastError = null;
        ReadPage(keep: false);

        var at = Math.Max(0, from.Granule);
        while (HasNextPacket)
        {
            var length = OpusPacketInfo.GetNumSamples(_packets.Peek(), Rate);
            if (at + length > target)
                break;
            at += length;
            _packets.Dequeue();
        }
    }

    /// <summary>Reads one page; its finished audio packets are queued when <paramref name="keep"/>.</summary>
    private void ReadPage(bool keep)
    {
        var offset = _stream.Position;
        var header = new byte[27];
        var got = _stream.ReadAtLeast(header, 27, throwOnEndOfStream: false);
        if (got == 0)
        {
            _ended = true;
            return;
        }
        if (got < 27 || !header.AsSpan(0, 4).SequenceEqual("OggS"u8))
        {
            Fail(got < 27 ? $"stranica na bajtu {offset} je presečena" : $"na bajtu {offset} nema Ogg stranice");
            return;
        }

        var lacing = new byte[header[26]];
        var bodyLength = _stream.ReadAtLeast(lacing, lacing.Length, throwOnEndOfStream: false) == lacing.Length ? lacing.Sum(l => l) : -1;
        var body = new byte[Math.Max(0, bodyLength)];
        if (bodyLength < 0 || _stream.ReadAtLeast(body, body.Length, throwOnEndOfStream: false) < body.Length)
        {
            Fail($"stranica na bajtu {offset} je presečena");
            return;
        }

        var crc = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(22));
        header.AsSpan(22, 4).Clear();
        if (Crc(Crc(Crc(0, header), lacing), body) != crc)
        {
            Fail($"stranica na bajtu {offset} ima pogrešan CRC");
            return;
        }

        // A page that does not continue a packet starts with a clean slate.
        if ((header[5] & 1) == 0)
            _partial.SetLength(0);
        var at = 0;
        foreach (var size in lacing)
        {
            _partial.Write(body, at, size);
            at += size;
            // A lacing value below 255 ends the packet.
            if (size < 255)
            {
                var packet = _partial.ToArray();
                _partial.SetLength(0);
                if (keep && !IsHeader(packet))
                    _packets.Enqueue(packet);
            }
        }
    }

    private void Fail(string why)
    {
        LastError = why;
        _ended = true;
    }

    private static bool IsHeader(byte[] packet) =>
        packet.AsSpan().StartsWith("OpusHead"u8) || packet.AsSpan().StartsWith("OpusTags"u8);

    /// <summary>Offsets and granule positions of the pages, read from their headers alone.</summary>
    private void IndexPages()
    {
        var header = new byte[27];
        while (_stream.ReadAtLeast(header, 27, throwOnEndOfStream: false) == 27 && header.AsSpan(0, 4).SequenceEqual("OggS"u8))
        {
            var offset = _stream.Position - 27;
            var lacing = new byte[header[26]];
            if (_stream.ReadAtLeast(lacing, lacing.Length, throwOnEndOfStream: false) < lacing.Length)
                break;
            var end = _stream.Position + lacing.Sum(l => l);
            if (end > _stream.Length)
                break;
            _pages.Add((offset, BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(6))));
            _stream.Position = end;
        }
    }

    private static uint Crc(uint crc, ReadOnlySpan<byte> data)
    {
        foreach (var b in data)
            crc = (crc << 8) ^ CrcTable[(byte)(crc >> 24) ^ b];
        return crc;
    }
}
