/*
 * Levels real files with Leveler.Apply and then restores them with Undo. Files are first scanned
 * and measured so that LevelWork can plan from the stored loudness and peak. Every run must report
 * no problems and change the file's bytes, and the measured loudness must shift by the recorded
 * gain. Undo must bring back the exact original bytes and clear the level record and backup
 * folder. A file whose modified time no longer matches its measurement must be refused untouched.
 */
using Calrenia.DN.Audio.Leveling;
using Calrenia.DN.Core.Leveler;
using Xunit;

namespace Calrenia.DN.Tests;

public class LevelTests
{
    private static readonly LevelPreset Preset = new(-14, -1);

    /// <summary>Levels one file through Leveler.Apply, checks what it left, then gives it back with Undo.</summary>
    private static async Task LevelAndUndo(Workspace work, string path, string method)
    {
        var original = File.ReadAllBytes(path);
        // LevelWork reads the stored measurement, so scanning and measuring must come first.
        await work.ScanAndMeasure();
        var song = work.Song(path);
        var before = work.Measured(song);
        var job = work.LevelWork(song, Preset);
        // Plan.Reason is used as the failure message when the plan makes no change.
        Assert.True(job.Plan.Changes, job.Plan.Reason);
        var leveler = new Leveler(work.Levels, work.Measures);

        var outcome = leveler.Apply([job], null!, default);

        Assert.Empty(outcome.Problems);
        Assert.NotEqual(original, File.ReadAllBytes(path));
        var record = work.Levels.Get(song.Id)!;
        Assert.Equal(method, record.Method);
        // The song is fetched again because leveling changed its size or modified time, which
        // measurements are keyed by.
        var after = work.Song(path);
        // New integrated loudness must equal the old value plus the recorded GainDb, to six
        // decimal places.
        Assert.Equal(before.IntegratedLufs!.Value + record.GainDb, work.Measured(after).IntegratedLufs!.Value, 6);
        if (method == "exact")
            Assert.Equal(original, File.ReadAllBytes(Leveler.BackupPath(work.Music, path)));

        // Undo gets a LevelWork built from the leveled song's current state, not the one used for
        // Apply.
        outcome = leveler.Undo([work.LevelWork(after, Preset)], null!, default);

        Assert.Empty(outcome.Problems);
        Assert.Equal(original, File.ReadAllBytes(path));
        Assert.Null(work.Levels.Get(song.Id));
        // After undo, the music subtree of the backup folder under the workspace root must be
        // gone.
        Assert.False(Directory.Exists(Path.Combine(work.Root, Leveler.BackupFolder, "music")));
    }

    [Fact]
    public async Task WavIsLevelledAndGivenBack()
    {
        using var work = new Workspace();
        // A quiet 0.05-amplitude tune, so the plan has a change to make.
        await LevelAndUndo(work, work.Write("song.wav", Wav.Tune(0.5, 3, 0.5, 0.05)), "exact");
    }

    [Theory]
    [InlineData("cbr-crc.mp3", "mp3")]
    [InlineData("song16.flac", "exact")]
    [InlineData("song24.flac", "exact")]
    public async Task FileIsLevelledAndGivenBack(string fixture, string method)
    {
        using var work = new Workspace();
        await LevelAndUndo(work, work.Copy(fixture), method);
    }

    [Fact]
    public async Task FileChangedAfterMeasuringIsRefused()
    {
        using var work = new Workspace();
        var path = work.Write("song.wav", Wav.Tune(0.5, 3, 0.5, 0.05));
        await work.ScanAndMeasure();
        var job = work.LevelWork(work.Song(path), Preset);
        // Backdating the modified time by an hour makes the file differ from what was measured.
        // Apply must then do nothing, report the problem, leave the bytes alone and write no level
        // record.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(-1));
        var original = File.ReadAllBytes(path);

        var outcome = new Leveler(work.Levels, work.Measures).Apply([job], null!, default);

        Assert.Equal(0, outcome.Done);
        Assert.Contains("promenjen posle merenja", Assert.Single(outcome.Problems));
        Assert.Equal(original, File.ReadAllBytes(path));
        Assert.Null(work.Levels.Get(job.SongId));
    }
}
