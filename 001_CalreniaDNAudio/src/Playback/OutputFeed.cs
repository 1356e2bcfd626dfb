using NAudio.Wave;

namespace Calrenia.DN.Audio.Playback;

/// <summary>
/// Output device that goes away: the player drops the feed to silence right away, and the dying
/// thread's still-queued callback can't reach the freed reader afterwards.
/// </summary>
internal sealed class OutputFeed(PlaybackSource source) : ISampleProvider
{
    private volatile bool _active = true;

    public WaveFormat WaveFormat => source.WaveFormat;

    public void Deactivate()
    {
        // Volatile, so the output thread sees the flag without taking a lock.
        _active = false;
    }

    public int Read(Span<float> buffer) => _active ? source.Read(buffer) : 0;
}
