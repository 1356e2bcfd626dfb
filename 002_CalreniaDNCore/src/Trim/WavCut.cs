/*
 * Removes whole sample frames from both ends of the WAV data chunk. It copies the bytes before the
 * data unchanged, then the kept audio, then any chunks stored after the data, and finally rewrites
 * the data size and RIFF size fields.
 */
using System.Buffers.Binary;

using Calrenia.DN.Core.Leveler;

namespace Calrenia.DN.Core.Trim;

/// <summary>Sečenje WAV-a — zaglavlje ostaje, ažuriraju se samo veličine.</summary>
internal static class WavCut
{
    public static byte[] Cut(ReadOnlySpan<byte> file, WavLayout layout, long startFrames, long endFrames)
    {
        // Bytes per frame across all channels; for example, 2 channels of 16 bits give 4.
        int frameBytes = layout.Channels * layout.Bits / 8;
        long frameCount = layout.DataLength / frameBytes;

        if (startFrames + endFrames >= frameCount)
        {
            throw new InvalidDataException("Posle sečenja ne bi ostalo ništa od pesme — fajl se ne menja.");
        }

        // Bytes of audio that remain after the cut.
        int keptBytes = (int)((frameCount - startFrames - endFrames) * frameBytes);
        int from = layout.DataOffset + (int)(startFrames * frameBytes);

        // Blokovi koji stoje posle audio-podataka prenose se nepromenjeni.
        uint dataLength = BinaryPrimitives.ReadUInt32LittleEndian(file.Slice(layout.DataOffset - 4, 4));
        // RIFF chunks are padded to an even length, so the next chunk starts after the pad byte.
        // The value is clamped to the file length.
        int trailFrom = (int)Math.Min(layout.DataOffset + dataLength + (dataLength & 1), file.Length);

        // An odd kept length gets one zero pad byte so the trailing chunks stay aligned.
        int pad = keptBytes & 1;
        byte[] output = new byte[layout.DataOffset + keptBytes + pad + (file.Length - trailFrom)];

        file[..layout.DataOffset].CopyTo(output);
        file.Slice(from, keptBytes).CopyTo(output.AsSpan(layout.DataOffset));
        file[trailFrom..].CopyTo(output.AsSpan(layout.DataOffset + keptBytes + pad));

        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(layout.DataOffset - 4, 4), (uint)keptBytes);
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(4, 4), (uint)(output.Length - 8));

        return output;
    }
}
