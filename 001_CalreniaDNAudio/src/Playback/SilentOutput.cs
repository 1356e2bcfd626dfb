/*
 * Plays an ISampleProvider into nothing, pulling samples on a background thread at real-time pace
 * so that position and end of stream behave as they would on a device. Play starts the thread
 * once. Pause shares a lock with each read step. The frame counter feeds Played, and the first end
 * or read error raises Stopped.
 */
using NAudio.Wave;

namespace Calrenia.DN.Audio.Playback;

/// <summary>Tihi izlaz bez uređaja — za testove i automatsku proveru. Odbirci se čitaju
/// u realnom vremenu, u blokovima od 20 ms, a pozicija se računa iz pročitanih odbiraka.</summary>
internal sealed class SilentOutput : IAudioOutput
{
    private readonly Lock _gate = new();
    private readonly Lock _step = new();
    private ISampleProvider? _source;
    private Thread? _thread;
    private volatile bool _playing, _disposed;
    private long _frames;
    private int _stopped;

    public event Action<Exception?>? Stopped;

    public void Init(ISampleProvider source) => _source = source;

    public void Play()
    {
        using var scope = _gate.EnterScope();
        _playing = true;
        if (_thread is not null) return;
        _thread = new Thread(Run) { IsBackground = true, Name = "Tihi audio izlaz" };
        _thread.Start();
    }

    public void Pause()
    {
        // Taking the same lock as the read step means that once Pause returns, no Read is in
        // progress, and the re-check inside the lock stops a new one from starting until Play.
        using var scope = _step.EnterScope();
        _playing = false;
    }

    public TimeSpan Played => _source is null ? TimeSpan.Zero
        : TimeSpan.FromSeconds(Interlocked.Read(ref _frames) / (double)_source.WaveFormat.SampleRate);

    private void Run()
    {
        var source = _source!;
        var channels = source.WaveFormat.Channels;
        // One 20 ms block is SampleRate/50 frames times channels, e.g. 960 × 2 = 1920 floats at 48
        // kHz stereo; Math.Max keeps at least one frame for rates below 50.
        var buffer = new float[Math.Max(1, source.WaveFormat.SampleRate / 50) * channels];
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var ahead = TimeSpan.Zero;
        while (!_disposed)
        {
            if (!_playing)
            {
                Thread.Sleep(10);
                clock.Restart();
                ahead = TimeSpan.Zero;
                continue;
            }
            // ahead is the audio time already read, so each 20 ms block is pulled only once the
            // stopwatch has caught up; pausing resets both the stopwatch and ahead.
            if (ahead > clock.Elapsed)
            {
                // Ne čita se ispred realnog vremena.
                Thread.Sleep(5);
                continue;
            }
            int count;
            using (_step.EnterScope())
            {
                if (!_playing) continue;
                try { count = source.Read(buffer); }
                catch (Exception ex) { Finish(ex); return; }
                if (count > 0) Interlocked.Add(ref _frames, count / channels);
            }
            // Kraj toka: čitanje je vratilo 0.
            if (count == 0) { Finish(null); break; }
            ahead += TimeSpan.FromSeconds(count / channels / (double)source.WaveFormat.SampleRate);
        }
    }

    private void Finish(Exception? error)
    {
        // The exchange lets Stopped fire at most once, on the thread pool, and Dispose sets the
        // flag first so it stays silent after disposal.
        if (Interlocked.Exchange(ref _stopped, 1) == 0) ThreadPool.QueueUserWorkItem(_ => Stopped?.Invoke(error));
    }

    public void Dispose()
    {
        Interlocked.Exchange(ref _stopped, 1);
        _disposed = true;
    }
}
