using System;

namespace Calrenia.DN.Core.Leveler;

/// <summary>
/// Šta je <b>ovaj alat</b> uradio sa pesmom — zajedno sa otiskom originala, da bi izmena
/// kasnije mogla da se <i>vrati</i>.
/// </summary>
public sealed record LevelRecord(
    long SongId,
    string Method,                       // "mp3" or "exact"
    int Steps,                           // mp3gain koraci; 0 za FLAC/WAV
    string? Floors,
    double GainDb,
    string Preset,
    string OriginalSha256,
    long OriginalSize,
    string? Backup,
    DateTimeOffset AppliedUtc);
