/*
 * Decodes the four-byte MPEG audio frame header and derives the channel count, sample rate,
 * granule count, side-information size and frame length in bytes. Read checks the sync bits and
 * rejects reserved codes, so the derived properties can index their tables directly.
 */
namespace Calrenia.DN.Core.Leveler;

/// <summary>
/// Zaglavlje MPEG audio okvira (prva četiri bajta okvira).
/// </summary>
internal readonly record struct FrameHeader(
    MpegVersion Version,
    int Layer,
    bool Protected,
    int BitrateIndex,
    int SampleRateIndex,
    bool Padding,
    int ChannelMode)
{
    /// <summary>
    /// Layer III bitrates in kbps, indexed by BitrateIndex. Index 0 gives 0 for free format, and
    /// index 15 never reaches here because Read rejects it.
    /// </summary>
    private static readonly int[] Mpeg1Layer3 = [0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320];
    private static readonly int[] Mpeg2Layer3 = [0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160];
    private static readonly int[] Mpeg1Rates = [44100, 48000, 32000];

    public int Channels => ChannelMode == 3 ? 1 : 2;

    /// <summary>
    /// MPEG-2 halves the MPEG-1 rate and MPEG-2.5 quarters it, so index 0 gives 44100, 22050 or
    /// 11025 Hz.
    /// </summary>
    public int SampleRate => Version switch
    {
        MpegVersion.Mpeg1 => Mpeg1Rates[SampleRateIndex],
        MpegVersion.Mpeg2 => Mpeg1Rates[SampleRateIndex] / 2,
        _ => Mpeg1Rates[SampleRateIndex] / 4,
    };

    public bool FreeFormat => BitrateIndex == 0;

    public int Granules => Version == MpegVersion.Mpeg1 ? 2 : 1;

    public int SideInfoLength => Version == MpegVersion.Mpeg1
        ? (Channels == 1 ? 17 : 32)
        : (Channels == 1 ? 9 : 17);

    public int Length
    {
        get
        {
            var factor = Version == MpegVersion.Mpeg1 ? 144 : 72;
            var kbps = Version == MpegVersion.Mpeg1 ? Mpeg1Layer3[BitrateIndex] : Mpeg2Layer3[BitrateIndex];
            // Integer division truncates. For example, MPEG-1 at 128 kbps and 44100 Hz gives 144 *
            // 128000 / 44100 = 417, or 418 with padding.
            return factor * kbps * 1000 / SampleRate + (Padding ? 1 : 0);
        }
    }

    /// <summary>
    /// Čita zaglavlje na datoj poziciji; vraća <c>null</c> ako tu nema ispravnog zaglavlja.
    /// </summary>
    public static FrameHeader? Read(ReadOnlySpan<byte> data, int offset)
    {
        if (offset < 0 || offset + 4 > data.Length
            || data[offset] != 0xFF || (data[offset + 1] & 0xE0) != 0xE0)
        {
            return null;
        }

        var version = (data[offset + 1] >> 3) & 3;
        var layer = (data[offset + 1] >> 1) & 3;
        var bitrateIndex = data[offset + 2] >> 4;
        var sampleRateIndex = (data[offset + 2] >> 2) & 3;

        // Rezervisana verzija, rezervisan sloj i nedozvoljeni indeksi.
        if (version == 1 || layer == 0 || bitrateIndex == 15 || sampleRateIndex == 3)
        {
            return null;
        }

        // Version bits 3, 2 and 0 mean MPEG-1, MPEG-2 and MPEG-2.5. Layer bits 3, 2 and 1 become
        // Layers 1, 2 and 3 through 4 - layer.
        var mpegVersion = version switch
        {
            2 => MpegVersion.Mpeg2,
            3 => MpegVersion.Mpeg1,
            _ => MpegVersion.Mpeg25,
        };
        return new FrameHeader(mpegVersion, 4 - layer, (data[offset + 1] & 1) == 0,
            bitrateIndex, sampleRateIndex, (data[offset + 2] & 2) == 2, data[offset + 3] >> 6);
    }

    /// <summary>
    /// Bitrate, padding and channel mode are not compared, so frames of a variable-bitrate stream
    /// still match.
    /// </summary>
    public bool SameStream(FrameHeader other) =>
        other.Version == Version && other.Layer == Layer && other.SampleRateIndex == SampleRateIndex;
}
