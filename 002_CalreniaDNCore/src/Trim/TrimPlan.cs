/*
 * Decides, for one file, whether and how much silence to cut from each end, returning a TrimPlan
 * with an action, the start and end cuts in milliseconds, and a Serbian message. Plan rejects
 * formats LevelPlanner doesn't accept as MP3 or exact, then requires both measurements, then
 * computes each end's cut on its own.
 */
using System.Globalization;

using Calrenia.DN.Core.Leveler;

namespace Calrenia.DN.Core.Trim;

public sealed record TrimPlan(TrimAction Action, int StartMs, int EndMs, string Reason)
{
    /// <summary>Seče se samo kad tišina preteče granicu — inače gubitak bez dobitka.</summary>
    public bool Changes => Action == TrimAction.Cut;
}

public static class TrimPlanner
{
    /// <summary>Muzike koja ostaje sa svake strane.</summary>
    public const int KeepMs = 1000;

    /// <summary>Rezerva preko izmerene tišine.</summary>
    private const int MarginMs = 10;

    private static readonly CultureInfo Sr = CultureInfo.GetCultureInfo("sr-Latn-RS");

    public static string Seconds(int ms) => (ms / 1000.0).ToString("0.0", Sr) + " s";

    public static TrimPlan Plan(string path, int? leadingMs, int? trailingMs)
    {
        if (!LevelPlanner.IsMp3(path) && !LevelPlanner.IsExact(path))
        {
            return new(TrimAction.Unsupported, 0, 0, "Seku se samo MP3, FLAC i WAV. Ostali formati ne mogu bez gubitka kvaliteta.");
        }

        // If either measurement is missing, the result is NotMeasured.
        if (leadingMs is not { } lead || trailingMs is not { } trail)
        {
            return new(TrimAction.NotMeasured, 0, 0, "Pesma nije izmerena. Klikni „Izmeri“.");
        }

        // Example: 3500 ms of leading silence cuts 3500 - 1000 + 10 = 2510 ms and leaves 990 ms,
        // while 1000 ms or less cuts nothing.
        int startCut = lead > KeepMs ? lead - KeepMs + MarginMs : 0;
        int endCut = trail > KeepMs ? trail - KeepMs + MarginMs : 0;

        if (startCut == 0 && endCut == 0)
        {
            return new(TrimAction.Even, 0, 0, $"Tišine ima {Seconds(lead)} na početku i {Seconds(trail)} na kraju, ništa se ne seče.");
        }

        return new(TrimAction.Cut, startCut, endCut,
            $"Tišine ima {Seconds(lead)} na početku i {Seconds(trail)} na kraju. Seče se {Seconds(startCut)} i {Seconds(endCut)}.");
    }
}
