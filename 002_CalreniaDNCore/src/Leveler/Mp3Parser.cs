using System.Buffers.Binary;

namespace Calrenia.DN.Core.Leveler;

/// <summary>
/// The frames of an MP3 file: the audio frames in order, the Xing/Info/VBRI frame before them
/// and the gain range of the granules that carry sound.
/// </summary>
internal sealed record Mp3Layout(
    IReadOnlyList<Mp3Frame> Frames,
    Mp3Frame? InfoFrame,
    LameTag? Lame,
    int AudioEnd,
    int AudibleGranules,
    int MaxGain,
    int MinLoudGain);

/// <summary>
/// Finds the chain of MPEG Layer III frames in an MP3 file.
/// </summary>
internal static class Mp3Parser
{
    public static Mp3Layout Parse(ReadOnlySpan<byte> data)
    {
        var offset = First(data, SkipId3(data))
            ?? throw new Mp3FormatException("Fajl ne sadrži MP3 okvire.");

        var frames = new List<Mp3Frame>();
        while (FrameHeader.Read(data, offset) is { } header && IsLayer3(header)
               && header.SameStream(frames.Count > 0 ? frames[0].Header : header)
               && offset + header.Length <= data.Length)
        {
            frames.Add(new Mp3Frame(offset, header));
            offset += header.Length;
        }

        Mp3Frame? info = null;
        LameTag? lame = null;
        if (InfoTagOffset(data, frames[0]) > 0 || IsVbri(data, frames[0]))
        {
            info = frames[0];
            frames.RemoveAt(0);
            if (frames.Count == 0)
            {
                throw new Mp3FormatException("Fajl ne sadrži MP3 okvire.");
            }

            lame = ReadLame(data, info.Value, frames[0].Offset, offset);
        }

        int audible = 0, maxGain = 0, minLoudGain = 256;
        foreach (var frame in frames)
        {
            foreach (var (width, gain) in Granules(data, frame))
            {
                if (width == 0)
                {
                    continue;
                }

                audible++;
                maxGain = Math.Max(maxGain, gain);
                if (gain > Mp3Gain.SilentGain)
                {
                    minLoudGain = Math.Min(minLoudGain, gain);
                }
            }
        }

        return new Mp3Layout(frames, info, lame, offset, audible, maxGain, minLoudGain);
    }

    /// <summary>(part2_3_length, global_gain) of each granule and channel, granule by granule.</summary>
    public static List<(int Width, int Gain)> Granules(ReadOnlySpan<byte> data, Mp3Frame frame)
    {
        var header = frame.Header;
        var result = new List<(int Width, int Gain)>(header.Granules * header.Channels);
        for (var gr = 0; gr < header.Granules; gr++)
        {
            for (var channel = 0; channel < header.Channels; channel++)
            {
                var bit = GranuleBit(header, gr, channel);
                result.Add((Bits.Read(data, frame.SideInfoOffset, bit, 12), Bits.Read(data, frame.SideInfoOffset, bit + 21, 8)));
            }
        }

        return result;
    }

    /// <summary>Bit offset of a granule's part2_3_length from the start of the side info.</summary>
    public static int GranuleBit(FrameHeader header, int gr, int channel)
    {
        var mono = header.Channels == 1;
        return header.Version == MpegVersion.Mpeg1
            ? 9 + (mono ? 5 : 3) + 4 * header.Channels + (gr * header.Channels + channel) * 59
            : 8 + (mono ? 1 : 2) + channel * 63;
    }

    /// <summary>
    /// Where "Xing" or "Info" starts in the info frame; 0 when it has neither. Encoders place it
    /// right after the side info, some counting the CRC and some (LAME) not.
    /// </summary>
    public static int InfoTagOffset(ReadOnlySpan<byte> data, Mp3Frame infoFrame)
    {
        foreach (var at in (int[])[infoFrame.SideInfoOffset + infoFrame.Header.SideInfoLength, infoFrame.Offset + 4 + infoFrame.Header.SideInfoLength])
        {
            if (at + 8 <= data.Length && (data.Slice(at, 4).SequenceEqual("Xing"u8) || data.Slice(at, 4).SequenceEqual("Info"u8)))
            {
                return at;
            }
        }

        return 0;
    }

    private static bool IsVbri(ReadOnlySpan<byte> data, Mp3Frame frame) =>
        frame.Offset + 40 <= data.Length && data.Slice(frame.Offset + 36, 4).SequenceEqual("VBRI"u8);

