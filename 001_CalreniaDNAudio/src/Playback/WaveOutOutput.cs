/*
 * Plays an ISampleProvider through a WaveOut device, converting it to a wave provider and
 * reporting position from the device's own byte count rather than from bytes read.
 */
using NAudio.Wave;

namespace Calrenia.DN.Audio.Playback;

/// <summary>Izlaz preko WaveOut uređaja. Pozicija dolazi od uređaja (GetPosition),
/// ne od pročitanih bajtova.</summary>
internal sealed class WaveOutOutput : IAudioOutput
{
    private readonly WaveOut _device = new() { BufferMilliseconds = 120, NumberOfBuffers = 3 };
    private int _bytesPerSecond;
    private int _stopped;

    public WaveOutOutput() => _device.PlaybackStopped += (_, e) =>
    {
        // The exchange lets Stopped fire at most once, and Dispose sets the flag before disposing
        // the device so no event follows it.
        if (Interlocked.Exchange(ref _stopped, 1) == 0) _ = ThreadPool.QueueUserWorkItem(_ => Stopped?.Invoke(e.Exception));
    };
    public event Action<Exception?>? Stopped;

    public void Init(ISampleProvider source)
    {
        var wave = source.ToWaveProvider();
        _bytesPerSecond = wave.WaveFormat.AverageBytesPerSecond;
        _device.Init(wave);
    }

    public void Play() => _device.Play();
    public void Pause() => _device.Pause();
    /// <summary>
    /// Bytes played over bytes per second, e.g. 705,600 bytes at 352,800 bytes per second gives 2
    /// s; before Init the rate is 0 and the result is zero.
    /// </summary>
    public TimeSpan Played => _bytesPerSecond == 0 ? TimeSpan.Zero : TimeSpan.FromSeconds(_device.GetPosition() / (double)_bytesPerSecond);
    public void Dispose()
    {
        Interlocked.Exchange(ref _stopped, 1);
        _device.Dispose();
    }
}
