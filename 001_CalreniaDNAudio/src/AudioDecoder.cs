/*
 * Finds a format entry for a file path by its extension and refuses entries marked as unsupported.
 * It then opens the file and hands the stream to a reader chosen by extension: NAudio readers for
 * WAV and AIFF, a codec probe for Ogg and Opus, and the Media Foundation reader, with a content
 * type and codec label, for everything else. GetSupport is both the public lookup and the gate
 * inside Open, so the table decides what Open will try. If building a reader fails, the stream is
 * disposed. Errors that are not already AudioDecodeException pass through Describe, which leaves
 * file-system errors as they are and wraps decoding errors with the format name.
 */
using System.Runtime.InteropServices;
using Calrenia.DN.Audio.Readers;
using NAudio.Wave;

namespace Calrenia.DN.Audio;

/// <summary>
/// Otvara jedan audio fajl i vraća <see cref="IPcmReader"/>. MP3/AAC/WMA/FLAC
/// dekodira Windows Media Foundation, WAV i AIFF NAudio, a Ogg Vorbis i Opus
/// NVorbis i Concentus.
/// </summary>
public sealed class AudioDecoder : IAudioDecoder
{
    private const string MediaFoundation = "Windows Media Foundation";

    /// <summary>
    /// GetSupport returns the first entry whose list holds the extension, ignoring case. Entries
    /// with IsSupported false carry a Reason, which Open puts into its exception message.
    /// </summary>
    private static readonly AudioFormatSupport[] Table =
    {
        new AudioFormatSupport("MP3", [".mp3"], true, MediaFoundation, null),
        new AudioFormatSupport("AAC / M4A", [".m4a", ".aac", ".mp4"], true, MediaFoundation, null),
        new AudioFormatSupport("WMA", [".wma"], true, MediaFoundation, null),
        new AudioFormatSupport("FLAC", [".flac"], true, MediaFoundation, null),
        new AudioFormatSupport("WAV", [".wav"], true, "NAudio (PCM / float)", null),
        new AudioFormatSupport("AIFF", [".aif", ".aiff"], true, "NAudio (PCM)", null),
        new AudioFormatSupport("OGG Vorbis", [".ogg", ".oga"], true, "NVorbis", null),
        new AudioFormatSupport("Opus", [".opus"], true, "Concentus", null),
        new AudioFormatSupport("APE", [".ape"], false, null,
            "Nema proverenog besplatnog dekodera za Monkey's Audio u ovoj verziji."),
        new AudioFormatSupport("WavPack", [".wv"], false, null,
            "Nema proverenog besplatnog dekodera za WavPack u ovoj verziji.")
    };

