namespace Calrenia.DN.Audio.Dsp;

/// <summary>
/// Carries the detected bandwidth edge, or null when none was found, with its status and a note for
/// display.
/// </summary>
internal sealed record BandwidthResult(double? EdgeHz, AudioBandwidthStatus Status, string Note)
{
    public bool Sharp { get; init; }
}
