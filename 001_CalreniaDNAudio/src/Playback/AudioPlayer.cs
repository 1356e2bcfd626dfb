using Calrenia.DN.Audio.Dsp;

namespace Calrenia.DN.Audio.Playback;

/// <summary>
/// Single-track player. One <see cref="PlaybackSource"/>, one output device at a time; everything
/// comes back through a lock so transport commands from the UI never interleave badly.
///
/// State machine:
///
///   Empty --LoadAsync--> Loading --ok--> Stopped --Play--> Playing
///                            |             ^                  |  |
///                            +--failed-->Error               |  +--Pause--> Paused --Play--+
///                                                            |                             |
///                                                            +----------Stop---------------+
/// </summary>
internal sealed class AudioPlayer(IAudioDecoder decoder, Func<IAudioOutput> outputFactory) : IAudioPlayer
{
    private readonly Lock _gate = new();
    private PlaybackSource? _source;
    private IAudioOutput? _output;
    private OutputFeed? _feed;

    /// <summary>Ticks already played from the start of the file — survives an output being recreated.</summary>
    private long _baseTicks;

    /// <summary>Bumped by every Load/Close, so a slow probe can't clobber the track that replaced it.</summary>
    private int _generation;

    private float _volume = 0.8f;
    private bool _muted;
    private bool _disposed;
    private bool _playAfterLoad;

    public AudioPlayerState State { get; private set; }
    public AudioPlayerItem? Current { get; private set; }
    public TimeSpan? Duration { get; private set; }
    public string? Error { get; private set; }
    public string? DecoderName { get; private set; }
    public LiveMeter? Meter => _source?.Meter;

    public event EventHandler? StateChanged;
    public event EventHandler? Ended;

    public TimeSpan Position
    {
        get
        {
            // The output is read once without the gate, so a concurrent release can leave this
            // reference disposed; the catch covers that.
            var output = Volatile.Read(ref _output);
            var position = new TimeSpan(Interlocked.Read(ref _baseTicks));
            try { position += output?.Played ?? TimeSpan.Zero; } catch { /* output may already be gone */ }
            // Base plus device time can run past the end while the last buffer drains, so the
            // result is capped at Duration.
            return Duration is { } duration && position > duration ? duration : position;
        }
    }

    /// <summary>
    /// Written through Interlocked so the lock-free Position getter never sees a torn 64-bit value.
    /// </summary>
    private TimeSpan Base { set => Interlocked.Exchange(ref _baseTicks, value.Ticks); } // caller holds the gate

    public float Volume
    {
        get => _volume;
        set
        {
            lock (_gate)
            {
                // Values outside 0..1 are clamped, so 1.5 is stored as 1 and -0.2 as 0.
                _volume = Math.Clamp(value, 0f, 1f);
                if (_source is { } source) source.Volume = _volume;
            }
            Raise();
        }
    }

    public bool IsMuted
    {
        get => _muted;
        set
        {
            lock (_gate)
            {
                _muted = value;
                if (_source is { } source) source.IsMuted = value;
            }
            Raise();
        }
    }

    public async Task LoadAsync(AudioPlayerItem item, bool play = true, TimeSpan? start = null, CancellationToken cancellationToken = default)
    {
        int generation;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Taken under the gate; every later step of this load compares against it to learn
            // whether it was superseded.
            generation = ++_generation;
            _playAfterLoad = play;
            // The previous source and output are released before the new file is opened, so two
            // readers are never live at once.
            ReleaseLocked();
            Current = item;
            Duration = null;
            Error = null;
            DecoderName = null;
            State = AudioPlayerState.Loading;
        }
        Raise();

