using Calrenia.DN.Core.Measure;

namespace Calrenia.DN.Core.Duplicates;

/// <summary>
/// The result of comparing two recordings' fingerprints: the relation between them, the
/// bit error rate of the aligned signatures, where they line up, how much of them overlaps,
/// and the evidence for the verdict. <see cref="FingerprintMatch.Relation"/> is the verdict
/// on the pair; <see cref="FingerprintMatch.Similarity"/> is derived from the bit error rate.
/// </summary>
public sealed record FingerprintMatch(
    RecordingRelation Relation,
    double? BitErrorRate,
    int OffsetFrames,
    double Coverage,
    string Evidence)
{
    /// <summary>How alike the two are, and so how sure the verdict is.</summary>
    public double? Similarity => BitErrorRate is { } err ? Math.Clamp(1 - err, 0, 1) : null;

    /// <summary>The offset as a time: where the shorter recording starts in the longer one.</summary>
    public TimeSpan Offset => AudioFingerprint.FrameTime(OffsetFrames);
}
