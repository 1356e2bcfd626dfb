using System.Buffers.Binary;

using Calrenia.DN.Core.Leveler;

namespace Calrenia.DN.Core.Trim;

/// <summary>Sečenje MP3 fajla.</summary>
internal static class Mp3Cut
{
    /// <summary>Koliko uzoraka ima jedan okvir.</summary>
    public static int FrameSamples(FrameHeader header) => header.Granules * 576;

    /// <summary>Koliko okvira zauzimaju zadate milisekunde na početku i na kraju.</summary>
    public static (int Head, int Tail) Frames(Mp3Layout layout, int startMs, int endMs)
    {
        // Frame timing is taken from the first frame only, so every frame is assumed to share its
        // sample rate and granule count.
        var first = layout.Frames[0].Header;
        // Frames per millisecond; at 44100 Hz with 1152 samples per frame this is 44100 / 1000 /
        // 1152 ≈ 0.0383.
        var perMs = first.SampleRate / 1000.0 / FrameSamples(first);

        // Okvir koji je samo delom zahvaćen računa se kao ceo.
        return ((int)Math.Ceiling(startMs * perMs), (int)Math.Ceiling(endMs * perMs));
    }

    /// <summary>
    /// Seče okvire <paramref name="head"/>+<paramref name="tail"/> na početku i kraju.
    /// </summary>
    public static byte[] Cut(ReadOnlySpan<byte> data, Mp3Layout layout, int head, int tail)
    {
        // VBRI zaglavlje se ne ažurira, pa se takav fajl ne seče.
        if (layout.InfoFrame is { } info && info.Offset + 40 <= data.Length && data.Slice(info.Offset + 36, 4).SequenceEqual("VBRI"u8))
        {
            throw new InvalidDataException("MP3 sa starim VBRI zaglavljem se ne seče, fajl nije promenjen.");
        }

        // Prazan fajl na samom decoderu — poruka koja kaže o čemu se radi, ne IndexOutOfRange iz dubine.
        if (head + tail >= layout.Frames.Count)
        {
            throw new InvalidDataException("Posle sečenja ne bi ostalo ništa od pesme, fajl nije promenjen.");
        }

        // Everything before the first audio frame, including the info frame, is copied unchanged
        // to the start of the output.
        var firstOffset = layout.Frames[0].Offset;
        var keepStart = layout.Frames[head].Offset;
        // With tail 0 the kept range runs to AudioEnd; otherwise it stops at the start of the
        // first removed tail frame.
        var keepEnd = tail > 0 ? layout.Frames[^tail].Offset : layout.AudioEnd;

        // Ono što stoji posle zvuka (npr. ID3v1) prenosi se nepromenjeno.
        var trailingBytes = data.Length - layout.AudioEnd;
        // Output size is the prefix, plus the kept frames, plus whatever follows AudioEnd.
        var output = new byte[firstOffset + (keepEnd - keepStart) + trailingBytes];

        data[..firstOffset].CopyTo(output);
        data.Slice(keepStart, keepEnd - keepStart).CopyTo(output.AsSpan(firstOffset));
        data[layout.AudioEnd..].CopyTo(output.AsSpan(firstOffset + keepEnd - keepStart));

        // Prvi zadržani okviri mogu da uzimaju glavne podatke iz isečenih okvira (bit-reservoir). Njihov side info se briše, pa ih dekoder pušta kao tišinu umesto kao šum.
        if (head > 0)
        {
            // Offsets in the layout refer to the input; shift moves them to where the same bytes
            // now sit in the output.
            SilenceOrphans(output, layout.Frames.Skip(head).Take(layout.Frames.Count - head - tail), firstOffset - keepStart);
        }

        if (layout.InfoFrame is { } infoFrame)
        {
            if (Mp3Parser.InfoTagOffset(data, infoFrame) is > 0 and var xing)
            {
                // The last argument counts every removed audio byte, head and tail together.
                UpdateInfo(output, layout, xing, head, tail, keepStart, keepStart - firstOffset + (layout.AudioEnd - keepEnd));
            }
        }

        return output;
    }

    /// <summary>
    /// Walks the kept frames in order and clears side info for any frame whose main data begin
    /// reaches back past the bytes accumulated so far.
    /// </summary>
    private static void SilenceOrphans(Span<byte> file, IEnumerable<Mp3Frame> kept, int shift)
    {
        // Main-data bytes available from kept frames seen so far; a back-pointer no larger than
        // this stays inside the kept audio.
        int available = 0;
        foreach (var source in kept)
        {
            var frame = source with { Offset = source.Offset + shift };
            // The main data begin field is 9 bits wide for MPEG-1 and 8 bits otherwise.
            if (Bits.Read(file, frame.SideInfoOffset, 0, frame.Header.Version == MpegVersion.Mpeg1 ? 9 : 8) > available)
            {
                // CRC pokriva i side info, pa se posle brisanja preračunava — inače dekoder odbacuje okvir kao pokvaren.
                var oldCrc = frame.Header.Protected ? Crc16.Frame(file, frame) : (ushort)0;

                file.Slice(frame.SideInfoOffset, frame.Header.SideInfoLength).Clear();

                if (frame.Header.Protected)
                {
                    var field = file.Slice(frame.Offset + 4, 2);
                    // XOR with the old and new CRC swaps the side info's share of the stored
                    // checksum while keeping any remaining difference.
                    BinaryPrimitives.WriteUInt16BigEndian(field, (ushort)(BinaryPrimitives.ReadUInt16BigEndian(field) ^ oldCrc ^ Crc16.Frame(file, frame)));
                }
            }

            available += frame.End - frame.SideInfoOffset - frame.Header.SideInfoLength;
            // Once 511 bytes are available, no later back-pointer can reach a removed frame, so
            // the walk stops.
            if (available >= 511)
            {
                return;
            }
        }
    }

