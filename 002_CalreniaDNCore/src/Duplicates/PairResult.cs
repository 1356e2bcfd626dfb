namespace Calrenia.DN.Core.Duplicates;

/// <summary>One verdict between two library files; <see cref="Of" /> orders it so <see cref="A" /> is the smaller id.</summary>
/// <param name="A">The smaller file id of the pair.</param>
/// <param name="B">The larger file id of the pair.</param>
/// <param name="Relation">How the pair's recordings relate.</param>
/// <param name="BitErrorRate">The normalized rate of erroneous bits, 0 an exact duplicate, 0.5 two unrelated recordings; null when no match was recorded.</param>
/// <param name="OffsetFrames">The signed offset in frames between the two recordings, seen from <see cref="A" />.</param>
/// <param name="Coverage">The share of the recordings the match covered, 0..1.</param>
/// <param name="Evidence">The pair's reason shown for the user to verify.</param>
public sealed record PairResult(
    long A,
    long B,
    RecordingRelation Relation,
    double? BitErrorRate,
    int OffsetFrames,
    double Coverage,
    string Evidence)
{
    /// <summary>How close the recordings are, <c>1 - BER</c>: 1 an exact duplicate, 0.5 two unrelated recordings; null when no match was recorded.</summary>
    public double? Similarity => BitErrorRate is double ber ? Math.Clamp(1.0 - ber, 0, 1) : null;

    /// <summary>Orders a verdict's ids so the smaller leads, flipping the signed offset with them so it keeps its meaning.</summary>
    /// <param name="a">One id of the pair.</param>
    /// <param name="b">The other id of the pair.</param>
    /// <param name="match">The verdict between them.</param>
    public static PairResult Of(long a, long b, FingerprintMatch match) => a < b
        ? new PairResult(a, b, match.Relation, match.BitErrorRate, match.OffsetFrames, match.Coverage, match.Evidence)
        : new PairResult(b, a, match.Relation, match.BitErrorRate, -match.OffsetFrames, match.Coverage, match.Evidence);
}
