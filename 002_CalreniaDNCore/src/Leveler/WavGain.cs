/*
 * Locates the audio data of a RIFF/WAVE file and multiplies every sample by a gain factor while
 * leaving all other bytes unchanged. Parse walks the chunks from offset 12 and takes the channel
 * count, bit depth and integer-or-float kind from the fmt chunk. At the first data chunk it
 * returns a WavLayout. It throws on RF64, on non-PCM tags, on unsupported depths and on data
 * arriving before fmt. Scale relies on that layout, copying the source whole and then rewriting
 * only the data range, rounding and clamping integer samples to their depth.
 */
using System.Buffers.Binary;
using System.IO;

namespace Calrenia.DN.Core.Leveler;

/// <summary>Čitanje i skaliranje PCM zapisa u WAV zaglavlju, bez ikakvog pretvaranja formata.</summary>
internal static class WavGain
{
    /// <summary>Nalazi podatke WAV fajla. Sve što nije običan PCM (MP3/FLAC unutar WAV-a, ADPCM,
    /// μ-law…) javlja se kao nepodržano — te prosto ne može da se skalira bez pretvaranja.</summary>
    public static WavLayout Parse(ReadOnlySpan<byte> file)
    {
        // The header is the RIFF magic, a size field not used here and the WAVE form type, and
        // chunks begin right after it.
        if (file.Length < 12 || !file[..4].SequenceEqual("RIFF"u8) || !file[8..12].SequenceEqual("WAVE"u8))
            throw new InvalidDataException(file.Length >= 4 && file[..4].SequenceEqual("RF64"u8)
                ? "WAV veći od 4 GB (RF64) — ne menja se u ovoj verziji."
                : "Fajl nije ispravan WAV.");

        int? channels = null, bits = null;
        bool isFloat = false;
        int pos = 12;
        // Each chunk starts with an 8-byte header: a 4-byte id and a little-endian 32-bit body
        // size.
        while (pos + 8 <= file.Length)
        {
            ReadOnlySpan<byte> id = file.Slice(pos, 4);
            uint size = BinaryPrimitives.ReadUInt32LittleEndian(file.Slice(pos + 4, 4));
            int body = pos + 8;
            // In the fmt body, the format tag is at offset 0, channels at 2 and bits per sample at
            // 14.
            if (id.SequenceEqual("fmt "u8) && size >= 16 && body + 16 <= file.Length)
            {
                uint format = BinaryPrimitives.ReadUInt16LittleEndian(file.Slice(body, 2));
                channels = BinaryPrimitives.ReadUInt16LittleEndian(file.Slice(body + 2, 2));
                bits = BinaryPrimitives.ReadUInt16LittleEndian(file.Slice(body + 14, 2));
                // With the extensible tag 0xFFFE, the real format code is the first two bytes of
                // the subformat GUID at body offset 24.
                if (format == 0xFFFE && size >= 40 && body + 26 <= file.Length)
                    format = BinaryPrimitives.ReadUInt16LittleEndian(file.Slice(body + 24, 2));
                // Tag 1 means integer PCM and tag 3 means IEEE float, and any other tag throws.
                isFloat = format switch { 1 => false, 3 => true, _ => throw new InvalidDataException("WAV nije običan PCM zapis (kompresovan ili nepoznat format) — ne menja se.") };
            }
            else if (id.SequenceEqual("data"u8))
            {
                if (channels is not int ch || bits is not int bitDepth)
                    throw new InvalidDataException("WAV nema opis formata pre zvuka — ne menja se.");
                // Float must be 32-bit, and 8-bit integer PCM is refused.
                bool supported = isFloat ? bitDepth == 32 : bitDepth is 16 or 24 or 32;
                if (!supported)
                    throw new InvalidDataException($"WAV sa {bitDepth} bita po uzorku — u ovoj verziji menjaju se samo 16, 24 i 32-bitni.");
                // A declared size larger than the bytes actually present is cut to what the file
                // holds.
                int length = (int)Math.Min((uint)size, (uint)(file.Length - body));
                // For example, stereo 24-bit data has a 6-byte block, so a length of 1000 becomes
                // 996.
                length -= length % (ch * bitDepth / 8); // ne deli se uzorak na pola
                return new WavLayout(body, length, ch, bitDepth, isFloat);
            }

            // A size of 7 advances by 8 bytes, and a size reaching past the file jumps to its end,
            // which ends the loop.
            pos = body + (int)Math.Min(size + (size & 1), (uint)(file.Length - body)); // neparan deo je poravnanje
            if (size == 0 && id.SequenceEqual(new byte[4])) break; // ništa više nema
        }
        // Reached when the chunks run out before any data chunk appears.
        throw new InvalidDataException("WAV nema zvučne podatke.");
    }

    /// <summary>Primenjuje faktor na sve uzorke zvuka i prepisuje sve ostalo netaknuto.</summary>
    public static void Scale(ReadOnlySpan<byte> source, Span<byte> target, WavLayout layout, double factor)
    {
        // Copying everything first keeps headers and non-audio chunks byte-identical, and samples
        // are then read from source rather than from the partly rewritten target.
        source.CopyTo(target);
        Span<byte> audio = target.Slice(layout.DataOffset, layout.DataLength);
        ReadOnlySpan<byte> input = source.Slice(layout.DataOffset, layout.DataLength);
        // Float samples are not clamped, so a factor above 1 can push them past ±1.0.
        if (layout.Float)
            for (int i = 0; i < audio.Length; i += 4)
                BinaryPrimitives.WriteSingleLittleEndian(audio[i..],
                    (float)(BinaryPrimitives.ReadSingleLittleEndian(input[i..]) * factor));
        else if (layout.Bits == 16)
            for (int i = 0; i < audio.Length; i += 2)
            {
                double v = Math.Round(BinaryPrimitives.ReadInt16LittleEndian(input[i..]) * factor);
                // Clamping happens in double before the cast, so 20000 × 2 = 40000 becomes 32767.
                BinaryPrimitives.WriteInt16LittleEndian(audio[i..], (short)Math.Clamp(v, short.MinValue, short.MaxValue));
            }
        else if (layout.Bits == 24)
            for (int i = 0; i < audio.Length; i += 3)
            {
                int sample = input[i] | (input[i + 1] << 8) | (input[i + 2] << 16);
                // The arithmetic right shift copies bit 23 upward, so 0xFFFFFF becomes -1.
                sample = sample << 8 >> 8; // znak proširen na 32 bita
                // These bounds are the signed 24-bit range, and the low three bytes are then
                // written back little-endian.
                int v = (int)Math.Clamp(Math.Round(sample * factor), -8388608, 8388607);
                audio[i] = (byte)v; audio[i + 1] = (byte)(v >> 8); audio[i + 2] = (byte)(v >> 16);
            }
        else
            for (int i = 0; i < audio.Length; i += 4)
            {
                // The product is formed in double and clamped to the int range before the cast.
                double v = Math.Round(BinaryPrimitives.ReadInt32LittleEndian(input[i..]) * factor);
                BinaryPrimitives.WriteInt32LittleEndian(audio[i..], (int)Math.Clamp(v, int.MinValue, int.MaxValue));
            }
    }
}