        IPcmReader reader;
        try
        {
            // The decoder opens on a worker thread; cancellation only stops the task from
            // starting, not an Open already running.
            reader = await Task.Run(() => decoder.Open(item.Path), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Fail drops the message when a newer Load or Close has bumped the generation.
            Fail(generation, Describe(ex));
            return;
        }

        lock (_gate)
        {
            // Disposal bumps the generation too, but _disposed is checked as well so a reader is
            // never attached to a disposed player.
            if (generation != _generation || _disposed)
            {
                // A newer Load/Close won while the reader was being opened; its handle is ours to give back.
                reader.Dispose();
                return;
            }

            // PlayAfterLoad can swap (Pause or Stop clear it) while the reader was being opened on a
            // background thread — the value captured at the top of this method is stale.
            play = _playAfterLoad;

            _source = new PlaybackSource(reader)
            {
                // Anything wider than stereo is folded down to two channels.
                // Must match the declared WaveFormat channel count.
                Meter = new LiveMeter(reader.SampleRate, Math.Min(2, reader.Channels)),
                Volume = _volume,
                IsMuted = _muted,
                Gain = (float)Math.Pow(10, double.IsFinite(item.GainDb) ? Math.Clamp(item.GainDb, -60, 30) / 20 : 0),
            };
            Duration = reader.Duration;
            DecoderName = reader.DecoderName;
            // The new source starts at its beginning, so no earlier position carries over.
            Base = TimeSpan.Zero;
            State = AudioPlayerState.Stopped;
        }

        // Seek and Play run outside the gate and take it themselves; a Load that begins in between
        // makes them act on the newer track.
        if (start is { } from && from > TimeSpan.Zero) Seek(from);
        if (play) Play();
        else Raise();
    }

    public void Play()
    {
        lock (_gate)
        {
            // Nothing to hear from (no file, nothing loaded): keep the paused state UI as it
            // was rather than flip the Play button to "Pause" for a feed that isn't running.
            if (_source is null || State is not (AudioPlayerState.Stopped or AudioPlayerState.Paused)) return;
            try
            {
                // An output kept from Pause is reused, so resuming continues the same device feed.
                _output ??= StartOutputLocked();
                _output.Play();
                State = AudioPlayerState.Playing;
            }
            catch (Exception ex)
            {
                ReleaseOutputLocked();
                State = AudioPlayerState.Error;
                // A device failure leaves the source loaded; only the output is released.
                Error = "Zvuk nije moguće pustiti: " + DescribeDevice(ex);
            }
        }
        Raise();
    }

    public void Pause()
    {
        lock (_gate)
        {
            _playAfterLoad = false;
            // Pause without an output is ignored, but it still cancels a pending play-after-load.
            if (State != AudioPlayerState.Playing || _output is null) return;
            _output.Pause();
            State = AudioPlayerState.Paused;
        }
        Raise();
    }

    public void Stop()
    {
        lock (_gate)
        {
            // _generation is deliberately not bumped: the feed is the same file, left open.
            _playAfterLoad = false;
            if (_source is null) return;
            // The output is dropped rather than paused, so queued device buffers are discarded and
            // the next Play starts a fresh feed.
            ReleaseOutputLocked();
            // A failed rewind keeps the Error state it set.
            if (TrySeekLocked(TimeSpan.Zero)) State = AudioPlayerState.Stopped;
            Base = TimeSpan.Zero;
        }
        Raise();
    }

    public void Seek(TimeSpan position)
    {
        lock (_gate)
        {
            if (_source is null || State is AudioPlayerState.Empty or AudioPlayerState.Loading or AudioPlayerState.Error) return;
            var target = position < TimeSpan.Zero ? TimeSpan.Zero : position;
            if (Duration is { } duration && target > duration) target = duration;

            // Captured before the release below, since releasing does not change State but a
            // failed seek will.
            var wasPlaying = State == AudioPlayerState.Playing;
            // The output is torn down so no queued audio from the old position plays after the
            // seek.
            ReleaseOutputLocked();
            // On failure TrySeekLocked has already set Error; the output stays released and
            // StateChanged is still raised.
            if (TrySeekLocked(target)) Base = target;
            else wasPlaying = false;

            // Away from the start, a stopped track reads as paused.
            if (State == AudioPlayerState.Stopped && target > TimeSpan.Zero) State = AudioPlayerState.Paused;

            if (wasPlaying)
            {
                try
                {
                    // A fresh output is needed because the old one was disposed above; Position
                    // restarts from the new Base.
                    _output = StartOutputLocked();
                    _output.Play();
                }
                catch (Exception ex)
                {
                    ReleaseOutputLocked();
                    State = AudioPlayerState.Error;
                    Error = "Zvuk nije moguće pustiti: " + DescribeDevice(ex);
                }
            }
        }
        Raise();
    }

