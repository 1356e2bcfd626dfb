/*
 * Tests the MP3 tools on fixture files. Gain steps must apply in place and verify, keep the frame
 * CRCs and LAME music CRC valid, and undo exactly with the opposite step. The parser must reject
 * what is not MP3. Cutting frames must shift the remaining frames unchanged and update the Info
 * frame count and LAME tag CRC.
 */
using System.Buffers.Binary;
using Calrenia.DN.Core.Leveler;
using Calrenia.DN.Core.Trim;
using Xunit;

namespace Calrenia.DN.Tests;

public class Mp3Tests
{
    private static byte[] Fixture(string name) => File.ReadAllBytes(Path.Combine("Fixtures", name));

    [Theory]
    [InlineData("cbr-crc.mp3")]
    [InlineData("vbr.mp3")]
    public void GainStepsGoBothWaysAndVerify(string name)
    {
        var original = Fixture(name);
        // Both fixtures are expected to carry a LAME tag with a valid music CRC.
        var layout = Mp3Parser.Parse(original);
        Assert.NotNull(layout.Lame);
        Assert.True(layout.Lame.MusicCrcValid);
        var changed = original.ToArray();

        // Apply edits the copy in place by 2 steps, using the layout parsed from the original.
        Mp3Gain.Apply(changed, layout, 2);

        // Verify returns null when changed matches the original moved by exactly 2 steps.
        Assert.Null(Mp3Gain.Verify(original, changed, 2));
        Assert.True(Mp3Parser.Parse(changed).Lame!.MusicCrcValid);
        var back = changed.ToArray();
        // Applying -2 steps must give back the original bytes exactly.
        Mp3Gain.Apply(back, Mp3Parser.Parse(back), -2);
        Assert.Equal(original, back);

        // One flipped bit in frame 3's side info must make Verify report a difference.
        changed[layout.Frames[3].SideInfoOffset + 20] ^= 0x10;
        Assert.NotNull(Mp3Gain.Verify(original, changed, 2));
    }

    [Fact]
    public void CrcOfProtectedFramesIsKeptValid()
    {
        var data = Fixture("cbr-crc.mp3");
        var layout = Mp3Parser.Parse(data);
        Mp3Gain.Apply(data, layout, -3);
        // Each protected frame's stored CRC, the big-endian 16 bits after the 4-byte header, must
        // match Crc16.Frame computed over the changed data.
        Assert.All(layout.Frames, f => Assert.Equal(BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(f.Offset + 4)), Crc16.Frame(data, f)));
    }

    [Fact]
    public void RefusesWhatIsNoMp3()
    {
        Assert.Throws<Mp3FormatException>(() => Mp3Parser.Parse(new byte[5000]));
        Assert.Throws<Mp3FormatException>(() => Mp3Parser.Parse(Fixture("song16.flac")));
    }

    [Fact]
    public void CutKeepsFramesInPlaceAndInfoValid()
    {
        var data = Fixture("vbr.mp3");
        var layout = Mp3Parser.Parse(data);
        var xing = Mp3Parser.InfoTagOffset(data, layout.InfoFrame!.Value);
        // 5 frames are cut from the start and 7 from the end.
        const int head = 5, tail = 7;

        var cut = Mp3Cut.Cut(data, layout, head, tail);

        var result = Mp3Parser.Parse(cut);
        Assert.Equal(layout.Frames.Count - head - tail, result.Frames.Count);
        // Remaining frames keep their spacing, moved back by the bytes of the cut head frames.
        var shift = layout.Frames[head].Offset - layout.Frames[0].Offset;
        for (var i = 0; i < result.Frames.Count; i++)
        {
            var was = layout.Frames[head + i];
            var now = result.Frames[i];
            Assert.Equal(was.Offset - shift, now.Offset);
            // Bytes from the frame start to the end of its side info.
            var side = now.SideInfoOffset - now.Offset + now.Header.SideInfoLength;
            var cleared = cut.AsSpan(now.SideInfoOffset, now.Header.SideInfoLength).IndexOfAnyExcept((byte)0) < 0;
            // Side info is either cleared to zeros or identical to before (header bytes excluded),
            // and the main data after it must be unchanged.
            Assert.True(cleared || data.AsSpan(was.Offset + 4, side - 4).SequenceEqual(cut.AsSpan(now.Offset + 4, side - 4)));
            Assert.True(data.AsSpan(was.Offset + side, was.Length - side).SequenceEqual(cut.AsSpan(now.Offset + side, now.Length - side)));
        }
        // The 32-bit big-endian count read at xing + 8 must drop by head + tail, 12.
        Assert.Equal(BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(xing + 8)) - head - tail, BinaryPrimitives.ReadUInt32BigEndian(cut.AsSpan(xing + 8)));
        var lame = result.Lame!;
        Assert.True(lame.MusicCrcValid);
        // The LAME tag CRC must equal CRC-16 ARC over the bytes from the frame start up to the CRC
        // field.
        Assert.Equal(Crc16.Arc(cut.AsSpan(lame.FrameOffset, lame.TagCrcOffset - lame.FrameOffset)), BinaryPrimitives.ReadUInt16BigEndian(cut.AsSpan(lame.TagCrcOffset)));
    }
}
