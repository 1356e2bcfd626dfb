using Calrenia.DN.Audio;
using Calrenia.DN.Audio.Playback;
using Xunit;

namespace Calrenia.DN.Tests;

public class PlayerTests
{
    [Fact]
    public async Task PlaysPausesSeeksAndEnds()
    {
        using var work = new Workspace();
        var path = work.Write("song.wav", Wav.Tune(0, 1.5, 0));
        using var player = new AudioPlayer(new AudioDecoder(), () => new SilentOutput());
        var ended = new TaskCompletionSource();
        player.Ended += (_, _) => ended.TrySetResult();

        await player.LoadAsync(new AudioPlayerItem(path, "Pesma"));
        await Task.Delay(300);

        Assert.Equal(AudioPlayerState.Playing, player.State);
        Assert.True(player.Position > TimeSpan.Zero);
        player.Pause();
        var paused = player.Position;
        await Task.Delay(100);
        Assert.Equal((AudioPlayerState.Paused, paused), (player.State, player.Position));
        player.Seek(TimeSpan.FromSeconds(1.2));
        Assert.InRange(player.Position.TotalSeconds, 1.17, 1.23);
        player.Play();
        Assert.True(ended.Task.Wait(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task MissingFileEndsInError()
    {
        using var player = new AudioPlayer(new AudioDecoder(), () => new SilentOutput());

        await player.LoadAsync(new AudioPlayerItem("/nema/takve.wav", "Nema"));

        Assert.Equal(AudioPlayerState.Error, player.State);
        Assert.False(string.IsNullOrEmpty(player.Error));
    }
}
