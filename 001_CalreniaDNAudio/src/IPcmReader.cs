/*
 * Contract for a decoder that yields interleaved float frames; the analyzer calls Read until it
 * returns zero and compares LengthFrames with the frames it decoded.
 */
namespace Calrenia.DN.Audio;

public interface IPcmReader : IDisposable
{
    int SampleRate { get; }
    int Channels { get; }
    long? LengthFrames { get; }
    TimeSpan? Duration { get; }
    long PositionFrames { get; }
    string DecoderName { get; }
    string Codec { get; }
    bool CanSeek { get; }

    int Read(Span<float> buffer);
    void Seek(TimeSpan position);
}
