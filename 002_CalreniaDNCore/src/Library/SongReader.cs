using System;
using System.IO;

namespace Calrenia.DN.Core.Library;

/// <summary>
/// Reads a song's technical properties — format, duration, bitrate — and its basic tags with
/// <c>ATL</c>. <c>ATL</c> only reads file headers: it never decodes the music, so even long files
/// are read quickly. Empty tags come back as <c>null</c>.
/// </summary>
public static class SongReader
{
    static SongReader() => ATL.Settings.OutputStacktracesToConsole = false; // ATL's own errors are not written to the console

    /// <summary>Reads what can be read from <paramref name="path"/>; a file <c>ATL</c> cannot make sense of is <see cref="Unreadable"/>.</summary>
    public static SongInfo Read(string path)
    {
        try
        {
            // The second argument asks ATL to read the audio properties along with the tags, which
            // the duration and format checks below depend on.
            var track = new ATL.Track(path, true);
            // A missing format or a zero or negative duration is treated as unreadable, so callers
            // never get a SongInfo with a null Format but no Error.
            if (track.AudioFormat is null || track.DurationMs <= 0)
                return Unreadable("Fajl ne liči na ispravan zvučni zapis.");

            return new SongInfo(
                Format: track.AudioFormat.ShortName,
                DurationMs: (int)Math.Round(track.DurationMs),
                BitrateKbps: track.Bitrate > 0 ? track.Bitrate : null,
                SampleRate: track.SampleRate > 0 ? (int)track.SampleRate : null,
                Channels: track.ChannelsArrangement?.NbChannels is { } channels and > 0 ? channels : null,
                Bits: track.BitDepth > 0 ? track.BitDepth : null,
                Artist: Text(track.Artist),
                Title: Text(track.Title),
                Album: Text(track.Album),
                Year: track.Year is { } year and > 0 ? year : null,
                Genre: Text(track.Genre),
                ReadError: null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
                                  or ArgumentException or InvalidOperationException or IndexOutOfRangeException
                                  or NotSupportedException)
        {
            return Unreadable($"Fajl ne može da se pročita: {ex.Message}");
        }
    }

    private static SongInfo Unreadable(string why) => new(null, null, null, null, null, null, null, null, null, null, null, ReadError: why);

    /// <summary>
    /// Blank or whitespace-only tags become null, and others are trimmed, so " " and "" are never
    /// stored as a tag.
    /// </summary>
    private static string? Text(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
