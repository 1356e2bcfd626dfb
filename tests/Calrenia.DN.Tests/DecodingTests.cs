/*
 * Tests AudioDecoder end to end on the fixture files. Each format must open with the expected rate
 * and channel count, and report a length that matches what reading actually yields. Seeking must
 * land on the same samples that a straight read gives, and a corrupted Opus page must surface as
 * an AudioDecodeException. Every test opens its readers through AudioDecoder and counts frames
 * with ReadToEnd.
 */
using Calrenia.DN.Audio;
using Xunit;

namespace Calrenia.DN.Tests;

public class DecodingTests
{
    /// <summary>
    /// Read returns interleaved samples, so dividing by Channels turns each call into frames; the
    /// loop stops at the first call that returns 0.
    /// </summary>
    private static long ReadToEnd(IPcmReader reader)
    {
        var buffer = new float[8192];
        long frames = 0;
        int read;
        while ((read = reader.Read(buffer)) > 0) frames += read / reader.Channels;
        return frames;
    }

    [Theory]
    [InlineData("cbr-crc.mp3", 44100, 5.2)]
    [InlineData("vbr.mp3", 44100, 5.2)]
    [InlineData("song16.flac", 44100, 5.2)]
    [InlineData("song24.flac", 48000, 4.7)]
    [InlineData("song.m4a", 44100, 5.2)]
    [InlineData("song.opus", 48000, 5.2)]
    public void OpensAndReadsToTheEnd(string name, int rate, double seconds)
    {
        using var reader = new AudioDecoder().Open(Path.Combine("Fixtures", name));

        Assert.Equal((rate, 2), (reader.SampleRate, reader.Channels));
        // The reported length may be off by 0.03 s. For a 44100 Hz, 5.2 s fixture that is the
        // range 227,997 to 230,643 frames.
        Assert.InRange(reader.LengthFrames!.Value, rate * (seconds - 0.03), rate * (seconds + 0.03));
        // Frames actually decoded may differ from the reported length by at most rate / 20 frames,
        // which is 2205 at 44.1 kHz and 2400 at 48 kHz.
        Assert.InRange(ReadToEnd(reader) - reader.LengthFrames!.Value, -rate / 20, rate / 20);
    }

    [Theory]
    [InlineData("song16.flac")]
    [InlineData("song.opus")]
    public void SeekLandsOnTheSameSamples(string name)
    {
        var path = Path.Combine("Fixtures", name);
        using var straight = new AudioDecoder().Open(path);
        // The buffer holds every stereo sample of the file, and `at` advances by samples read
        // until Read returns 0.
        var whole = new float[(int)straight.LengthFrames!.Value * 2];
        var at = 0;
        int read;
        while ((read = straight.Read(whole.AsSpan(at))) > 0) at += read;
        using var seeking = new AudioDecoder().Open(path);
        var time = TimeSpan.FromSeconds(2.0271);
        // The expected frame is truncated: 2.0271 s gives 89,395 at 44.1 kHz and 97,300 at 48 kHz.
        var frame = (int)(time.TotalSeconds * seeking.SampleRate);

        seeking.Seek(time);

        // 19200 samples are 9600 stereo frames, 0.2 s at 48 kHz.
        var part = new float[19200];
        Assert.Equal(part.Length, seeking.Read(part));
        // After the read, PositionFrames minus the 9600 frames just read must equal the target
        // frame, so the seek landed exactly there.
        Assert.Equal(frame, seeking.PositionFrames - part.Length / 2);
        if (name.EndsWith(".flac"))
            Assert.Equal(whole.AsSpan(frame * 2, part.Length).ToArray(), part);
        else
        {
            // Opus seeks to the packet (20 ms) playing at that time; past the decoder's warm-up
            // the sound is nearly the same (a wrong place differs by the whole wave).
            var error = Enumerable.Range(0, 961).Min(back => part.Skip(9600).Zip(whole.Skip((frame - back) * 2 + 9600)).Max(p => Math.Abs(p.First - p.Second)));
            Assert.InRange(error, 0, 0.1);
        }
    }

    [Fact]
    public void DamagedOpusPageEndsInDecodeError()
    {
        using var work = new Workspace();
        var bytes = File.ReadAllBytes(Path.Combine("Fixtures", "song.opus"));
        // Flipping bits in a byte in the middle of the file breaks one page. Open must still
        // succeed; the exception is expected only once reading reaches that page.
        bytes[bytes.Length / 2] ^= 0x55;
        var path = work.Write("damaged.opus", bytes);
        using var reader = new AudioDecoder().Open(path);

        var error = Assert.Throws<AudioDecodeException>(() => ReadToEnd(reader));

        Assert.Contains("oštećen", error.Message);
    }
}
