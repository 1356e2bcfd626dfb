/*
 * Defines the player lifecycle states and the player contract: asynchronous loading with optional
 * autoplay and start position, transport controls, volume and mute, a live meter, error and
 * decoder text, and events for state changes and for reaching the end.
 */
using Calrenia.DN.Audio.Dsp;

namespace Calrenia.DN.Audio;

public enum AudioPlayerState
{
    Empty,
    Loading,
    Playing,
    Paused,
    Stopped,
    Error,
}

public interface IAudioPlayer : IDisposable
{
    AudioPlayerState State { get; }
    AudioPlayerItem? Current { get; }
    TimeSpan Position { get; }
    TimeSpan? Duration { get; }
    float Volume { get; set; }
    bool IsMuted { get; set; }
    string? Error { get; }
    string? DecoderName { get; }
    LiveMeter Meter { get; }

    event EventHandler? StateChanged;
    event EventHandler? Ended;

    Task LoadAsync(AudioPlayerItem item, bool play = true, TimeSpan? start = null,
                   CancellationToken cancellationToken = default);
    void Play();
    void Pause();
    void Stop();
    void Close();
    void Seek(TimeSpan position);
}
