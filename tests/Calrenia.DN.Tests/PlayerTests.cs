/*
 * Tests AudioPlayer with a SilentOutput in place of a device. A loaded song must play, hold its
 * position while paused, move on seek and raise Ended. A missing file must end in the Error state,
 * and so must a reader whose Seek throws. LiveMeter must read its peaks from the first two of six
 * channels.
 */
using Calrenia.DN.Audio;
using Calrenia.DN.Audio.Dsp;
using Calrenia.DN.Audio.Playback;
using Xunit;

namespace Calrenia.DN.Tests;

public class PlayerTests
{
    [Fact]
    public async Task PlaysPausesSeeksAndEnds()
    {
        using var work = new Workspace();
        // 1.5 s of tone with no leading or trailing silence.
        var path = work.Write("song.wav", Wav.Tune(0, 1.5, 0));
        using var player = new AudioPlayer(new AudioDecoder(), () => new SilentOutput());
        var ended = new TaskCompletionSource();
        player.Ended += (_, _) => ended.TrySetResult();

        await player.LoadAsync(new AudioPlayerItem(path, "Pesma"));
        // The delay lets playback advance so the position is past zero.
        await Task.Delay(300);

        Assert.Equal(AudioPlayerState.Playing, player.State);
        Assert.True(player.Position > TimeSpan.Zero);
        player.Pause();
        var paused = player.Position;
        await Task.Delay(100);
        // The position must not move during 100 ms of pause.
        Assert.Equal((AudioPlayerState.Paused, paused), (player.State, player.Position));
        player.Seek(TimeSpan.FromSeconds(1.2));
        // Seeking while paused must move the position to within 30 ms of 1.2 s.
        Assert.InRange(player.Position.TotalSeconds, 1.17, 1.23);
        player.Play();
        // After Play the rest of the song must run out and raise Ended within 5 s.
        Assert.True(ended.Task.Wait(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task MissingFileEndsInError()
    {
        using var player = new AudioPlayer(new AudioDecoder(), () => new SilentOutput());

        // LoadAsync must not throw on a missing file but set the Error state and a message.
        await player.LoadAsync(new AudioPlayerItem("/nema/takve.wav", "Nema"));

        Assert.Equal(AudioPlayerState.Error, player.State);
        Assert.False(string.IsNullOrEmpty(player.Error));
    }

    [Fact]
    public async Task FailedSeekIsReportedAsError()
    {
        using var work = new Workspace();
        var path = work.Write("song.wav", Wav.Tune(0, 1.5, 0));
        using var player = new AudioPlayer(new UnseekableDecoder(), () => new SilentOutput());
        // Loading without playing, and counting state changes only after the load, leaves the seek
        // as the one thing that changes state.
        await player.LoadAsync(new AudioPlayerItem(path, "Pesma"), play: false);
        var changes = 0;
        player.StateChanged += (_, _) => changes++;

        player.Seek(TimeSpan.FromSeconds(1));

        // The failed seek must cause exactly one state change, to Error, with a message that
        // starts with the given text.
        Assert.Equal((AudioPlayerState.Error, 1), (player.State, changes));
        Assert.StartsWith("Premotavanje nije uspelo", player.Error);
    }

    [Fact]
    public void MeterReadsTheFrontPairOfSixChannels()
    {
        var meter = new LiveMeter(48000, 6);
        // Front left at half scale, front right at a quarter, the other four louder than both.
        float[] frame = [0.5f, 0.25f, 0.9f, 0.9f, 0.9f, 0.9f];
        // 4800 frames are 0.1 s at 48 kHz, passed with a gain of 1.
        meter.Process(Enumerable.Repeat(frame, 4800).SelectMany(f => f).ToArray(), 1f);

        var levels = meter.Take();

        // 0.5 and 0.25 round to -6 and -12 dBFS, showing the louder 0.9 channels are ignored.
        Assert.Equal((-6.0, -12.0), (Math.Round(levels.LeftPeakDbfs), Math.Round(levels.RightPeakDbfs)));
    }

    /// <summary>Opens files as the program does, but its readers fail to seek, as a damaged file's can.</summary>
    private sealed class UnseekableDecoder : IAudioDecoder
    {
        private readonly AudioDecoder _decoder = new();
        public IReadOnlyList<AudioFormatSupport> Formats => _decoder.Formats;
        public AudioFormatSupport GetSupport(string path) => _decoder.GetSupport(path);
        public IPcmReader Open(string path) => new Unseekable(_decoder.Open(path));
    }

    /// <summary>
    /// Claims CanSeek but throws IOException from Seek; every other member passes through to the
    /// wrapped reader.
    /// </summary>
    private sealed class Unseekable(IPcmReader reader) : IPcmReader
    {
        public int SampleRate => reader.SampleRate;
        public int Channels => reader.Channels;
        public long? LengthFrames => reader.LengthFrames;
        public TimeSpan? Duration => reader.Duration;
        public long PositionFrames => reader.PositionFrames;
        public string DecoderName => reader.DecoderName;
        public string Codec => reader.Codec;
        public bool CanSeek => true;
        public int Read(Span<float> buffer) => reader.Read(buffer);
        public void Seek(TimeSpan position) => throw new IOException("sektor nije čitljiv");
        public void Dispose() => reader.Dispose();
    }
}
