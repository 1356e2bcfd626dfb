using System.Collections.Generic;
using System.Linq;

namespace Calrenia.DN.Core.Duplicates;

/// <summary>
/// Copies of the same recording, linked through their pairs.
/// </summary>
public sealed record DuplicateGroup(long Id, IReadOnlyList<GroupMember> Members)
{
    /// <summary>The recording the others are compared against: the one that stays.</summary>
    public DupSong Best => Members[0].Song;

    /// <summary>
    /// The group shows the name of the copy that stays.
    /// </summary>
    public string Title => Best.Name;

    /// <summary>
    /// True when nothing in the group needs listening, so every other copy can simply be deleted.
    /// </summary>
    public bool Sure => Members.All(m => m.Decision != Decision.Check);
}
