/*
 * Holds a per-frame sequence of 32-bit codes, a matching silence flag for each frame and the
 * decoded duration, and converts it to and from a compact byte form. Serialize XORs each code with
 * the one before it and packs the silence flags eight per byte. It deflates that block behind a
 * 12-byte header holding the magic, version, count and rounded milliseconds. Deserialize checks
 * the header, inflates exactly the expected number of bytes and undoes the XOR chain.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;

namespace Calrenia.DN.Core.Duplicates;

public sealed class AudioFingerprint
{
    public AudioFingerprint(uint[] codes, bool[] silent, TimeSpan decodedDuration)
    {
        // Codes and Silent are index-aligned per frame, so a length mismatch is rejected.
        if (codes.Length != silent.Length) throw new ArgumentException("Broj kodova i oznaka tišine se razlikuje.");
        Codes = codes;
        Silent = silent;
        DecodedDuration = decodedDuration;
        NonSilent = silent.Count(s => !s);
    }

    public uint[] Codes { get; }
    public bool[] Silent { get; }
    public int Frames => Codes.Length;
    public int NonSilent { get; }
    public TimeSpan DecodedDuration { get; }

    public const double Rate = 5512.5;
    public const int Hop = 256;
    public static double FramesPerSecond => Rate / Hop; // ≈21,533 r/s

    /// <summary>
    /// For example, 431 frames divided by about 21.533 frames per second gives roughly 20 s.
    /// </summary>
    public static TimeSpan FrameTime(int frames) => TimeSpan.FromSeconds(frames / FramesPerSecond);

    /// <summary>
    /// Gives -1 when every frame is silent or there are no frames.
    /// </summary>
    public int FirstSound => Array.IndexOf(Silent, false);

    private const byte FormatVersion = 1;

    /// <summary>What Deserialize reads: "CFP", the version, the count, the decoded milliseconds, then the deflated codes as XOR deltas and the silence bits.</summary>
    public byte[] Serialize()
    {
        int count = Codes.Length;
        // The codes take count*4 bytes, followed by ceil(count/8) silence bytes, so a count of 10
        // gives 40 + 2 = 42 bytes.
        var raw = new byte[count * 4 + (count + 7) / 8];
        uint previous = 0;
        for (int i = 0; i < count; i++)
        {
            // Storing the XOR with the previous code turns similar neighbouring codes into mostly
            // zero bits.
            BinaryPrimitives.WriteUInt32LittleEndian(raw.AsSpan(i * 4), Codes[i] ^ previous);
            previous = Codes[i];
            // Sets bit i%8 of silence byte i/8, lowest bit first, so frame 10 sets bit 2 of the
            // second silence byte.
            if (Silent[i]) raw[count * 4 + i / 8] |= (byte)(1 << (i % 8));
        }
        var output = new MemoryStream();
        output.Write([(byte)'C', (byte)'F', (byte)'P', FormatVersion]);
        Span<byte> header = stackalloc byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(header, count);
        // Only whole milliseconds survive the round trip.
        BinaryPrimitives.WriteInt32LittleEndian(header[4..], (int)Math.Round(DecodedDuration.TotalMilliseconds));
        output.Write(header);
        // Disposing the deflater before ToArray flushes its final block, and leaveOpen keeps the
        // MemoryStream readable.
        using (var deflater = new DeflateStream(output, CompressionLevel.Optimal, leaveOpen: true))
            deflater.Write(raw);
        return output.ToArray();
    }

    public static AudioFingerprint Deserialize(ReadOnlySpan<byte> data)
    {
        // The 12 fixed bytes are 3 magic bytes, the version, a 4-byte count and 4-byte
        // milliseconds.
        if (data.Length < 12 || data[0] != 'C' || data[1] != 'F' || data[2] != 'P' || data[3] != FormatVersion)
            throw new InvalidDataException("Zapis otiska zvuka nije prepoznat.");
        int count = BinaryPrimitives.ReadInt32LittleEndian(data[4..]);
        int decodedMilliseconds = BinaryPrimitives.ReadInt32LittleEndian(data[8..]);
        // The count is bounded before it sizes the allocation.
        if (count < 0 || count > 10_000_000) throw new InvalidDataException("Zapis otiska zvuka je oštećen.");
        var raw = new byte[count * 4 + (count + 7) / 8];
        using (var inflater = new DeflateStream(new MemoryStream(data[12..].ToArray()), CompressionMode.Decompress))
            inflater.ReadExactly(raw);
        var codes = new uint[count];
        var silent = new bool[count];
        uint accumulated = 0;
        for (int i = 0; i < count; i++)
        {
            // XOR deltas telescope, so the running value after frame i equals code i.
            accumulated ^= BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan()[(i * 4)..]);
            codes[i] = accumulated;
            silent[i] = (raw[count * 4 + i / 8] & (1 << (i % 8))) != 0;
        }
        return new AudioFingerprint(codes, silent, TimeSpan.FromMilliseconds(decodedMilliseconds));
    }
}
