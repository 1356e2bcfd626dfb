/*
 * Tests run silence trimming end to end in a temporary workspace: each file is scanned and
 * measured, a plan is built from its leading and trailing silence, the Trimmer applies it, and the
 * file is measured again. The original bytes are kept so a test can check that a cut shrinks the
 * file or that a refused cut leaves it untouched.
 */
using Calrenia.DN.Audio.Leveling;
using Calrenia.DN.Core.Trim;
using Xunit;

namespace Calrenia.DN.Tests;

public class TrimTests
{
    private static async Task<(TrimWork Work, byte[] Original)> Planned(Workspace work, string path)
    {
        await work.ScanAndMeasure();
        var song = work.Song(path);
        var m = work.Measured(song);
        var plan = TrimPlanner.Plan(path, m.LeadingMs, m.TrailingMs);
        // A plan that proposes no change fails here with the planner's reason, so each test starts
        // from a real cut.
        Assert.True(plan.Changes, plan.Reason);
        return (new TrimWork(song.Id, path, song.Size, song.Modified, song.BitrateKbps, plan.StartMs, plan.EndMs), File.ReadAllBytes(path));
    }

    private static Task<Audio.Leveling.LevelOutcome> Trim(Workspace work, TrimWork job) =>
        new Trimmer(work.Levels, work.Measures, work.Library).ApplyAsync([job], null, default);

    [Theory]
    [InlineData("song.wav")]
    [InlineData("cbr-crc.mp3")]
    [InlineData("vbr.mp3")]
    [InlineData("song16.flac")]
    public async Task SilenceIsCutAndMeasuredAgain(string name)
    {
        using var work = new Workspace();
        // Only the WAV case is generated; every other format is copied from an existing file.
        var path = name == "song.wav" ? work.Write(name, Wav.Tune(2.5, 2, 2.2)) : work.Copy(name);
        var (job, original) = await Planned(work, path);

        var outcome = await Trim(work, job);

        Assert.Empty(outcome.Problems);
        Assert.True(File.ReadAllBytes(path).Length < original.Length);
        var song = work.Song(path);
        var m = work.Measured(song);
        Assert.InRange(m.LeadingMs, 900, 1100);
        Assert.InRange(m.TrailingMs, 850, 1100);
        // The library's stored duration must equal the new measurement, not the pre-trim length.
        Assert.Equal(m.DurationMs, song.DurationMs);
    }

    [Fact]
    public async Task CutThatIsNotSilentIsRefused()
    {
        using var work = new Workspace();
        var path = work.Write("song.wav", Wav.Tune(2.5, 2, 2.2));
        var (job, original) = await Planned(work, path);

        // Only StartMs is changed, so the job is otherwise the valid planned one.
        var outcome = await Trim(work, job with { StartMs = 3000 });

        Assert.Equal(0, outcome.Done);
        Assert.Single(outcome.Problems);
        Assert.Equal(original, File.ReadAllBytes(path));
    }
}
