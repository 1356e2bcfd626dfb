namespace Calrenia.DN.Audio;

/// <summary>Jedna stavka za reprodukciju.</summary>
public sealed record AudioPlayerItem(
    string Path,
    string Title,
    string? Artist = null,
    string? Format = null,
    long? SongId = null,
    double GainDb = 0d);
