/*
 * Tests the audio analysis and the measurement store. SongAnalyzer must find loudness, clipping,
 * dropouts, clicks and leading or trailing silence in generated WAV files. MeasureStore must give
 * back a saved measurement only for the same size and modified time, including a failed one. The
 * fingerprint must survive serialization, and QualityScore must take points off for each fault and
 * explain each one.
 */
using Calrenia.DN.Audio;
using Calrenia.DN.Audio.Analysis;
using Calrenia.DN.Core.Duplicates;
using Calrenia.DN.Core.Measure;
using Xunit;

namespace Calrenia.DN.Tests;

public class MeasureTests
{
    private const int Rate = 44100;

    private static Measurement Analyze(Workspace work, byte[] wav)
    {
        // A random file name keeps repeated calls within one workspace from overwriting each
        // other.
        var path = work.Write(Guid.NewGuid().ToString("N") + ".wav", wav);
        using var reader = new AudioDecoder().Open(path);
        return SongAnalyzer.Analyze(reader, 1, 0, 0, default, ".wav");
    }

    /// <summary>
    /// A 1 kHz sine at 44.1 kHz.
    /// </summary>
    private static double Sine(int i) => Math.Sin(2 * Math.PI * 1000 * i / Rate);

    [Fact]
    public void AnalyzerFindsLoudnessAndFaults()
    {
        using var work = new Workspace();

        var tone = Analyze(work, Wav.Make(Rate * 3, i => 0.1 * Sine(i)));
        // A 0.1-amplitude sine must measure -20 LUFS within 0.3, and must show no clip events,
        // dropouts or clicks.
        Assert.Equal(-20, tone.IntegratedLufs!.Value, 0.3);
        Assert.Equal(0, tone.ClipEvents + tone.Dropouts + tone.Clicks);

        // Wav.Make clamps the 1.5 amplitude to full scale, flattening the peaks into clip events.
        Assert.True(Analyze(work, Wav.Make(Rate * 3, i => 1.5 * Sine(i))).ClipEvents > 0);
        // Samples between 1.0 s and 1.1 s (4410 frames) are zero, which must count as exactly one
        // dropout.
        Assert.Equal(1, Analyze(work, Wav.Make(Rate * 3, i => i is > Rate and < Rate * 11 / 10 ? 0 : 0.5 * Sine(i))).Dropouts);
        // A single 0.9 sample at 1.5 s on a 0.05 sine must register as a click.
        Assert.True(Analyze(work, Wav.Make(Rate * 3, i => i == Rate * 3 / 2 ? 0.9 : 0.05 * Sine(i))).Clicks > 0);

        // The tune starts with 1.5 s of silence and ends with 0.8 s of silence; each is checked
        // within 50 ms.
        var quiet = Analyze(work, Wav.Tune(1.5, 2, 0.8));
        Assert.InRange(quiet.LeadingMs, 1450, 1550);
        Assert.InRange(quiet.TrailingMs, 750, 850);
    }

    [Fact]
    public void StoreGivesBackWhatWasSaved()
    {
        using var work = new Workspace();
        var path = work.Write("song.wav", Wav.Tune(0.5, 3, 0.5));
        work.Library.AddFolder(work.Music);
        new Core.Library.LibraryScanner(work.Library).ScanAsync().Wait();
        var song = work.Song(path);
        using var reader = new AudioDecoder().Open(path);
        // SilenceStale is set so that the round trip also covers that flag.
        var measured = SongAnalyzer.AnalyzeAndRate(reader, song.Id, song.Size, song.Modified, ".wav", null) with { SilenceStale = true };

        work.Measures.Save(measured);

        var back = work.Measures.Get(song.Id, song.Size, song.Modified)!;
        // Peaks, Marks and Fingerprint are copied from the result so the record comparison skips
        // them; their contents are compared one by one below.
        Assert.Equal(measured with { Peaks = back.Peaks, Marks = back.Marks, Fingerprint = back.Fingerprint }, back);
        Assert.Equal(measured.Peaks, back.Peaks);
        Assert.Equal(measured.Marks, back.Marks);
        Assert.Equal(measured.Fingerprint, back.Fingerprint);
        // A different size must find nothing, since a measurement is tied to the file's size and
        // modified time.
        Assert.Null(work.Measures.Get(song.Id, song.Size + 1, song.Modified));

        var failed = Measurement.Failed(song.Id, song.Size, song.Modified, "ne može");
        // The failed measurement is saved with the same key and read back in place of the earlier
        // one, with empty peaks.
        work.Measures.Save(failed);
        var failedBack = work.Measures.Get(song.Id, song.Size, song.Modified)!;
        Assert.Equal(failed with { Peaks = failedBack.Peaks, Marks = failedBack.Marks }, failedBack);
        Assert.Empty(failedBack.Peaks);
    }

    [Fact]
    public void FingerprintSurvivesSerialize()
    {
        // Codes include 0 and 0xFFFFFFFF to cover the whole uint range.
        var fingerprint = new AudioFingerprint([1, 5, 0xFFFFFFFF, 7, 7, 0], [false, true, false, false, true, true], TimeSpan.FromMilliseconds(1234));

        var back = AudioFingerprint.Deserialize(fingerprint.Serialize());

        Assert.Equal(fingerprint.Codes, back.Codes);
        Assert.Equal(fingerprint.Silent, back.Silent);
        Assert.Equal(fingerprint.DecodedDuration, back.DecodedDuration);
    }

    [Fact]
    public void ScoreTakesOffForEachProblem()
    {
        // A measurement with no faults, full bandwidth, high correlation and a low noise floor.
        var clean = new Measurement(1, 1, 1, 3, 1000, 44100, 2, -14, 5, -1, -1, -10, 0, 0, 0, -14, -14, [], [], null)
        {
            Bandwidth = BandwidthKind.Full, BandwidthHz = 20000, Correlation = 0.9, NoiseFloorDbfs = -80,
        };
        // A FLAC at 900 kbps with such measurements must score 100 with no problem text.
        var (score, notes) = QualityScore.Rate(clean, ".flac", 900);
        Assert.Equal((100, ""), (score, QualityScore.Problems(notes)));

        // Three faults are added, and each must give one line that starts with a capital and ends
        // with a period.
        var faulty = clean with { ClipEvents = 4, CutEnd = true, Bandwidth = BandwidthKind.LossySuspect, BandwidthHz = 16000 };
        (score, notes) = QualityScore.Rate(faulty, ".flac", 900);
        Assert.True(score < 100);
        var lines = QualityScore.Problems(notes).Split('\n');
        Assert.Equal(3, lines.Length);
        Assert.All(lines, l => Assert.True(char.IsUpper(l[0]) && l.EndsWith('.')));

        // Clean measurements still lose points for an MP3 at 96 kbps.
        Assert.True(QualityScore.Rate(clean, ".mp3", 96).Score < 100);
        // RealQuality must mention the 16 kHz cut for an MP3, and return null for a full-band
        // FLAC.
        Assert.Contains("16 kHz", QualityScore.RealQuality(16000, BandwidthKind.SharpCut, ".mp3", 128));
        Assert.Null(QualityScore.RealQuality(20000, BandwidthKind.Full, ".flac", null));
    }
}
