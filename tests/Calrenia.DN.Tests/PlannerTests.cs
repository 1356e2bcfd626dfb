/*
 * Tests the level and trim planners on loudness, peak and silence values given directly, without
 * files.
 */
using Calrenia.DN.Core.Leveler;
using Calrenia.DN.Core.Trim;
using Xunit;

namespace Calrenia.DN.Tests;

public class PlannerTests
{
    private static readonly LevelPreset Preset = new(-14, -1);

    [Fact]
    public void LevelPlansFollowTheFormatAndThePeak()
    {
        // -18.2 to -14 calls for 4.2 dB, which MP3 turns into 3 whole steps of StepDb.
        var steps = LevelPlanner.Plan("a.mp3", -18.2, -6, Preset);
        Assert.Equal((LevelAction.Change, 3), (steps.Action, steps.Steps));
        Assert.Equal(3 * LevelPlanner.StepDb, steps.GainDb, 9);

        // With the peak at -3, only one step fits below the peak limit, so the plan is Limited.
        var limited = LevelPlanner.Plan("a.mp3", -20, -3, Preset);
        Assert.Equal((LevelAction.Limited, 1), (limited.Action, limited.Steps));

        // FLAC takes the exact 4.2 dB with no steps.
        var exact = LevelPlanner.Plan("a.flac", -18.2, -6, Preset);
        Assert.Equal((LevelAction.Change, 0), (exact.Action, exact.Steps));
        Assert.Equal(4.2, exact.GainDb, 9);

        // A peak of -1.2 leaves no room to raise the level.
        Assert.Equal(LevelAction.NoHeadroom, LevelPlanner.Plan("a.mp3", -20, -1.2, Preset).Action);
        Assert.Equal(LevelAction.NotMeasured, LevelPlanner.Plan("a.wav", null, null, Preset).Action);
        Assert.Equal(LevelAction.NotMeasured, LevelPlanner.Plan("a.mp3", -20, null, Preset).Action);
        Assert.Equal(LevelAction.Unsupported, LevelPlanner.Plan("a.ogg", -20, -6, Preset).Action);
    }

    [Fact]
    public void TrimPlansLeaveASecondOfSilence()
    {
        // Leading 3500 ms and trailing 1200 ms are cut to 2510 and 210 ms, leaving 990 ms of
        // silence at each end.
        var cut = TrimPlanner.Plan("a.wav", 3500, 1200);
        Assert.Equal((TrimAction.Cut, 2510, 210), (cut.Action, cut.StartMs, cut.EndMs));
        // 900 and 1000 ms call for no cut.
        Assert.Equal(TrimAction.Even, TrimPlanner.Plan("a.mp3", 900, 1000).Action);
        Assert.Equal(TrimAction.NotMeasured, TrimPlanner.Plan("a.flac", 3000, null).Action);
        // The planner does not support Opus.
        Assert.Equal(TrimAction.Unsupported, TrimPlanner.Plan("a.opus", 3000, 3000).Action);
    }
}