    private static bool IsLayer3(FrameHeader header) => header.Layer == 3 && !header.FreeFormat;

    /// <summary>The first byte after a leading ID3v2 tag, or 0 when there is none.</summary>
    private static int SkipId3(ReadOnlySpan<byte> data)
    {
        if (data.Length < 10 || !data[..3].SequenceEqual("ID3"u8))
        {
            return 0;
        }

        // The size is stored in four 7-bit bytes; a footer adds another ten bytes.
        var size = (data[6] & 0x7F) << 21 | (data[7] & 0x7F) << 14 | (data[8] & 0x7F) << 7 | (data[9] & 0x7F);
        return 10 + size + ((data[5] & 0x10) != 0 ? 10 : 0);
    }

    /// <summary>The first Layer III header whose frame is followed by another of the same stream (or by the end).</summary>
    private static int? First(ReadOnlySpan<byte> data, int from)
    {
        for (var at = from; at + 4 <= data.Length; at++)
        {
            if (FrameHeader.Read(data, at) is not { } header || !IsLayer3(header))
            {
                continue;
            }

            var next = at + header.Length;
            if (next == data.Length || (FrameHeader.Read(data, next) is { } following && following.SameStream(header)))
            {
                return at;
            }
        }

        return null;
    }

    /// <summary>The LAME tag after the Xing fields that the Xing flags say are present.</summary>
    private static LameTag? ReadLame(ReadOnlySpan<byte> data, Mp3Frame info, int musicStart, int musicEnd)
    {
        var xing = InfoTagOffset(data, info);
        if (xing == 0)
        {
            return null;
        }

        var flags = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(xing + 4, 4));
        var tag = xing + 8 + ((flags & 1) != 0 ? 4 : 0) + ((flags & 2) != 0 ? 4 : 0)
                  + ((flags & 4) != 0 ? 100 : 0) + ((flags & 8) != 0 ? 4 : 0);
        if (tag + 36 > info.End || !data.Slice(tag, 4).SequenceEqual("LAME"u8))
        {
            return null;
        }

        var musicCrc = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(tag + 32, 2));
        return new LameTag(info.Offset, tag + 32, tag + 34, musicStart, musicEnd,
            musicCrc == Crc16.Arc(data[musicStart..musicEnd]));
    }
}

/// <summary>Big-endian bit fields, most significant bit first.</summary>
internal static class Bits
{
    public static int Read(ReadOnlySpan<byte> data, int byteOffset, int bitOffset, int width)
    {
        var value = 0;
        for (var i = bitOffset; i < bitOffset + width; i++)
        {
            value = value << 1 | (data[byteOffset + i / 8] >> (7 - i % 8)) & 1;
        }

        return value;
    }

    public static void Write(Span<byte> data, int byteOffset, int bitOffset, int width, int value)
    {
        for (var i = 0; i < width; i++)
        {
            var bit = bitOffset + i;
            var mask = 1 << (7 - bit % 8);
            ref var target = ref data[byteOffset + bit / 8];
            target = (byte)(((value >> (width - 1 - i)) & 1) != 0 ? target | mask : target & ~mask);
        }
    }
}

/// <summary>The two CRC-16 sums of an MP3 file.</summary>
internal static class Crc16
{
    /// <summary>The MPEG audio CRC (0x8005, start 0xFFFF) over header bytes 2–3 and the side info.</summary>
    public static ushort Frame(ReadOnlySpan<byte> data, Mp3Frame frame)
    {
        ushort crc = 0xFFFF;
        crc = Msb(crc, data.Slice(frame.Offset + 2, 2));
        return Msb(crc, data.Slice(frame.SideInfoOffset, frame.Header.SideInfoLength));
    }

    /// <summary>CRC-16/ARC (0x8005 reflected, start 0), the sum LAME writes.</summary>
    public static ushort Arc(ReadOnlySpan<byte> data)
    {
        ushort crc = 0;
        foreach (var b in data)
        {
            crc ^= b;
            for (var i = 0; i < 8; i++)
            {
                crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
        }

        return crc;
    }

    private static ushort Msb(ushort crc, ReadOnlySpan<byte> data)
    {
        foreach (var b in data)
        {
            crc ^= (ushort)(b << 8);
            for (var i = 0; i < 8; i++)
            {
                crc = (ushort)((crc & 0x8000) != 0 ? (crc << 1) ^ 0x8005 : crc << 1);
            }
        }

        return crc;
    }
}
