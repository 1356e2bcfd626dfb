/*
 * Records reporting duplicate-search progress per phase and the final grouped outcome with counts.
 */
namespace Calrenia.DN.Core.Duplicates;

public sealed record DuplicateProgress(DuplicatePhase Phase, int Done, int Total, TimeSpan? Remaining, bool Paused);

public sealed record DuplicateResult(
    IReadOnlyList<DuplicateGroup> Groups,
    int Songs,
    int Compared,
    int Known);
