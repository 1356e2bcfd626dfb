using System.Numerics;
namespace Calrenia.DN.Core.Measure;
/** <summary>One song's measured loudness snapshot. Also the row shape: every number an analysis computes has a home here, so persistence and in-memory trim stay a single path.</summary> */
public sealed record Measurement(
    long SongId, long Size, long Modified, int Version, int DurationMs, int SampleRate, int Channels,
    double? IntegratedLufs, double? RangeLu, double? TruePeakDbtp, double? SamplePeakDbfs,
    double? MaxMomentaryLufs, int ClipEvents, long ClippedSamples, int Dropouts,
    double? LeftDbfs, double? RightDbfs, byte[] Peaks, byte[] Marks, string? Error) {
    public const int CurrentVersion = 3;
    public const int Points = 800;
    public double? BandwidthHz { get; init; }
    public BandwidthKind Bandwidth { get; init; }
    public int LeadingMs { get; init; }
    public int TrailingMs { get; init; }
    public bool SilenceStale { get; init; }
    public double? NoiseFloorDbfs { get; init; }
    public double DcOffsetPercent { get; init; }
    public double? Correlation { get; init; }
    public int Clicks { get; init; }
    public bool CutStart { get; init; }
    public bool CutEnd { get; init; }
    public int MissingMs { get; init; }
    public double? Score { get; init; }
    public string Problems { get; init; }
    public byte[] Fingerprint { get; init; }
    /** <summary>Shifts every level by the gain and scales the peak graph with it, saturating at the byte range. Any non-zero gain marks the silence scan stale.</summary> */
    public Measurement Louder(double gainDb, long size, long modified) {
        // Decibels to linear amplitude: +6 dB gives a factor of about 2.0, so a peak byte of 100
        // becomes 200 and one of 150 saturates at 255.
        double factor = Math.Pow(10, gainDb / 20);
        // Null and non-finite levels such as negative infinity for digital silence pass through
        // unchanged, since adding a gain to them would mean nothing.
        double? Shift(double? db) { return db is { } level && double.IsFinite(level) ? level + gainDb : db; }
        // RangeLu, clip counts and dropouts stay as measured because a uniform gain leaves them
        // alone; only absolute levels and the peak graph move.
        return this with {
            Size = size, Modified = modified,
            SilenceStale = SilenceStale || gainDb != 0, IntegratedLufs = Shift(IntegratedLufs),
            TruePeakDbtp = Shift(TruePeakDbtp), SamplePeakDbfs = Shift(SamplePeakDbfs), MaxMomentaryLufs = Shift(MaxMomentaryLufs),
            LeftDbfs = Shift(LeftDbfs), RightDbfs = Shift(RightDbfs), NoiseFloorDbfs = Shift(NoiseFloorDbfs),
            Peaks = [.. Peaks.Select(p => (byte)Math.Clamp(Math.Round(p * factor), 0, 255))]
        };
    }
    /** <summary>A record for a file that could not be analysed: no data, with the reason in Error, so "why no meter" is answerable.</summary> */
    public static Measurement Failed(long songId, long size, long modified, string why) {
        // Version is current so the failure counts as up to date; all levels stay null and both
        // arrays are empty rather than null.
        return new(songId, size, modified, CurrentVersion, 0, 0, 0,
                   null, null, null, null, null, 0, 0, 0, null, null, [], [], why);
    }
}
