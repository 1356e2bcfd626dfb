using System;
using System.Globalization;
using System.IO;

namespace Calrenia.DN.Core.Leveler;

/// <summary>
/// Pretvara izmerenu jačinu jedne pesme u plan. Ovde nema ni diska ni analize — sve je određeno već
/// izmerenim podacima i zadatim profilom. MP3 se menja u koracima od oko 1,5 dB; FLAC i WAV tačno
/// koliko treba. Ostali formati se ne diraju.
/// </summary>
public static class LevelPlanner
{
    /// <summary>Širina jednog koraka <c>mp3gain</c>-a u decibelima: `20 * log10(2^(1/4))`.</summary>
    public const double StepDb = 1.505149978319906;

    /// <summary>Razlika od cilja ispod koje se FLAC ili WAV smatra već ujednačenim.</summary>
    public const double ExactTolerance = 0.1;

    private static readonly CultureInfo Sr = CultureInfo.GetCultureInfo("sr-Latn-RS");
    private const double Epsilon = 1e-9;                 // zaštita od greške zaokruživanja na samoj granici koraka

    /// <summary>Da li je fajl MP3.</summary>
    public static bool IsMp3(string path) => Path.GetExtension(path).Equals(".mp3", StringComparison.OrdinalIgnoreCase);

    /// <summary>Da li se fajl (FLAC ili WAV) menja tačno za traženu razliku, bez koraka.</summary>
    public static bool IsExact(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".flac" or ".wav";
    }

    /// <summary>
    /// Šta bi trebalo uraditi sa fajlom. <c>null</c> znači da jačina još nije izmerena — ishodište
    /// <see cref="LevelAction.NotMeasured"/>.
    /// </summary>
    public static LevelPlan Plan(string path, double? lufs, double? truePeak, LevelPreset preset)
    {
        // Formats other than MP3, FLAC and WAV are rejected before the loudness is even looked at,
        // so they report Unsupported even when unmeasured.
        if (!IsMp3(path) && !IsExact(path))
        {
            var name = Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
            return Build(LevelAction.Unsupported, $"{name} ne može da se menja bez gubitka kvaliteta (samo ponovnim kodiranjem) — ne dira se.", lufs, truePeak);
        }

        // NaN or infinity counts as not measured, so no gain is ever derived from a non-finite
        // loudness.
        if (lufs is null || !double.IsFinite((double)lufs))
            return Build(LevelAction.NotMeasured, "Nije izmerena — klikni „Izmeri“.", lufs, truePeak);

        var need = preset.TargetLufs - (double)lufs;             // + tiše nego što treba → traži pojačanje

        if (IsMp3(path))
        {
            // MP3 gain is whole steps only: with a target of -14 and -18.2 LUFS, need is 4.2 dB,
            // 4.2 / 1.505 ≈ 2.79, which rounds to 3 steps, or 4.52 dB.
            var requested = (int)Math.Round(need / StepDb, MidpointRounding.AwayFromZero);
            if (requested == 0)
                return Build(LevelAction.AlreadyEven, $"Jačina je u redu: {Db((double)lufs)} LUFS (MP3 se menja u koracima od 1,5 dB).", lufs, truePeak);
            if (requested > 0)
            {
                // Only a boost needs the peak; cutting an MP3 goes ahead even without a measured
                // peak.
                if (truePeak is not { } peak)
                    return Build(LevelAction.NotMeasured, "Vrh nije izmeren — pojačanje ne bi bilo bezbedno.", lufs, truePeak);
                // svaki korak diže i vrh — dozvoljeno je onoliko koraka koliko vrh podnosi
                var limit = (int)Math.Floor((preset.MaxPeakDbtp - peak) / StepDb + Epsilon);
                if (limit <= 0)
                    return Build(LevelAction.NoHeadroom, $"Tiša je od cilja, ali vrh je već {Db(peak)} dBTP — pojačanje bi prešlo {Db(preset.MaxPeakDbtp)} dBTP, ostaje kakva je.", lufs, truePeak);
                // The step limit only caps boosts; a negative step count falls through to Change
                // unchanged.
                if (requested > limit)
                    return Build(LevelAction.Limited, $"Pojačano manje, da vrh ne pređe {Db(preset.MaxPeakDbtp)} dBTP: {Db((double)lufs)} → {Db((double)lufs + limit * StepDb)} LUFS.", lufs, truePeak, limit * StepDb, limit);
            }
            // GainDb is always a whole multiple of StepDb here, so the predicted loudness can
            // differ from the target by up to half a step.
            return Build(LevelAction.Change, Changed((double)lufs, requested * StepDb), lufs, truePeak, requested * StepDb, requested);
        }

        // FLAC/WAV: menja se tačno za razliku do cilja, u jednom koraku
        if (Math.Abs(need) < ExactTolerance)
            return Build(LevelAction.AlreadyEven, $"Jačina je u redu: {Db((double)lufs)} LUFS.", lufs, truePeak);              // a ne promeni se nijedan bajt
        // Cuts for FLAC/WAV skip the peak check entirely, since lowering gain only lowers the
        // peak.
        if (need > 0)                                       // pojačanje — treba znati vrh
        {
            if (truePeak is not { } peak)
                return Build(LevelAction.NotMeasured, "Vrh nije izmeren — pojačanje ne bi bilo bezbedno.", lufs, truePeak);
            var headroom = preset.MaxPeakDbtp - peak;
            if (peak + need > preset.MaxPeakDbtp)
            {
                // A boost smaller than ExactTolerance is not worth doing: with a peak of -1.05 and
                // a maximum of -1.0, the 0.05 dB headroom yields NoHeadroom and not Limited.
                if (headroom >= ExactTolerance)
                    return Build(LevelAction.Limited, $"Pojačano manje, da vrh ne pređe {Db(preset.MaxPeakDbtp)} dBTP: {Db((double)lufs)} → {Db((double)lufs + headroom)} LUFS.", lufs, truePeak, headroom);
                return Build(LevelAction.NoHeadroom, $"Tiša je od cilja, ali vrh je već {Db(peak)} dBTP — pojačanje bi prešlo {Db(preset.MaxPeakDbtp)} dBTP, ostaje kakva je.", lufs, truePeak);
            }
        }
        return Build(LevelAction.Change, Changed((double)lufs, need), lufs, truePeak, need);
    }

    private static string Changed(double level, double gain) => gain < 0
        ? $"Preglasna: {Db(level)} → {Db(level + gain)} LUFS (stišano za {Math.Abs(gain).ToString("0.0", Sr)} dB)."
        : $"Pretiha: {Db(level)} → {Db(level + gain)} LUFS (pojačano za {gain.ToString("0.0", Sr)} dB).";

    /// <summary>
    /// Predicted loudness and peak both shift by the same gain; with no gain, as for refusals, they
    /// equal the measured values.
    /// </summary>
    private static LevelPlan Build(LevelAction action, string reason, double? lufs, double? truePeak, double gain = 0, int steps = 0)
        => new(action, gain, steps, lufs is { } level ? level + gain : null, truePeak is { } peak ? peak + gain : null, reason);

    /// <summary>Decibeli onako kako ih ovde pišu: jedna decimala, srpska zapeta — i pravi znak minus, ne crtica.</summary>
    public static string Db(double value) => value.ToString("0.0", Sr).Replace('-', '−');
    /// <summary>
    /// The 0.0001 threshold keeps values that display as 0.0 from getting a plus sign.
    /// </summary>
    public static string Change(double value) => (value > 0.0001 ? "+" : "") + Db(value);
}