    /// <summary>Prenosi pragove na indekse posle sečenja; oni iz isečenih okvira otpadaju.</summary>
    public static Dictionary<int, int> Floors(IReadOnlyDictionary<int, int> floors, Mp3Layout layout, int head, int tail)
    {
        // Keys are treated as positions in the units Samples counts; floors falling in removed
        // frames are dropped and the rest are shifted left by gone.
        var gone = Samples(layout.Frames.Take(head));
        var kept = Samples(layout.Frames.Skip(head).Take(layout.Frames.Count - head - tail));

        return floors
            .Where(f => f.Key >= gone && f.Key < gone + kept)
            .ToDictionary(f => f.Key - gone, f => f.Value);
    }

    /// <summary>Xing/LAME — broj okvira, dužina, TOC i CRC posle sečenja.</summary>
    private static void UpdateInfo(Span<byte> file, Mp3Layout layout, int xing, int head, int tail, int keepStart, int removedBytes)
    {
        var frames = layout.Frames;

        var flags = BinaryPrimitives.ReadUInt32BigEndian(file.Slice(xing + 4, 4));
        var at = xing + 8;

        // Flag bits 1, 2 and 4 mark the optional frame count, byte count and TOC fields, which sit
        // in that order.
        if ((flags & 1) != 0)
        {
            var field = file.Slice(at, 4);
            // Math.Max wraps a uint result, so this clamp never sees a negative value.
            BinaryPrimitives.WriteUInt32BigEndian(field, (uint)Math.Max(0, BinaryPrimitives.ReadUInt32BigEndian(field) - head - tail));
            at += 4;
        }

        if ((flags & 2) != 0)
        {
            var field = file.Slice(at, 4);
            BinaryPrimitives.WriteUInt32BigEndian(field, (uint)Math.Max(0, BinaryPrimitives.ReadUInt32BigEndian(field) - removedBytes));
            at += 4;
        }

        int kept = frames.Count - head - tail;
        var last = frames[head + kept - 1];

        if ((flags & 4) != 0)
        {
            // Okviri sa promenjivom dužinom: tabela se iznova pravi za novi izgled i raspon fajla.
            double baseBytes = last.End - keepStart;
            for (int i = 0; i < 100; i++)
            {
                // Each TOC entry i points to the frame lying i percent of the way through the kept
                // frames.
                var frame = frames[head + (int)((long)i * kept / 100)];
                // Positions are scaled to 0–256 and capped at 255 to fit in one byte.
                file[at + i] = (byte)Math.Min(255, (frame.Offset - keepStart) / baseBytes * 256);
            }
        }

        if (layout.Lame is { } lame)
        {
            // Fields are addressed from 34 bytes before the tag CRC, which is tagStart.
            int tagStart = lame.TagCrcOffset - 34;

            // Kad se seče kraj, padding zapisan u LAME zaglavlju više ne važi, pa se briše.
            if (tail > 0)
            {
                file[tagStart + 22] &= 0xF0;
                file[tagStart + 23] = 0;
            }

            var field = file.Slice(tagStart + 28, 4);
            BinaryPrimitives.WriteUInt32BigEndian(field, (uint)Math.Max(0, BinaryPrimitives.ReadUInt32BigEndian(field) - removedBytes));

            // MusicCRC pokriva sav audio, pa mora i kad se seče kraj. Koristi se samo ako je bio ispravan — inače ne znači ništa ni sad.
            if (lame.MusicCrcValid)
            {
                // The range starts at the music start and runs over as many bytes as the kept
                // audio occupies.
                int end = lame.MusicStart + (last.End - keepStart), start = lame.MusicStart;

                BinaryPrimitives.WriteUInt16BigEndian(
                    file.Slice(lame.MusicCrcOffset, 2), Crc16.Arc(file[start..end]));
            }

            // CRC informacionog okvira se proverava pre obrade, pa se na kraju preračunava preko OBRAĐENOG okvira.
            BinaryPrimitives.WriteUInt16BigEndian(file.Slice(lame.TagCrcOffset, 2), Crc16.Arc(file[lame.FrameOffset..lame.TagCrcOffset]));
        }
    }

    /// <summary>
    /// The result is the sum of granules times channels, not the sum of FrameSamples.
    /// </summary>
    internal static int Samples(IEnumerable<Mp3Frame> frames) => frames.Sum(f => f.Header.Granules * f.Header.Channels);
}
