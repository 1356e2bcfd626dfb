namespace Calrenia.DN.Core.Library;

/// <summary>A folder the program searches to build the library.</summary>
public sealed record LibraryFolder(long Id, string Path, DateTimeOffset? CheckedUtc);

/// <summary>A sound file as the library knows it: its path, tags and duration together.</summary>
public sealed record Song(
    long Id, long FolderId, string Path,
    long Size, long Modified, bool Present,
    string Format,
    int? DurationMs, int? BitrateKbps, int? SampleRate, int? Channels, int? Bits,
    string? Artist, string? Title, string? Album, int? Year, string? Genre,
    string? ReadError)
{
    /// <summary>The file name as it can be shown on screen.</summary>
    public string FileName => System.IO.Path.GetFileName(Path);
}

/// <summary>How far a scan has come; Remaining is null until the estimate has enough to go on.</summary>
public sealed record ScanProgress(ScanPhase Phase, int Found, int Done, int Total, string? Current, TimeSpan? Remaining);

/// <summary>What a scan found and did; NotRemoved lists folders whose missing files were kept, with how many.</summary>
public sealed record ScanResult(
    int Found, int Created, int Changed, int Gone, int Back, int Unchanged, int Unreadable,
    IReadOnlyList<string> Unavailable,
    IReadOnlyList<(string Path, int Owned)> NotRemoved);
