/*
 * Builds comparison keys for a song's artist and title and collects the version markers found in
 * the title. Of uses the tags, but when artist or title is blank it takes both from the file name,
 * dropping a leading track number and splitting at a spaced dash. Each bracketed part or dash tail
 * of the title is then checked. Version words set flags and are removed, featured-artist parts are
 * removed, and every other part stays. A live album adds Live. Keys are folded to lower case
 * without diacritics and with spaces removed; Conflict and Describe compare and name the flags.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Calrenia.DN.Core.Duplicates;

/// <summary>
/// Keys that compare the spelling of a song's artist and title, and the version markers its name
/// carries.
/// </summary>
public static class Names
{
    /// <summary>
    /// Matched against single folded words, so entries are written lower case without diacritics;
    /// several words can map to one kind.
    /// </summary>
    private static readonly (string Word, VersionKinds Kind)[] Markers =
    [
        ("live", VersionKinds.Live), ("uzivo", VersionKinds.Live),
        ("remix", VersionKinds.Remix), ("rmx", VersionKinds.Remix),
        ("instrumental", VersionKinds.Instrumental),
        ("acoustic", VersionKinds.Acoustic), ("akusticna", VersionKinds.Acoustic), ("unplugged", VersionKinds.Acoustic),
        ("demo", VersionKinds.Demo),
        ("edit", VersionKinds.Edit),
        ("extended", VersionKinds.Extended),
        ("remaster", VersionKinds.Remaster), ("remastered", VersionKinds.Remaster),
        ("mono", VersionKinds.Mono),
        ("tv", VersionKinds.Tv),
    ];

    /// <summary>
    /// One display word per kind, in the order Describe lists them.
    /// </summary>
    private static readonly (VersionKinds Kind, string Words)[] Words =
    [
        (VersionKinds.Live, "uživo"), (VersionKinds.Remix, "remiks"), (VersionKinds.Instrumental, "instrumental"),
        (VersionKinds.Acoustic, "akustična"), (VersionKinds.Demo, "demo"), (VersionKinds.Edit, "skraćena"),
        (VersionKinds.Extended, "produžena"), (VersionKinds.Remaster, "remaster"), (VersionKinds.Mono, "mono"),
        (VersionKinds.Tv, "TV"),
    ];

    // A bracketed part, or the part after a spaced dash.
    private static readonly Regex Parts = new(@"[\(\[\{]([^\)\]\}]*)[\)\]\}]|\s[-–—]\s(.*)$", RegexOptions.Compiled);
    /// <summary>
    /// Matches from a standalone feat, ft or featuring to the end; replacing it with "" turns
    /// "Artist feat. Other" into "Artist".
    /// </summary>
    private static readonly Regex Featuring = new(@"(^|\s)(feat\.?|ft\.?|featuring)(\s.*)?$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Strips one to three leading digits and the separators after them: "07 - Song" becomes
    /// "Song".
    /// </summary>
    private static readonly Regex TrackNumber = new(@"^\d{1,3}[\s.\-–_]+", RegexOptions.Compiled);
    /// <summary>
    /// Applied to keys, which have no spaces, so "track 1" is tested as "track1"; both parts are
    /// optional, so an empty key matches too.
    /// </summary>
    private static readonly Regex GenericTitle = new(
        @"^(track|audiotrack|untitled|unknown|nepoznato|beznaziva|intro|outro|interlude|skit|bonustrack|hiddentrack)?\d*$",
        RegexOptions.Compiled);

    public static SongName Of(string? artist, string? title, string? album, string path)
    {
        // If either tag is missing, both come from the file name: "03 Artist - Song.mp3" gives
        // artist "Artist", title "Song"; with no spaced dash, artist is "" and the whole name is
        // the title.
        if (string.IsNullOrWhiteSpace(artist) || string.IsNullOrWhiteSpace(title))
        {
            var name = TrackNumber.Replace(Path.GetFileNameWithoutExtension(path).Trim(), "");
            // Whitespace on both sides keeps a hyphenated word from being split.
            var dash = Regex.Match(name, @"\s[-–—]\s");
            (artist, title) = dash.Success ? (name[..dash.Index], name[(dash.Index + dash.Length)..]) : ("", name);
        }

        var kinds = VersionKinds.None;
        var kept = Parts.Replace(title, m =>
        {
            // Group 1 is bracket content, group 2 a dash tail: "Song (Live)" yields "Live" and
            // "Song - Radio Edit" yields "Radio Edit", both removed, while "Song (Part 2)" is
            // kept.
            var part = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
            var found = KindsOf(part);
            kinds |= found;
            // Version markers and featured artists stay out of the title; any other part stays in.
            return found != 0 || Featuring.IsMatch(part) ? " " : m.Value;
        });

        // Only Live is taken from the album name; any other marker there is ignored.
        if (album is not null && (KindsOf(album) & VersionKinds.Live) != 0)
        {
            kinds |= VersionKinds.Live;
        }

        // Featuring is applied again to the kept title and artist to drop a featuring tail that
        // sits outside brackets.
        return new SongName(Key(Featuring.Replace(artist, "")), Key(Featuring.Replace(kept, "")), kinds);
    }

    /// <summary>True for a title that names no song: empty, only digits, "track 1", "untitled"…</summary>
    public static bool Generic(string titleKey) => GenericTitle.IsMatch(titleKey);

    /// <summary>The kinds that one name has and the other has not.</summary>
    public static VersionKinds Conflict(VersionKinds a, VersionKinds b) => a ^ b;

    /// <summary>
    /// None gives an empty string; several kinds come out comma-separated, for example "uživo,
    /// remiks".
    /// </summary>
    public static string Describe(VersionKinds kinds) =>
        string.Join(", ", Words.Where(w => (kinds & w.Kind) != 0).Select(w => w.Words));

    private static VersionKinds KindsOf(string text)
    {
        var kinds = VersionKinds.None;
        // Whole-word comparison, so "remixed" does not count as "remix".
        foreach (var word in Fold(text).Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (var (marker, kind) in Markers)
            {
                if (word == marker)
                {
                    kinds |= kind;
                }
            }
        }

        return kinds;
    }

    /// <summary>
    /// Removing spaces makes "Foo Bar" and "foo-bar" share the key "foobar".
    /// </summary>
    private static string Key(string text) => Fold(text).Replace(" ", "");

    /// <summary>Lower case without diacritics, with every run of other characters as one space.</summary>
    private static string Fold(string text)
    {
        var folded = new StringBuilder(text.Length);
        // đ is replaced first because it has no decomposition; FormD splits č into c and a
        // combining caron, which the loop drops.
        foreach (var c in text.ToLowerInvariant().Replace("đ", "dj").Normalize(NormalizationForm.FormD))
        {
            if (char.IsLetterOrDigit(c))
            {
                folded.Append(c);
            }
            else if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                folded.Append(' ');
            }
        }

        // Trim drops separators at the ends; inner spaces are removed by Key or skipped by
        // KindsOf's split.
        return folded.ToString().Trim();
    }
}
