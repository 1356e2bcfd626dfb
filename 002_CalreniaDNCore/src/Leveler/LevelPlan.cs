using System;

namespace Calrenia.DN.Core.Leveler;

/// <param name="AfterLufs">Predviđena jačina posle izmene.</param>
/// <param name="AfterPeakDbtp">Predviđeni vrh posle izmene.</param>
public sealed record LevelPlan(
    LevelAction Action,
    double GainDb,
    int Steps,
    double? AfterLufs,
    double? AfterPeakDbtp,
    string Reason)
{
    /// <summary>Da li plan menja nešto (pojačava, stišava ili vraća original) — ostala ishodišta objašnjavaju zašto neće.</summary>
    public bool Changes => Action is LevelAction.Change or LevelAction.Restore;
}