    /// <summary>
    /// Only the Media Foundation extensions appear here; any other key gives null from
    /// GetValueOrDefault.
    /// </summary>
    private static readonly Dictionary<string, string> ContentTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".mp3"] = "audio/mpeg",
        [".m4a"] = "audio/mp4",
        [".mp4"] = "audio/mp4",
        [".aac"] = "audio/aac",
        [".wma"] = "audio/x-ms-wma",
        [".flac"] = "audio/flac"
    };

    /// <summary>Dostupna podrška ovog dekodera.</summary>
    public IReadOnlyList<AudioFormatSupport> Formats => Table;

    public AudioFormatSupport GetSupport(string path)
    {
        // For "Song.MP3" this is ".MP3", which still matches ".mp3" below because the comparison
        // ignores case.
        string extension = System.IO.Path.GetExtension(path);

        foreach (AudioFormatSupport format in Table)
        {
            if (format.Extensions.Contains(extension, StringComparer.OrdinalIgnoreCase)) return format;
        }

        // Unknown extensions get a built unsupported entry, so callers always receive a non-null
        // result with a reason; for example, ".xyz" becomes format "XYZ" with extension ".xyz".
        return new AudioFormatSupport(
            extension.TrimStart('.').ToUpperInvariant(),
            new[] { extension.ToLowerInvariant() },
            false,
            null,
            "Format nije audio-format koji aplikacija poznaje.");
    }

    public IPcmReader Open(string path)
    {
        AudioFormatSupport support = GetSupport(path);

        if (!support.IsSupported)
        {
            throw new AudioDecodeException(support.Format + ": nije dostupno. " + support.Reason);
        }

        // Sharing ReadWrite and Delete lets other processes write, rename or delete the file while
        // it is open; the buffer is 64 KiB. On success the reader receives the stream, so it is
        // disposed here only on failure.
        FileStream stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete,
            1 << 16);
        try
        {
            // Lowercased because the switch below compares exact strings.
            string extension = System.IO.Path.GetExtension(path).ToLowerInvariant();

            return extension switch
            {
                ".wav" => OpenWave(stream, path),
                ".aif" or ".aiff" => new WaveStreamPcmReader(new AiffFileReader(stream), "NAudio (AIFF)", "PCM", stream),
                ".ogg" or ".oga" or ".opus" => OpenOgg(stream),
                _ => OpenMediaFoundation(stream, extension)
            };
        }
        catch (Exception ex) when (ex is not AudioDecodeException)
        {
            // Describe runs after the stream is closed; the second catch also closes it for
            // AudioDecodeException and rethrows that exception unchanged.
            stream.Dispose();
            throw Describe(ex, support.Format);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    private static IPcmReader OpenWave(Stream stream, string path)
    {
        var wave = new WaveFileReader(stream);

        // Extensible is accepted as well, and it is labelled "PCM" because only IeeeFloat selects
        // "PCM float".
        bool decodable = wave.WaveFormat.Encoding == WaveFormatEncoding.Pcm
            || wave.WaveFormat.Encoding == WaveFormatEncoding.IeeeFloat
            || wave.WaveFormat.Encoding == WaveFormatEncoding.Extensible;

        if (decodable)
        {
            return new WaveStreamPcmReader(wave,
                "NAudio (WAV)",
                wave.WaveFormat.Encoding == WaveFormatEncoding.IeeeFloat ? "PCM float" : "PCM",
                stream);
        }

        // The encoding is read before Dispose so it can still go into the message.
        WaveFormatEncoding encoding = wave.WaveFormat.Encoding;
        wave.Dispose();
        throw new AudioDecodeException(
            $"WAV sa kodekom {encoding} nije podržan (samo PCM i float). Fajl: {System.IO.Path.GetFileName(path)}");
    }

    private static IPcmReader OpenOgg(Stream stream)
    {
        OggCodec codec = OggProbe.Detect(stream);
        // Rewinds to the start after probing, so the chosen reader sees the stream from its first
        // byte.
        stream.Position = 0;

        return codec switch
        {
            OggCodec.Vorbis => new VorbisPcmReader(stream),
            OggCodec.Opus => new OpusPcmReader(stream),
            OggCodec.Flac => throw new AudioDecodeException("FLAC u Ogg kontejneru nije podržan (samo samostalni .flac)."),
            _ => throw new AudioDecodeException("Ogg fajl ne sadrži Vorbis ni Opus zvuk (ili je oštećen).")
        };
    }

    private static IPcmReader OpenMediaFoundation(Stream stream, string extension)
    {
        return new MediaFoundationPcmReader(
            stream,
            ContentTypes.GetValueOrDefault(extension),
            CodecName(extension));
    }

    /// <summary>
    /// Open only reaches this for the supported Media Foundation extensions; any other extension
    /// falls back to its uppercased name without the dot.
    /// </summary>
    private static string CodecName(string extension)
    {
        return extension switch
        {
            ".mp3" => "MPEG-1/2 Layer III",
            ".m4a" or ".mp4" or ".aac" => "AAC",
            ".wma" => "Windows Media Audio",
            ".flac" => "FLAC",
            _ => extension.TrimStart('.').ToUpperInvariant()
        };
    }

    /// <summary>
    /// Pretvara grešku pri otvaranju u poruku razumljivu korisniku. Na Windows
    /// „N“ izdanjima Media Foundation nema kodeke, pa se objašnjava šta nedostaje.
    /// </summary>
    private static Exception Describe(Exception ex, string format)
    {
        // File-system and I/O errors are returned unchanged so callers see their original type.
        // EndOfStreamException derives from IOException and is excluded here, so a truncated file
        // is reported as undecodable.
        if (ex is FileNotFoundException or DirectoryNotFoundException or UnauthorizedAccessException
            or (IOException and not EndOfStreamException))
        {
            return ex;
        }

        if (ex is EndOfStreamException)
        {
            return new AudioDecodeException(format + ": sadržaj nije moguće dekodirati — " + ex.Message, ex);
        }

        // The unchecked cast turns the unsigned literal into the negative int that HResult holds;
        // this is the code the message names.
        if (ex is COMException com && com.HResult is unchecked((int)0xC00D36C4))
        {
            return new AudioDecodeException(format
                + ": Windows nema dekoder za ovaj sadržaj (MF_E_UNSUPPORTED_BYTESTREAM_TYPE). "
                + "Na Windows „N“ izdanjima potreban je Media Feature Pack.", ex);
        }

        if (ex is COMException com2)
        {
            // Any other COM error keeps its HRESULT, printed as eight uppercase hex digits.
            return new AudioDecodeException(
                $"{format}: Windows Media Foundation ne može da dekodira fajl (0x{com2.HResult:X8}): {com2.Message}", ex);
        }

        return new AudioDecodeException(format + ": sadržaj nije moguće dekodirati — " + ex.Message, ex);
    }
}
