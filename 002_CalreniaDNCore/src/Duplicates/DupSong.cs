namespace Calrenia.DN.Core.Duplicates;

using System.IO;
using Calrenia.DN.Core.Measure;

/// <summary>One library file as the duplicate detector sees it: its tags and numbers, never the audio.</summary>
/// <param name="Id">The file's id in the library.</param>
/// <param name="FolderId">The folder the file is in.</param>
/// <param name="Path">The file's path, as last scanned.</param>
/// <param name="Size">The file's size in bytes.</param>
/// <param name="Modified">The file's last-modified time.</param>
/// <param name="Artist">The artist tag.</param>
/// <param name="Title">The title tag.</param>
/// <param name="Album">The album tag.</param>
/// <param name="BitrateKbps">The stream's bitrate in kbps; null when the file does not state one.</param>
/// <param name="SampleRate">The sample rate in Hz; null when it does not state one.</param>
/// <param name="Bits">The stream's bit depth; null when it does not state one.</param>
/// <param name="Channels">The channel count; null when it does not state one.</param>
/// <param name="DurationMs">The file's duration in milliseconds.</param>
/// <param name="Score">The library's quality score; null when the file has none.</param>
/// <param name="Problems">The codes of the problems found.</param>
/// <param name="BandwidthHz">The audio bandwidth in Hz; null when it could not be measured.</param>
/// <param name="Bandwidth">The measured bandwidth's kind.</param>
/// <param name="IntegratedLufs">The file's integrated LUFS; null when the file is not measured.</param>
/// <param name="TruePeakDbtp">The file's true peak in dBTP; null when the file is not measured.</param>
/// <param name="LeadingMs">The measured leading silence in milliseconds.</param>
/// <param name="TrailingMs">The measured trailing silence in milliseconds.</param>
public sealed record DupSong(
    long Id,
    long FolderId,
    string Path,
    long Size,
    long Modified,
    string Artist,
    string Title,
    string Album,
    int? BitrateKbps,
    int? SampleRate,
    int? Bits,
    int? Channels,
    int DurationMs,
    double? Score,
    string Problems,
    double? BandwidthHz,
    BandwidthKind Bandwidth,
    double? IntegratedLufs,
    double? TruePeakDbtp,
    int LeadingMs,
    int TrailingMs)
{
    /// <summary>The file extension, lowercased, with its leading dot; empty when the file names none.</summary>
    public string Extension => System.IO.Path.GetExtension(Path).ToLowerInvariant();

    /// <summary>The audio time: the duration less the measured leading and trailing silence, never below zero.</summary>
    public int SoundMs => Math.Max(0, DurationMs - LeadingMs - TrailingMs);

    /// <summary>The name the deduplicator lists: "artist – title" when both carry tags, else the file name without its extension.</summary>
    public string Name
    {
        // The name is worked out again on each read, so a copy made with a `with` expression that
        // changes the tags or the path gets a matching name.
        get
        {
            // The pattern below also rejects a null tag, so a record built with a null artist or
            // title still falls back to the file name and does not show an empty side.
            // Both tags must be non-empty. With one missing, the file name is used, so an artist
            // tag with no title and a path ending "Song.mp3" lists as "Song". The separator is an
            // en dash, not a hyphen, so code that matches or splits these names must use the same
            // character.
            return Artist is { Length: > 0 } && Title is { Length: > 0 } ? $"{Artist} – {Title}" : System.IO.Path.GetFileNameWithoutExtension(Path);
        }
    }

    /// <summary>True for a lossless file — FLAC, WAV or AIFF — judged by its extension.</summary>
    public bool Lossless => Extension is ".flac" or ".wav" or ".aif" or ".aiff";
}
