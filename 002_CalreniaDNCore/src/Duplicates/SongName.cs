namespace Calrenia.DN.Core.Duplicates;

/// <summary>
/// The spelling of a song and what its name says about the version.
/// </summary>
public sealed record SongName(string ArtistKey, string TitleKey, VersionKinds Kinds)
{
    /// <summary>
    /// An empty title or a generic one gives an empty key, so such names never match on name alone.
    /// </summary>
    public string Key => TitleKey.Length > 0 && !Names.Generic(TitleKey) ? ArtistKey + "\x01" + TitleKey : "";
}
