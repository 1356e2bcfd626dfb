/*
 * Abstracts an output device that plays an NAudio sample provider and reports stopping with an
 * optional exception.
 */
namespace Calrenia.DN.Audio.Playback;

using NAudio.Wave;

internal interface IAudioOutput : IDisposable
{
    event Action<Exception?> Stopped;
    void Init(ISampleProvider source);
    void Play();
    void Pause();
    TimeSpan Played { get; }
}
