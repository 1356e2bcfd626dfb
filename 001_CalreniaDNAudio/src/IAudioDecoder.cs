/*
 * Defines the bandwidth statuses, which the song analyzer maps to bandwidth kinds, and a decoder
 * contract that opens paths as PCM readers.
 */
namespace Calrenia.DN.Audio;

public enum AudioBandwidthStatus
{
    Unknown,
    Normal,
    Limited,
    LossySuspect,
    InsufficientData,
}

public interface IAudioDecoder
{
    IReadOnlyList<AudioFormatSupport> Formats { get; }
    AudioFormatSupport GetSupport(string path);
    IPcmReader Open(string path);
}