    public void Close()
    {
        lock (_gate)
        {
            _generation++;
            ReleaseLocked();
            Current = null;
            Duration = null;
            Error = null;
            DecoderName = null;
            State = AudioPlayerState.Empty;
        }
        Raise();
    }

    // Gate held. Stopped may be raised on the output's own thread, so OnOutputStopped takes the gate itself.
    private IAudioOutput StartOutputLocked()
    {
        var output = outputFactory();
        // Captured so a Stopped event from an output that belongs to an earlier track is ignored.
        var generation = _generation;
        var feed = new OutputFeed(_source!);
        output.Stopped += error => OnOutputStopped(output, generation, error);
        try { output.Init(feed); }
        catch
        {
            // An output that fails to initialise is disposed here, because the caller never
            // receives it.
            output.Dispose();
            throw;
        }
        _feed = feed;
        return output;
    }

    private void OnOutputStopped(IAudioOutput output, int generation, Exception? error)
    {
        var ended = false;
        lock (_gate)
        {
            // Stops from outputs this player already released or replaced arrive here too and must
            // be ignored.
            if (!ReferenceEquals(output, _output) || generation != _generation) return;

            // Read before release; a decoder error makes the output stop like a natural end, so it
            // must be told apart here.
            var sourceError = _source?.Error;
            ReleaseOutputLocked();

            if (error is not null || sourceError is not null)
            {
                State = AudioPlayerState.Error;
                Error = sourceError is not null
                    ? "Dekodiranje je prekinuto: " + Describe(sourceError)
                    : "Zvuk je prekinut: " + DescribeDevice(error!);
            }
            else
            {
                // Natural end of the track; a failed rewind keeps the Error state it set.
                if (TrySeekLocked(TimeSpan.Zero)) State = AudioPlayerState.Stopped;
                Base = TimeSpan.Zero;
                ended = true;
            }
        }
        // Both events are raised outside the gate so handlers can call back into the player
        // without deadlocking.
        Raise();
        if (ended) Ended?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Gate held. Returns false (and marks the player broken) if the decoder can't seek.</summary>
    private bool TrySeekLocked(TimeSpan position)
    {
        try
        {
            _source!.Seek(position);
            return true;
        }
        catch (Exception ex)
        {
            State = AudioPlayerState.Error;
            Error = "Premotavanje nije uspelo: " + Describe(ex);
            return false;
        }
    }

    private void Fail(int generation, string message)
    {
        lock (_gate)
        {
            if (generation != _generation) return; // a newer Load/Close owns the UI now
            State = AudioPlayerState.Error;
            Error = message;
        }
        Raise();
    }

    /// <summary>Gate held. Deactivate before disposing so a playback thread that already holds the feed can't reach the freed reader.</summary>
    private void ReleaseOutputLocked()
    {
        // Deactivate runs first so a device callback already in flight gets silence instead of a
        // reader being disposed.
        _feed?.Deactivate();
        _feed = null;
        _output?.Dispose();
        // Paired with the Volatile.Read in Position.
        Volatile.Write(ref _output, null);
    }

    /// <summary>Gate held.</summary>
    private void ReleaseLocked()
    {
        ReleaseOutputLocked();
        _source?.Close();
        _source = null;
        Base = TimeSpan.Zero;
    }

    private void Raise() => StateChanged?.Invoke(this, EventArgs.Empty);

    private static string Describe(Exception ex) => ex switch
    {
        FileNotFoundException or DirectoryNotFoundException => "Fajl nije dostupan (premešten, obrisan ili disk nije povezan).",
        UnauthorizedAccessException => "Pristup fajlu nije dozvoljen: " + ex.Message,
        IOException => "Fajl nije moguće pročitati: " + ex.Message,
        _ => ex is AudioDecodeException ? ex.Message : "Neočekivana greška pri otvaranju: " + ex.Message,
    };

    /// <summary>MmException is the error NAudio raises when the output device can't be used.</summary>
    private static string DescribeDevice(Exception ex) => ex.GetType().Name == "MmException"
        ? $"izlazni audio uređaj nije dostupan ({ex.Message})."
        : ex.Message;

    public void Dispose()
    {
        lock (_gate)
        {
            // Generation is bumped too, so a load still opening its reader disposes it instead of
            // attaching it.
            _disposed = true;
            _generation++;
            ReleaseLocked();
        }
    }
}
