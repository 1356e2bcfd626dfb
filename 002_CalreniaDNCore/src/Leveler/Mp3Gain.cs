/*
 * Changes the loudness of an in-memory MP3 without re-encoding. It adds a step count to the 8-bit
 * global_gain of each granule/channel slot that carries audio, then repairs each protected frame's
 * CRC and the LAME tag checksums. Clamp bounds the steps that Apply accepts. Apply returns the
 * original gains of quiet slots it forced to zero. FormatFloors and ParseFloors turn that map into
 * text and back, so a later opposite Apply can restore those gains exactly. Verify reparses both
 * buffers and replays Apply on a copy.
 */
using System.Globalization;

namespace Calrenia.DN.Core.Leveler;

/// <summary>
/// Promena glasnosti MP3 fajla bez ponovnog kodovanja: u svakom delu okvira menja se samo
/// globalno pojačanje (<c>global_gain</c>, 8 bita), a CRC zbirevi se preračunavaju.
/// </summary>
internal static class Mp3Gain
{
    /// <summary>
    /// A lowering may floor granules whose gain is at or below this value to zero; louder ones make
    /// Apply throw instead.
    /// </summary>
    public const int SilentGain = 24;

    /// <summary>
    /// Raising keeps MaxGain + steps ≤ 255, so MaxGain 250 with steps 10 gives 5. Lowering stops at
    /// -MinLoudGain, so MinLoudGain 100 with steps -150 gives -100. With no audible granules the
    /// result is 0, and when MinLoudGain is above 255 negative steps pass unchanged.
    /// </summary>
    public static int Clamp(Mp3Layout layout, int steps)
    {
        if (layout.AudibleGranules == 0)
        {
            return 0;
        }

        if (steps > 0)
        {
            return Math.Min(steps, 255 - layout.MaxGain);
        }

        if (layout.MinLoudGain <= 255)
        {
            return Math.Max(steps, -layout.MinLoudGain);
        }

        return steps;
    }

    /// <summary>
    /// Menja pojačanje svih delova koji nose zvuk za <paramref name="steps"/> koraka i
    /// preračunava CRC zbirove okvira i LAME oznake.
    /// </summary>
    /// <returns>Stara pojačanja delova koji su spušteni na nulu, po rednom broju dela.</returns>
    public static Dictionary<int, int> Apply(
        Span<byte> data,
        Mp3Layout layout,
        int steps,
        IReadOnlyDictionary<int, int>? restore = null)
    {
        // Only steps that Clamp leaves unchanged are accepted, so callers clamp first.
        if (steps != Clamp(layout, steps))
        {
            throw new ArgumentOutOfRangeException(nameof(steps), steps, "Promena bi izvela globalno pojačanje van opsega 0–255.");
        }

        var floored = new Dictionary<int, int>();
        // Running index over every granule/channel slot, counted even for empty slots. It is the
        // key used in floored and restore.
        var granule = 0;
        foreach (var frame in layout.Frames)
        {
            var header = frame.Header;
            // The CRC is taken before any gain changes so the stored field can later be adjusted
            // by XOR.
            var oldCrc = header.Protected ? Crc16.Frame(data, frame) : (ushort)0;

            var sideInfo = frame.SideInfoOffset;
            for (var gr = 0; gr < header.Granules; gr++)
            {
                for (var channel = 0; channel < header.Channels; channel++)
                {
                    var part2And3 = Mp3Parser.GranuleBit(header, gr, channel);
                    // GranuleBit points at part2_3_length, and a zero length means the slot
                    // carries no audio, so its gain is left alone. global_gain sits 21 bits later,
                    // after that 12-bit field and the 9-bit big_values.
                    if (Bits.Read(data, sideInfo, part2And3, 12) != 0)
                    {
                        var oldGain = Bits.Read(data, sideInfo, part2And3 + 21, 8);

                        int newGain;
                        // A slot listed in restore must still be at gain 0, and its saved value
                        // must be at most SilentGain. It returns to the saved value instead of
                        // gain + steps.
                        if (restore is not null && restore.TryGetValue(granule, out var wasFloored))
                        {
                            if (oldGain != 0 || wasFloored > SilentGain)
                            {
                                throw new ArgumentException("Zapis nečujnih delova ne odgovara fajlu — vraćanje nije moguće tačno.", nameof(restore));
                            }

                            newGain = wasFloored;
                        }
                        else if (oldGain + steps < 0)
                        {
                            // When the sum would go negative, a quiet slot is written as 0 and its
                            // old gain is recorded; for example, gain 20 with steps -30 records
                            // 20. A louder slot aborts.
                            if (oldGain > SilentGain)
                            {
                                throw new ArgumentOutOfRangeException(nameof(steps), steps, "Čujni deo pesme bi otišao ispod najmanjeg pojačanja.");
                            }

                            floored[granule] = oldGain;
                            newGain = 0;
                        }
                        else
                        {
                            newGain = oldGain + steps;
                        }

                        Bits.Write(data, sideInfo, part2And3 + 21, 8, newGain);
                    }

                    granule++;
                }
            }

            if (!header.Protected)
            {
                continue;
            }

            var crcField = data.Slice(frame.Offset + 4, 2);
            var recorded = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(crcField);
            // recorded ^ oldCrc ^ newCrc equals the new CRC when the stored one was correct, and
            // otherwise keeps the same difference from it.
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(crcField, (ushort)(recorded ^ oldCrc ^ Crc16.Frame(data, frame)));
        }

        // After the loop, granule holds the slot count, so any restore key at or beyond it names a
        // slot the file lacks.
        if (restore is not null && restore.Count > 0 && restore.Keys.Max() >= granule)
        {
            throw new ArgumentException("Zapis nečujnih delova ne odgovara fajlu — vraćanje nije moguće tačno.", nameof(restore));
        }

        var tag = layout.Lame;
        // These checksums are rewritten after all frames because the music CRC covers the edited
        // bytes. The music field is written first so the tag CRC, taken from the frame start up to
        // TagCrcOffset, sees its new value when it lies in that range.
        if (tag is { MusicCrcValid: true })
        {
            var musicCrc = data.Slice(tag.MusicCrcOffset, 2);
            var musicStart = tag.MusicStart;
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(
                musicCrc,
                Crc16.Arc(data.Slice(musicStart, tag.MusicEnd - musicStart)));

            var tagCrc = data.Slice(tag.TagCrcOffset, 2);
            var tagStart = tag.FrameOffset;
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(
                tagCrc,
                Crc16.Arc(data.Slice(tagStart, tag.TagCrcOffset - tagStart)));
        }

        return floored;
    }

