/*
 * Decodes an audio stream into interleaved float PCM through a Media Foundation source reader. The
 * constructor starts Media Foundation and wraps the stream as a byte stream for the reader. It
 * then asks the reader for float output at the source rate and channel count, and turns the
 * presentation duration into a length in frames. Read and Seek pull decoded packets through
 * NextBuffer into one reusable float array, tracked by an offset and a remaining count, and hand
 * them out in whole frames. One lock covers the reader, that array, the position and the end flag,
 * so Read, Seek, Dispose and PositionFrames never overlap.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Threading;

namespace Calrenia.DN.Audio.Readers;

/// <summary>
/// Dekoder preko Windows Media Foundation-a (npr. M4A, AAC ili MP3).
/// Čita tok kroz <see cref="MediaFoundationByteStream"/> i zatvara ga pri <see cref="Dispose"/>.
/// </summary>
internal sealed unsafe class MediaFoundationPcmReader : IPcmReader {

    /// <summary>
    /// One second is 10,000,000 units of 100 ns, so 2.5 s is 25,000,000 ticks.
    /// </summary>
    private const long Ticks = 10_000_000;      // jedinice Media Foundation-a (100 ns)

    /// <summary>
    /// Held by every public member that touches _reader, the decoded-packet fields, _position or
    /// _ended.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly Stream _stream;
    private readonly MediaFoundationByteStream _bytes;
    private IMFSourceReader? _reader;

    private float[] _decoded = [];              // tekući paket dekodovanih semplova
    private int _decodedOffset;                 // koliko je od njega već isporučeno
    private int _decodedCount;                  // koliko je floatova u njemu
    /// <summary>
    /// Counts frames handed out by Read or set by Seek; it is not taken from sample timestamps.
    /// </summary>
    private long _position;
    /// <summary>
    /// Set only by a seek at or past the known length, so that later Reads return 0 without calling
    /// the reader.
    /// </summary>
    private bool _ended;

    public MediaFoundationPcmReader(Stream stream, string? contentType, string codec) {
        _stream = stream;
        _bytes = new MediaFoundationByteStream(stream);
        Codec = codec;

        // If any step fails, Dispose releases whatever reader was created and disposes the
        // caller's stream, and then the original exception is rethrown.
        try {
            MediaFoundationInterop.Startup();
            _reader = CreateReader(_bytes, contentType);

            (SampleRate, Channels) = Configure(_reader);
            // Example: a duration of 30,000,000 ticks at 44100 Hz gives 3 × 44100 = 132,300
            // frames. LengthFrames is null when the attribute is missing or not positive.
            LengthFrames = ReadDuration(_reader) is { } ticks
                ? (long)Math.Round(ticks * (double)SampleRate / Ticks)
                : null;
        } catch {
            Dispose();
            throw;
        }
    }

    public int SampleRate { get; }
    public int Channels { get; }
    public long? LengthFrames { get; }
    public TimeSpan? Duration
        => LengthFrames is not { } frames ? null : TimeSpan.FromSeconds(frames / (double)SampleRate);

    /// <summary>
    /// Read under the lock so that it never sees a half-finished Read or Seek.
    /// </summary>
    public long PositionFrames {
        get {
            using var _ = _gate.EnterScope();
            return _position;
        }
    }
    public string DecoderName
        => "Windows Media Foundation";
    public string? Codec { get; }
    public bool CanSeek
        => true;

    public int Read(Span<float> buffer) {
        // Rounds the request down to whole frames: 1001 floats with 2 channels become 1000. A
        // buffer shorter than one frame gives 0.
        var target = buffer.Length - buffer.Length % Channels;

        using var _ = _gate.EnterScope();
        var reader = _reader
            ?? throw new ObjectDisposedException(nameof(MediaFoundationPcmReader));

        int produced = 0;
        while(produced < target && !_ended) {
            // A new packet is fetched only when the current one is used up. End of stream stops
            // the loop and returns a short count.
            if(_decodedCount == 0 && !NextBuffer(reader, out var _)) {
                break;
            }

            var count = Math.Min(_decodedCount, target - produced);
            _decoded.AsSpan(_decodedOffset, count).CopyTo(buffer.Slice(produced));

            _decodedOffset += count;
            _decodedCount -= count;
            produced += count;
        }

        // The result is exact because target and every _decodedCount are multiples of Channels.
        _position += produced / Channels;
        return produced;
    }

    public void Seek(TimeSpan position) {
        using var _ = _gate.EnterScope();
        var reader = _reader
            ?? throw new ObjectDisposedException(nameof(MediaFoundationPcmReader));

        // Negative times are clamped to 0 and fractions are truncated: 1.5 s at 44100 Hz gives
        // frame 66150.
        var frame = (long)(Math.Max(0, position.TotalSeconds) * SampleRate);
        _ended = false;

        // Iza kraja nema premotavanja. Media Source tada ode u grešku umesto da javi kraj,
        // pa bi svaki čitalac tu greku hvatao i umesto dovrsenog plejbeka ostao bez ičega.
        if(LengthFrames is { } length && frame >= length) {
            _decodedOffset = _decodedCount = 0;
            _position = length;
            _ended = true;
            return;
        }

        // PROPVARIANT koji ceka SetCurrentPosition je u VT_I8 sa vremenom u tickovima.
        const int VT_I8 = 20;

        // The 24-byte block is zeroed first. The type tag goes at offset 0 and the 64-bit tick
        // value at offset 8.
        var prop = Marshal.AllocCoTaskMem(24);
        try {
            Marshal.Copy(new byte[24], 0, prop, 24);
            Marshal.WriteInt16(prop, 0, VT_I8);
            // Multiplying before dividing keeps precision: 66150 × 10,000,000 / 44100 = 15,000,000
            // ticks.
            Marshal.WriteInt64(prop, 8, frame * Ticks / SampleRate);
            MediaFoundationInterop.Check(reader.SetCurrentPosition(Guid.Empty, prop));
        } finally {
            Marshal.FreeCoTaskMem(prop);
        }

        // Premotavanje cilja na prethodni ključni okvir, pa se od njega tačno dolazi do pozicije;
        // razlika se odseca sa početka prvog primljenog paketa.
        _decodedOffset = _decodedCount = 0;
        // The reported position is the requested frame, even though decoding resumes from an
        // earlier point.
        _position = frame;

        // Packets that end at or before the target are dropped. For example, with a target of
        // 66150, a packet starting at 65536 with 1024 frames is kept and its first 614 frames are
        // cut off. If the stream ends first, the buffer stays empty.
        while(NextBuffer(reader, out var timestamp)) {
            var start = (long)Math.Round(timestamp * (double)SampleRate / Ticks);
            var available = _decodedCount / Channels;
            if(start + available <= frame) {
                _decodedCount = 0;
                continue;
            }

            // The clamp gives 0 when a packet starts after the target, so nothing is skipped from
            // it.
            var skip = (int)Math.Clamp(frame - start, 0, available) * Channels;
            _decodedOffset += skip;
            _decodedCount -= skip;
            break;
        }
    }
    /// <summary>
    /// After this, _reader is null, so Read and Seek throw ObjectDisposedException. Release does
    /// nothing when given null.
    /// </summary>
    public void Dispose() {
        using var _ = _gate.EnterScope();
        MediaFoundationInterop.Release(_reader);
        _reader = null;
        _bytes.Detach();
        _stream.Dispose();
    }

    // --- sklapanje lanca -------------------------------------------------

    private static IMFSourceReader CreateReader(MediaFoundationByteStream bytes, string? contentType) {
        // The wrapper's reference and the byte-stream interface reference are both released in
        // finally blocks, on success and on failure alike.
        var wrapper = MediaFoundationInterop.Com.GetOrCreateComInterfaceForObject(bytes, CreateComInterfaceFlags.None);
        try {
            MediaFoundationInterop.Check(Marshal.QueryInterface(wrapper, in MediaFoundationInterop.ByteStreamId, out var byteStream));
            try {
                MediaFoundationInterop.Check(MediaFoundationInterop.MFCreateSourceReaderFromByteStream(byteStream, IntPtr.Zero, out var raw));
                return MediaFoundationInterop.Wrap<IMFSourceReader>(raw);
            } finally {
                Marshal.Release(byteStream);
            }
        } finally {
            Marshal.Release(wrapper);
        }
    }

    private static (int sampleRate, int channels) Configure(IMFSourceReader reader) {
        // Deselecting everything and then selecting only the first audio stream means ReadSample
        // delivers only that stream.
        MediaFoundationInterop.Check(reader.SetStreamSelection(MediaFoundationInterop.AllStreams, 0));
        MediaFoundationInterop.Check(reader.SetStreamSelection(MediaFoundationInterop.FirstAudioStream, 1));

        var (sampleRate, channels, subType) = CurrentType(reader);

        // Ciljni format: float PCM iste brzine i sa istim brojem kanala kao izvorni.
        MediaFoundationInterop.Check(MediaFoundationInterop.MFCreateMediaType(out var rawMediaType));
        // This path skips Wrap on purpose, because the raw pointer is still needed for
        // SetCurrentMediaType. Both the wrapper and the raw reference are released in the finally
        // block.
        var target = (IMFMediaType)MediaFoundationInterop.Com.GetOrCreateObjectForComInstance(rawMediaType, CreateObjectFlags.UniqueInstance);
        try {
            MediaFoundationInterop.Check(target.SetGUID(in MediaFoundationInterop.MajorType, in MediaFoundationInterop.AudioMajorType));
            MediaFoundationInterop.Check(target.SetGUID(in MediaFoundationInterop.SubType, in MediaFoundationInterop.FloatFormat));
            MediaFoundationInterop.Check(target.SetUINT32(in MediaFoundationInterop.AudioChannels, channels));
            MediaFoundationInterop.Check(target.SetUINT32(in MediaFoundationInterop.AudioSampleRate, sampleRate));

            // The HRESULT is kept rather than checked here, so that the mono AAC retry below can
            // look at it.
            var hr = reader.SetCurrentMediaType(MediaFoundationInterop.FirstAudioStream, IntPtr.Zero, rawMediaType);

            // Ako dekoder odbije mono AAC, traži se stereo na dvostrukoj brzini.
            if(hr == MediaFoundationInterop.MF_E_INVALIDMEDIATYPE && subType == MediaFoundationInterop.AacFormat && channels == 1) {
                // Example: mono AAC at 22050 Hz becomes a request for 2 channels at 44100 Hz.
                MediaFoundationInterop.Check(target.SetUINT32(in MediaFoundationInterop.AudioChannels, 2));
                MediaFoundationInterop.Check(target.SetUINT32(in MediaFoundationInterop.AudioSampleRate, sampleRate * 2));
                hr = reader.SetCurrentMediaType(MediaFoundationInterop.FirstAudioStream, IntPtr.Zero, rawMediaType);
            }

            MediaFoundationInterop.Check(hr);
        } finally {
            MediaFoundationInterop.Release(target);
            Marshal.Release(rawMediaType);
        }

        MediaFoundationInterop.Check(reader.SetStreamSelection(MediaFoundationInterop.FirstAudioStream, 1));

        // The rate and channel count returned are the ones the reader reports. After the AAC
        // fallback these are stereo at double the source rate, not the source values.
        var (actualRate, actualChannels, actualSubType) = CurrentType(reader);
        if(actualSubType != MediaFoundationInterop.FloatFormat || actualRate <= 0 || actualChannels <= 0) {
            throw new AudioDecodeException("Dekoder je prijavio neispravan format zvuka.");
        }
        return (actualRate, actualChannels);
    }

    private static (int sampleRate, int channels, Guid subType) CurrentType(IMFSourceReader reader) {
        MediaFoundationInterop.Check(reader.GetCurrentMediaType(MediaFoundationInterop.FirstAudioStream, out var raw));
        var mediaType = MediaFoundationInterop.Wrap<IMFMediaType>(raw);
        try {
            MediaFoundationInterop.Check(mediaType.GetUINT32(in MediaFoundationInterop.AudioSampleRate, out var sampleRate));
            MediaFoundationInterop.Check(mediaType.GetUINT32(in MediaFoundationInterop.AudioChannels, out var channels));
            MediaFoundationInterop.Check(mediaType.GetGUID(in MediaFoundationInterop.SubType, out var subType));
            return (sampleRate, channels, subType);
        } finally {
            MediaFoundationInterop.Release(mediaType);
        }
    }

    /// <summary>
    /// Reads the media source's duration PROPVARIANT. The 64-bit value at offset 8 is taken as
    /// ticks. Null is returned when the attribute is absent or the value is not positive.
    /// </summary>
    private static long? ReadDuration(IMFSourceReader reader) {
        var prop = Marshal.AllocCoTaskMem(24);
        try {
            Marshal.Copy(new byte[24], 0, prop, 24);

            var hr = reader.GetPresentationAttribute(MediaFoundationInterop.MediaSource, in MediaFoundationInterop.DurationKey, prop);
            if(hr == MediaFoundationInterop.MF_E_ATTRIBUTENOTFOUND) {
                return null;
            }
            MediaFoundationInterop.Check(hr);

            var ticks = Marshal.ReadInt64(prop, 8);
            // Clears the PROPVARIANT after the value has been read and before the block is freed.
            MediaFoundationInterop.PropVariantClear(prop);
            return ticks > 0 ? ticks : null;
        } finally {
            Marshal.FreeCoTaskMem(prop);
        }
    }

    /// <summary>
    /// Učitava sledeći paket dekodovanih semplova u interni bafer. `false` znači kraj toka;
    /// greške pri čitanju se prijavljuju izuzetkom, sa tačnom šifrom.
    /// </summary>
    private bool NextBuffer(IMFSourceReader reader, out long timestamp) {
        // Loops until it gets a packet holding at least one whole frame, reaches end of stream, or
        // throws. A read with no sample and no error flag is skipped.
        while(true) {
            MediaFoundationInterop.Check(reader.ReadSample(
                MediaFoundationInterop.FirstAudioStream, 0,
                out _, out var flags, out timestamp, out var rawSample));

            // The sample is wrapped before the flags are checked, so the finally block releases it
            // on every exit, including end of stream and exceptions.
            var sample = rawSample == IntPtr.Zero ? null : MediaFoundationInterop.Wrap<IMFSample>(rawSample);
            try {
                if((flags & MediaFoundationInterop.MF_SOURCE_READERF_ENDOFSTREAM) != 0) {
                    return false;
                }
                // A type change is accepted only when the rate and channel count are unchanged. In
                // that case the error mask is not checked for this read.
                if((flags & MediaFoundationInterop.MF_SOURCE_READERF_CURRENTMEDIATYPECHANGED) != 0) {
                    var (sampleRate, channels, _) = CurrentType(reader);
                    if(sampleRate != SampleRate || channels != Channels) {
                        throw new AudioDecodeException($"Format zvuka se promenio usred fajla ({SampleRate} Hz / {Channels} → {sampleRate} Hz / {channels}).");
                    }
                } else if((flags & MediaFoundationInterop.ReadErrorMask) != 0) {
                    throw new AudioDecodeException($"Media Foundation je prijavio grešku pri čitanju (0x{flags:X}).");
                }
                if(sample is null) {
                    continue;
                }

                MediaFoundationInterop.Check(sample.ConvertToContiguousBuffer(out var rawBuffer));
                var buffer = MediaFoundationInterop.Wrap<IMFMediaBuffer>(rawBuffer);
                try {
                    MediaFoundationInterop.Check(buffer.Lock(out var data, out _, out var bytes));
                    try {
                        // Converts the byte length into floats: 8192 bytes give 2048 floats, which
                        // is 1024 stereo frames. The array only ever grows.
                        var count = bytes / sizeof(float);
                        if(_decoded.Length < count) {
                            _decoded = new float[count];
                        }
                        Marshal.Copy(data, _decoded, 0, count);
                        _decodedOffset = 0;
                        // A trailing partial frame is dropped: 2049 stereo floats leave 2048.
                        _decodedCount = count - count % Channels;
                    } finally {
                        buffer.Unlock();
                    }
                } finally {
                    MediaFoundationInterop.Release(buffer);
                }

                // A packet with no whole frame leads to another ReadSample call instead of a
                // return.
                if(_decodedCount > 0) {
                    return true;
                }
            } finally {
                MediaFoundationInterop.Release(sample);
            }
        }
    }
}
