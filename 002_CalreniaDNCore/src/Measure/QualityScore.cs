using System.Globalization;

namespace Calrenia.DN.Core.Measure;

/// <summary>One problem a measurement shows, with the points it takes off the score.</summary>
public sealed record QualityNote(string Text, double Penalty);

/// <summary>
/// Rates a measured song from 0 to 100: each problem the measurement shows takes a fixed number of
/// points off and adds its note.
/// </summary>
public static class QualityScore
{
    /// <summary>A limited band below this counts as well below the full band.</summary>
    private const double NarrowBandHz = 16000;

    private static readonly CultureInfo Sr = CultureInfo.GetCultureInfo("sr-Latn-RS");
    private static readonly HashSet<string> Lossy = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".m4a", ".aac", ".mp4", ".wma", ".ogg", ".oga", ".opus",
    };

    public static (double Score, IReadOnlyList<QualityNote> Notes) Rate(Measurement measurement, string extension, int? bitrateKbps)
    {
        var m = measurement;
        var notes = new List<QualityNote>();
        void Note(bool when, double penalty, FormattableString text)
        {
            if (when) notes.Add(new QualityNote(text.ToString(Sr), penalty));
        }

        Note(m.ClipEvents > 0, 15, $"Zvuk je odsečen na {m.ClipEvents} mesta.");
        Note(m.Dropouts > 0, 15, $"Zvuk ispada na {m.Dropouts} mesta.");
        Note(m.Clicks > 0, 10, $"Ima {m.Clicks} klikova.");
        Note(m.CutStart, 10, $"Početak pesme je odsečen.");
        Note(m.CutEnd, 10, $"Kraj pesme je odsečen.");
        Note(m.MissingMs > 0, 25, $"Fajl je nepotpun: nedostaje {m.MissingMs / 1000.0:0.#} s zvuka.");
        Note(m.Bandwidth == BandwidthKind.LossySuspect, 20, $"Fajl bez gubitaka je ranije bio gubitnički kodiran (opseg do {Khz(m.BandwidthHz)} kHz).");
        Note(m.Bandwidth is BandwidthKind.SharpCut or BandwidthKind.Gradual && m.BandwidthHz < NarrowBandHz, 10, $"Opseg je sužen na {Khz(m.BandwidthHz)} kHz.");
        Note(Lossy.Contains(extension) && bitrateKbps < (extension.Equals(".opus", StringComparison.OrdinalIgnoreCase) ? 64 : 128), 10, $"Nizak bitrate: {bitrateKbps} kbps.");
        Note(m.TruePeakDbtp > 0, 5, $"Vrh prelazi 0 dBTP ({m.TruePeakDbtp:0.0} dBTP).");
        Note(Math.Abs(m.DcOffsetPercent) > 1, 5, $"Veliki DC pomak ({m.DcOffsetPercent:0.0} %).");
        Note(m.NoiseFloorDbfs > -50, 5, $"Visok nivo šuma ({m.NoiseFloorDbfs:0} dBFS).");
        Note(m.Correlation < 0, 10, $"Kanali su u suprotnoj fazi (korelacija {m.Correlation:0.00}).");

        return (Math.Max(0, 100 - notes.Sum(n => n.Penalty)), notes);
    }

    /// <summary>One note a line; empty when there is none.</summary>
    public static string Problems(IReadOnlyList<QualityNote> notes) => string.Join('\n', notes.Select(n => n.Text));

    /// <summary>A short phrase on the real quality of a copy; null when there is nothing to add.</summary>
    public static string? RealQuality(double? bandwidthHz, BandwidthKind bandwidth, string extension, int? bitrateKbps) =>
        bandwidthHz is null ? null : bandwidth switch
        {
            BandwidthKind.LossySuspect => $"ranije gubitnički kodirana, opseg do {Khz(bandwidthHz)} kHz",
            BandwidthKind.SharpCut or BandwidthKind.Gradual => $"stvarni opseg do {Khz(bandwidthHz)} kHz",
            _ => null,
        };

    private static string Khz(double? hz) => ((hz ?? 0) / 1000).ToString("0.#", Sr);
}