    /// <summary>
    /// Proverava snimljenu verziju prema originalu: ista dužina, okviri na istim mestima,
    /// pojačanje svakog dela promenjeno tačno za traženi broj koraka i svi bajtovi jednaki
    /// ponovljenoj izmeni originala.
    /// </summary>
    /// <returns><c>null</c> ako se fajl poklapa; inače opis nepodudaranja.</returns>
    public static string? Verify(
        ReadOnlySpan<byte> original,
        ReadOnlySpan<byte> written,
        int steps,
        IReadOnlyDictionary<int, int>? restore = null)
    {
        if (original.Length != written.Length)
        {
            return $"dužina se razlikuje ({written.Length.ToString("N0", Sr)} umesto {original.Length.ToString("N0", Sr)} bajtova)";
        }

        Mp3Layout old, result;
        try
        {
            old = Mp3Parser.Parse(original);
            result = Mp3Parser.Parse(written);
        }
        catch (Mp3FormatException ex)
        {
            return $"nova verzija nije ispravan MP3 ({ex.Message})";
        }

        if (old.Frames.Count != result.Frames.Count
            || old.InfoFrame?.Offset != result.InfoFrame?.Offset
            || !old.Frames.Select(f => (f.Offset, f.Length)).SequenceEqual(result.Frames.Select(f => (f.Offset, f.Length))))
        {
            return "okviri nove verzije nisu na istim mestima";
        }

        var granule = 0;
        for (var f = 0; f < old.Frames.Count; f++)
        {
            var a = Mp3Parser.Granules(original, old.Frames[f]).ToList();
            var b = Mp3Parser.Granules(written, result.Frames[f]).ToList();
            for (var i = 0; i < a.Count; i++)
            {
                int expected;
                // Expected gains mirror Apply: empty slots keep their gain, restored slots take
                // the saved value, and quiet slots pushed below zero become 0.
                if (a[i].Width == 0)
                {
                    expected = a[i].Gain;
                }
                else if (restore is not null && restore.TryGetValue(granule, out var wasFloored))
                {
                    expected = wasFloored;
                }
                else if (a[i].Gain + steps < 0 && a[i].Gain <= SilentGain)
                {
                    expected = 0;
                }
                else
                {
                    expected = a[i].Gain + steps;
                }

                if (b[i] != (a[i].Width, expected))
                {
                    return string.Create(Sr, $"pojačanje okvira {f + 1:N0} nije promenjeno tačno za {steps} koraka");
                }

                granule++;
            }
        }

        // Apply runs on a copy, so Verify leaves its inputs untouched. Its ArgumentException
        // messages, including out-of-range ones, become the result.
        var replayed = original.ToArray();
        try
        {
            Apply(replayed, old, steps, restore);
        }
        catch (ArgumentException ex)
        {
            return ex.Message;
        }

        if (!written.SequenceEqual(replayed))
        {
            var at = 0;
            // The scan always stops because the spans have equal length and SequenceEqual found
            // them unequal.
            while (written[at] == replayed[at])
            {
                at++;
            }

            return $"bajt {at.ToString("N0", Sr)} nije onakav kakav mora biti";
        }

        return null;
    }

    public static string? FormatFloors(IReadOnlyDictionary<int, int> floors)
    {
        // Pairs are sorted by granule and written with invariant digits, so {5:20, 2:0} becomes
        // "2:0,5:20". An empty map gives null.
        return floors.Count == 0
            ? null
            : string.Join(',', floors.OrderBy(f => f.Key).Select(f =>
              FormattableString.Invariant($"{f.Key}:{f.Value}")));
    }

    /// <summary>
    /// Vraća <c>null</c> za prazan zapis, inače pojačanja nečujnih delova po rednom broju dela.
    /// </summary>
    public static Dictionary<int, int>? ParseFloors(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var floors = new Dictionary<int, int>();
        foreach (var group in text.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var part = group.Split(':');
            // NumberStyles.None rejects signs and spaces, so negative values cannot appear. A gain
            // above SilentGain, a duplicate granule or a group without exactly one colon throws.
            // Text of only commas yields an empty map, not null.
            if (part.Length != 2
                || !int.TryParse(part[0], NumberStyles.None, CultureInfo.InvariantCulture, out var granule)
                || !int.TryParse(part[1], NumberStyles.None, CultureInfo.InvariantCulture, out var gain)
                || gain > SilentGain
                || !floors.TryAdd(granule, gain))
            {
                throw new FormatException("Zapis nečujnih delova je oštećen.");
            }
        }

        return floors;
    }

    /// <summary>
    /// Serbian Latin culture for the N0 group separators in Verify's messages.
    /// </summary>
    private static readonly CultureInfo Sr = CultureInfo.GetCultureInfo("sr-Latn-RS");
}
