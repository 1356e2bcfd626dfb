namespace Calrenia.DN.Core.Library;

/// <summary>Een map die het programma doorzoekt om de bibliotheek op te bouwen.</summary>
public sealed record LibraryFolder(long Id, string Path, DateTimeOffset? CheckedUtc);

/// <summary>Een geluidsbestand zoals de bibliotheek het kent: met pad, tags en duur tegelijk.</summary>
public sealed record Song(
    long Id, long FolderId, string Path,
    long Size, long Modified, bool Present,
    string Format,
    int? DurationMs, int? BitrateKbps, int? SampleRate, int? Channels, int? Bits,
    string? Artist, string? Title, string? Album, int? Year, string? Genre,
    string? ReadError)
{
    /// <summary>De bestandsnaam zoals hij in het scherm gebruikt kan worden.</summary>
    public string FileName => System.IO.Path.GetFileName(Path);
}

/// <summary>How far a scan has come; Remaining is null until the estimate has enough to go on.</summary>
public sealed record ScanProgress(ScanPhase Phase, int Found, int Done, int Total, string? Current, TimeSpan? Remaining);

/// <summary>What a scan found and did; NotRemoved lists folders whose missing files were kept, with how many.</summary>
public sealed record ScanResult(
    int Found, int Created, int Changed, int Gone, int Back, int Unchanged, int Unreadable,
    IReadOnlyList<string> Unavailable,
    IReadOnlyList<(string Path, int Owned)> NotRemoved);
