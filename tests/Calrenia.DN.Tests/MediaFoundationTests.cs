using Calrenia.DN.Audio;
using Xunit;

namespace Calrenia.DN.Tests;

public class MediaFoundationTests
{
    [Theory]
    [InlineData("cbr-crc.mp3", 44100)]
    [InlineData("vbr.mp3", 44100)]
    [InlineData("song16.flac", 44100)]
    [InlineData("song24.flac", 48000)]
    [InlineData("song.m4a", 44100)]
    public void OpensAndReadsToTheEnd(string name, int rate)
    {
        using var reader = new AudioDecoder().Open(Path.Combine("Fixtures", name));
        Assert.Equal(rate, reader.SampleRate);
        Assert.Equal(2, reader.Channels);
        var buffer = new float[8192];
        long frames = 0;
        int read;
        while ((read = reader.Read(buffer)) > 0) frames += read / 2;
        Console.WriteLine($"{name}: {reader.LengthFrames} declared, {frames} read");
        Assert.InRange(frames - reader.LengthFrames!.Value, -rate / 20, rate / 20);
    }
}
