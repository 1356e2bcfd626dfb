namespace Calrenia.DN.Core.Duplicates;

/// <summary>
/// One song of a review group, with what to do with it and why.
/// </summary>
public sealed record GroupMember(
    DupSong Song,
    Decision Decision,
    double? Similarity,
    int OffsetMs,
    string Why,
    VersionKinds Kinds);
