using NAudio.Wave;

namespace Calrenia.DN.Audio.Leveling;

/// <summary>
/// Changes the level of a FLAC file (and optionally trims its start and end) by re-encoding its
/// samples multiplied by a factor. Tags and pictures of the original are kept; every sample of the
/// new file is checked against the expected values before the target is overwritten.
/// </summary>
internal static class FlacGain
{
    private const int StreamInfo = 0, Padding = 1, SeekTable = 3;

    public static void Write(string source, string target, double factor,
        CancellationToken cancellationToken, long startFrames = 0, long endFrames = 0)
    {
        var file = File.ReadAllBytes(source);
        var (id3, blocks, _) = Blocks(file);
        var streamInfo = blocks.First(block => block.Type == StreamInfo).Data;
        // STREAMINFO: minimum and maximum block and frame size, then at byte 10 the sample rate
        // (20 bits), the number of channels (3 bits, stored minus one), the bits per sample (5 bits,
        // stored minus one), the total sample count (36 bits) and an MD5 of the audio (16 bytes).
        var bits = ((streamInfo[12] & 0x1) << 4 | streamInfo[13] >> 4) + 1;
        if (bits is not (16 or 24))
            throw new InvalidDataException($"FLAC sa {bits} bita po uzorku — u ovoj verziji menjaju se samo 16 i 24-bitni.");

        // Total sample count per channel, 36 bits: low four bits of byte 13 then bytes 14 to 17; 0
        // means unknown.
        var total = (long)(streamInfo[13] & 0xF) << 32 | (long)streamInfo[14] << 24 | (long)streamInfo[15] << 16 | (long)streamInfo[16] << 8 | streamInfo[17];
        var kept = total - startFrames - endFrames;
        if ((startFrames > 0 || endFrames > 0) && kept <= 0)
            throw new InvalidDataException(total == 0
                ? "FLAC ne kaže koliko je dugačak, ne može da se seče. Fajl nije promenjen."
                : "Posle sečenja ne bi ostalo ništa od pesme, fajl nije promenjen.");

        // Reader over the original: the whole recording or only the kept part.
        IPcmReader Open() => startFrames <= 0 && endFrames <= 0
            ? new AudioDecoder().Open(source)
            : new CroppedReader(new AudioDecoder().Open(source), startFrames, kept);

        // The encode lands on temporary files; the target is only overwritten after checking.
        var encoded = Path.Combine(Path.GetTempPath(), $"calrenia-dn-{Guid.NewGuid():N}.flac");
        var rebuilt = Path.ChangeExtension(encoded, ".novi.flac");
        try
        {
            using (var reader = Open())
                MediaFoundationEncoder.EncodeToFlac(new Scaled(reader, bits, factor, cancellationToken), encoded);

            // STREAMINFO and the seek table describe the new audio, so they come from the new encode;
            // tags, pictures and the other blocks come from the original.
            var encodedFile = File.ReadAllBytes(encoded);
            var (_, encodedBlocks, audioStart) = Blocks(encodedFile);
            // STREAMINFO and SEEKTABLE come from the new encode, the rest from the original; old
            // padding is dropped because one fresh block is added last.
            var metadata = encodedBlocks.Where(block => block.Type is StreamInfo or SeekTable).Concat(
                blocks.Where(block => block.Type is not (StreamInfo or SeekTable or Padding))).ToList();

            metadata.Add((Padding, new byte[4096])); // room for tags to grow without rewriting the audio

            using (var output = File.Create(rebuilt))
            {
                output.Write(id3);
                output.Write("fLaC"u8);
                Span<byte> header = stackalloc byte[4];
                for (var i = 0; i < metadata.Count; i++)
                {
                    // The high bit marks the last metadata block; lengths are 24-bit big-endian.
                    header[0] = (byte)(metadata[i].Type | (i == metadata.Count - 1 ? 0x80 : 0));
                    header[1] = (byte)(metadata[i].Data.Length >> 16);
                    header[2] = (byte)(metadata[i].Data.Length >> 8);
                    header[3] = (byte)metadata[i].Data.Length;
                    output.Write(header);
                    output.Write(metadata[i].Data);
                }
                // Audio frames of the new encode start right after its own metadata.
                output.Write(encodedFile.AsSpan(audioStart));
            }

            // A second reader re-decodes the original, because the first was disposed after
            // encoding.
            Check(Open(), rebuilt, bits, factor, cancellationToken);

            File.Copy(rebuilt, target, true);
            // The audio was already checked on the temporary file; here only that the copy landed intact.
            if (!File.ReadAllBytes(target).AsSpan().SequenceEqual(File.ReadAllBytes(rebuilt)))
                throw new IOException("Nova verzija nije zapisana tačno (disk?) — fajl nije promenjen.");
        }
        finally
        {
            File.Delete(encoded);
            File.Delete(rebuilt);
        }
    }

    /// <summary>Decodes the new file and compares every sample with what the scaling of the original should give.</summary>
    private static void Check(IPcmReader source, string target, int bits, double factor, CancellationToken cancellationToken)
    {
        using var expected = new Scaled(source, bits, factor, cancellationToken);
        using var got = new AudioDecoder().Open(target);
        double scale = 1 << bits - 1;
        var buffer = new byte[65536 * 3];
        var values = new float[65520];
        long index = 0;
        var armed = new Queue<int>();
        int read;
        do
        {
            // The read length is rounded down to whole frames of bits/8-byte samples, so no frame
            // splits across reads.
            read = expected.Read(buffer.AsSpan(0, buffer.Length / (bits / 8) / expected.WaveFormat.Channels * expected.WaveFormat.Channels * (bits / 8)));
            for (var i = 0; i < read; i += bits / 8)
                armed.Enqueue(bits == 16 ? System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(buffer.AsSpan(i))
                    : (buffer[i] | buffer[i + 1] << 8 | buffer[i + 2] << 16) << 8 >> 8);

            while (armed.Count > 0)
            {
                // Never asks for more than is queued, so the decoded file is compared sample by
                // sample in order.
                var count = got.Read(values.AsSpan(0, Math.Min(values.Length, armed.Count)));
                if (count == 0) throw new InvalidDataException("Nova verzija FLAC-a je kraća od originala — fajl nije promenjen.");
                for (var i = 0; i < count; i++)
                    if ((int)Math.Round(values[i] * scale) != armed.Dequeue())
                        throw new InvalidDataException($"Uzorak {index + i:N0} nove verzije FLAC-a nije tačan — fajl nije promenjen.");
                index += count;
            }
        } while (read != 0);
        // After the expected samples run out, any sample left over means the new file is too long.
        if (got.Read(values) != 0) throw new InvalidDataException("Nova verzija FLAC-a je duža od originala — fajl nije promenjen.");
    }

    private static (byte[] id3, List<(int Type, byte[] Data)> blocks, int audio) Blocks(byte[] data)
    {
        // Skip an ID3v2 tag in front of the stream, if any (a footer adds ten more bytes).
        var at = 0;
        if (data.Length > 10 && data.AsSpan(0, 3).SequenceEqual("ID3"u8))
        {
            // ID3v2 size is a syncsafe integer: four bytes of seven bits each.
            var size = (data[6] & 0x7F) << 21 | (data[7] & 0x7F) << 14 | (data[8] & 0x7F) << 7 | (data[9] & 0x7F);
            // Flag bit 0x10 means a footer follows the tag.
            at = 10 + size + ((data[5] & 0x10) != 0 ? 10 : 0);
        }
        if (at + 4 > data.Length || !data.AsSpan(at, 4).SequenceEqual("fLaC"u8))
            throw new InvalidDataException("Fajl nije ispravan FLAC.");

        var id3 = data[..at];
        at += 4;
        var blocks = new List<(int Type, byte[] Data)>();
        bool last;
        do
        {
            if (at + 4 > data.Length) throw new InvalidDataException("Opis FLAC fajla je oštećen.");
            last = (data[at] & 0x80) != 0;
            var type = data[at] & 0x7F;
            var length = data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            if (at + 4 + length > data.Length) throw new InvalidDataException("Opis FLAC fajla je oštećen.");
            blocks.Add((type, data[(at + 4)..(at + 4 + length)]));
            at += 4 + length;
        } while (!last);

        if (!blocks.Any(block => block.Type == StreamInfo)) throw new InvalidDataException("FLAC nema opis zvuka (STREAMINFO).");
        return (id3, blocks, at);
    }

    /// <summary>Samples of the reader scaled by the factor, as 16- or 24-bit little-endian PCM clipped to the bit depth.</summary>
    private sealed class Scaled(IPcmReader reader, int bits, double factor,
        CancellationToken cancellationToken) : IWaveProvider, IDisposable
    {
        private readonly double _scale = 1 << bits - 1;
        private float[] _buffer = [];

        public WaveFormat WaveFormat { get; } = new(reader.SampleRate, bits, reader.Channels);

        public int Read(Span<byte> buffer)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var width = bits / 8;
            var frames = buffer.Length / width / reader.Channels * reader.Channels;
            if (_buffer.Length < frames) _buffer = new float[frames];
            var count = reader.Read(_buffer.AsSpan(0, frames));
            var max = (1 << bits - 1) - 1;
            for (var i = 0; i < count; i++)
            {
                // Rounded to the original integer before the factor, then rounded and clipped.
                // Example: 16-bit, 1000 times 1.5 gives 1500; 30000 times 1.5 clips to 32767.
                var value = (int)Math.Clamp(Math.Round(Math.Round(_buffer[i] * _scale) * factor), -max - 1, max);
                var at = i * width;
                buffer[at] = (byte)value;
                buffer[at + 1] = (byte)(value >> 8);
                if (width == 3) buffer[at + 2] = (byte)(value >> 16);
            }
            return count * width;
        }

        public void Dispose() => reader.Dispose();
    }
}
