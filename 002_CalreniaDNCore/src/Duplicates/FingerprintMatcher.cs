using System.Globalization;
using System.Numerics;

namespace Calrenia.DN.Core.Duplicates;

/// <summary>
/// Decides whether two recordings are the same performance. Compares the
/// filtered, bit-quantized Chromaprint codes frame by frame at shifts spanning a
/// whole song, then classifies the result by how much of the comparison agrees.
///
/// Full-length comparison is the key point: the shorter song is compared as a
/// whole against the longer one — fade endings, fingerprinted silence and all —
/// rather than cut to a few segments. That makes it tolerant of the
/// fades, trailing/leading content and short additions found across duplicates
/// while still never mistaking different songs for one another.
/// </summary>
public static class FingerprintMatcher
{
    /// <summary>Rules revision, stored with every result; lets later strengthened rules re-judge old decodes.</summary>
    public const int RulesVersion = 2;

    /// <summary>Normalized Hamming distance at or below which codes agree.</summary>
    public const double SameMaxBer = 0.20;

    /// <summary>Slightly looser distance for a probable match — still evidence-based, never a guess.</summary>
    public const double ProbableMaxBer = 0.28;

    /// <summary>Distance at or below which a 10 s window counts as matching.</summary>
    public const double SegmentMaxBer = 0.20;

    public const double SameMinCoverage = 0.80;
    public const double ProbableMinCoverage = 0.80;

    /// <summary>No stretch of the compared song may be clearly different — that separates a same song with a few noisy frames from a different song that merely starts alike.</summary>
    public const double SameMaxWindowBer = 0.33;
    public const double ProbableMaxWindowBer = 0.40;

    /// <summary>At the winning offset, the best alignment shift must stay nearly constant through the song — a fixed offset, as between versions of one recording.</summary>
    public const double MinOffsetStability = 0.85;

    /// <summary>Most seconds of sound one recording may have beyond the aligned part for the pair to count as the same recording.</summary>
    public const double MaxExtraSoundSeconds = 12;

    /// <summary>Shifts are limited to ±20 s: enough for leading or trailing material present in only one duplicate.</summary>
    private static readonly int MaxShift = (int)(20 * AudioFingerprint.FramesPerSecond);

    private const int MinFrames = 100;

    /// <summary>Chromaprint yields 215 codes per 10 seconds — the unit of the montage check.</summary>
    private const int SegmentFrames = 215;

    /// <summary>
    /// The fixed culture formats the report's numbers and percentages the same way on every
    /// machine.
    /// </summary>
    private static readonly CultureInfo Serbian = CultureInfo.GetCultureInfo("sr-Latn-RS");

    public static FingerprintMatch Compare(AudioFingerprint a, AudioFingerprint b)
    {
        // Both recordings need at least 100 non-silent frames. Otherwise no alignment is attempted
        // and no distance is reported.
        if (a.NonSilent < MinFrames || b.NonSilent < MinFrames)
            return new FingerprintMatch(RecordingRelation.Insufficient, null, 0, 0, "Premalo zvuka za poređenje (manje od 5 s iznad tišine).");

        int shortFrames = Math.Min(a.NonSilent, b.NonSilent);

        // 1. Is one song the other? Compare the shorter as a whole against the
        //    longer in one uninterrupted alignment over shifts of up to ±20 s.
        //    The whole-song mean distance is the primary criterion; the worst
        //    stretch and the offset stability are bounded too, so a different
        //    song that merely resembles the beginning is never called the same.
        var direct = AlignAround(a, b, -MaxShift, MaxShift);
        if (direct is { } winner)
        {
            // The alignment has already re-scored its coarse winners with the
            // full stride-1 comparison, so the winner is judged as it stands.
            // Coverage is measured against the shorter song's non-silent frames, not its total
            // length, so silence does not lower it.
            double coverage = (double)winner.Count / shortFrames;
            double winnerWorst = WorstWindow(a, b, winner.Offset);
            double winnerStable = OffsetStability(a, b, winner.Offset);
            // This check comes before the probable one and uses stricter limits for distance and
            // worst window. Coverage and stability limits are the same for both.
            if (winner.Ber <= SameMaxBer && coverage >= SameMinCoverage && winnerWorst <= SameMaxWindowBer && winnerStable >= MinOffsetStability)
                return Same(winner, coverage, a, b);
            if (winner.Ber <= ProbableMaxBer && coverage >= ProbableMinCoverage && winnerWorst <= ProbableMaxWindowBer && winnerStable >= MinOffsetStability)
                return new FingerprintMatch(RecordingRelation.ProbablySame, winner.Ber, winner.Offset, coverage,
                    string.Create(Serbian, $"Zvuk je vrlo sličan (podudarnost {Percent(winner.Ber)}), ali ne dovoljno za sigurnu odluku — moguća jaka obrada, šum ili drugi master. Preslušaj."));
        }

        // 2. Not one song over another: how many 10 s windows of the shorter
        //    song find a match somewhere in the longer one?
        var (big, small, smallIsB) = a.Frames > b.Frames ? (a, b, true) : (b, a, false);
        var windows = Segments(small, big);
        // This is zero when the shorter song is under 215 frames long or every window is below 70%
        // sound.
        if (windows.Checked == 0)
            return new FingerprintMatch(RecordingRelation.Insufficient, direct?.Ber, direct?.Offset ?? 0, 0, "Premalo zvuka za poređenje po delovima.");

        int agreeing = windows.Matches.Count;
        double share = (double)agreeing / windows.Checked;

        // 3. Local-offset matching is a suspicion generator. A second song-length
        //    pass around the median window offset may upgrade it only when it
        //    passes the same whole-song checks; otherwise the windows decide below.
        if (share >= SameMinCoverage && windows.Matches.Count > 0)
        {
            // This takes the median window offset (the upper one for an even count), so a few
            // windows matched elsewhere, as in a montage, don't shift the centre.
            int offset = windows.Matches.Select(m => m.Offset).Order().ElementAt(windows.Matches.Count / 2);
            // Window offsets run from small to big. When small is b, the sign is flipped to
            // express a shift of b relative to a, as AlignAround expects.
            int songOffset = smallIsB ? -offset : offset;
            // A narrow ±30-frame search around the window consensus is enough, because the windows
            // have already located the shift.
            var confirmed = AlignAround(a, b, songOffset - 30, songOffset + 30);
            if (confirmed is not null)
            {
                double coverage = (double)confirmed.Count / shortFrames;
                if (confirmed.Ber <= SameMaxBer && coverage >= SameMinCoverage
                    && WorstWindow(a, b, confirmed.Offset) <= SameMaxWindowBer
                    && OffsetStability(a, b, confirmed.Offset) >= MinOffsetStability)
                    return Same(confirmed, coverage, a, b);
            }
        }

        // The share limits form a cascade (0.5, then 0.20), and anything lower is judged a
        // different recording.
        if (share >= 0.5)
        {
            // Enough windows agree: the same performance, repackaged — shortened,
            // extended or montaged. Matches at different offsets are noted.
            int distinctOffsets = windows.Matches.Select(m => m.Offset).Distinct().Count();
            // The reported distance and offset come from the single best-matching window, not from
            // a whole-song alignment.
            var best = windows.Matches.MinBy(m => m.Ber)!;
            // Here a length difference is mentioned only above 3 s. The same-recording evidence
            // text uses 2 s.
            double gap = Math.Abs(a.DecodedDuration.TotalSeconds - b.DecodedDuration.TotalSeconds);
            string length = gap > 3 ? string.Create(Serbian, $", trajanje se razlikuje za {gap:0} s") : string.Empty;
            return new FingerprintMatch(
                RecordingRelation.SameMasterDuplicateMontage,
                best.Ber,
                smallIsB ? -best.Offset : best.Offset,
                share,
                string.Create(Serbian,
                    $"Delimično isti snimak: {agreeing} od {windows.Checked} delova od " +
                    $"10 s se poklapa{length}{(distinctOffsets > 1 ? ", na različitim mestima" : string.Empty)} — " +
                    $"verovatno skraćena, produžena ili montirana verzija."));
        }
        if (share >= 0.20)
            return new FingerprintMatch(RecordingRelation.Unknown, direct?.Ber, direct?.Offset ?? 0, share,
                string.Create(Serbian, $"Poklapa se samo {agreeing} od {windows.Checked} delova — nedovoljno za odluku (možda deo pesme, miks ili druga obrada)."));
        return new FingerprintMatch(RecordingRelation.DifferentRecording, direct?.Ber, direct?.Offset ?? 0, share,
            string.Create(Serbian, $"Zvuk se ne poklapa (podudarnost {Percent(direct?.Ber ?? 0.5)}) — drugi snimak (drugo izvođenje, uživo ili druga pesma)."));
    }

    /// <summary>Secondary measurements behind one comparison — the calibration report shows them so a threshold move can be checked against real duplicates instead of assumed safe.</summary>
    internal static (double? Ber, double Share, double Window, double OffsetStability, int Offset) Diagnose(AudioFingerprint a, AudioFingerprint b)
    {
        // This is the same full-range alignment as step 1 of Compare, so the report shows the
        // values the first classification saw.
        var direct = AlignAround(a, b, -MaxShift, MaxShift);
        if (direct is null)
            return (null, 0, 1, 0, 0);
        int shortFrames = Math.Min(a.NonSilent, b.NonSilent);
        return (direct.Ber, (double)direct.Count / shortFrames, WorstWindow(a, b, direct.Offset), OffsetStability(a, b, direct.Offset), direct.Offset);
    }

    /// <summary>Culture-independent Serbian percentage — report and saved evidence must not depend on the machine's locale.</summary>
    private static string Percent(double ber)
        => (Math.Clamp(1 - ber, 0, 1)).ToString("P0", Serbian);

    /// <summary>A whole-song match with meaningful sound present in only one recording isn't "the same but shorter" — such a pair is left to the reviewer.</summary>
    private static FingerprintMatch Same(Alignment alignment, double coverage, AudioFingerprint a, AudioFingerprint b)
    {
        // Extra sound is the longer song's non-silent frames that the alignment left uncompared.
        // For example, 1000 non-silent frames with 600 compared gives 400 frames, or about 18.6 s
        // at 21.5 frames per second, which exceeds the 12 s limit.
        double extraSeconds = (Math.Max(a.NonSilent, b.NonSilent) - alignment.Count) / AudioFingerprint.FramesPerSecond;
        if (extraSeconds > MaxExtraSoundSeconds)
            return new FingerprintMatch(RecordingRelation.ProbablySame, alignment.Ber, alignment.Offset, coverage,
                string.Create(Serbian, $"Isti zvuk gde se preklapaju (podudarnost {Percent(alignment.Ber)}), ali jedna verzija ima oko {extraSeconds:0} s zvuka više — možda produžena ili mnogo kraća verzija (ili je drugoj odsečen deo). Preslušaj i potvrdi."));
        return new FingerprintMatch(RecordingRelation.SameRecording, alignment.Ber, alignment.Offset, coverage, SameEvidence(alignment.Ber, coverage, a, b));
    }

    /// <summary>Evidence text for a same-recording result, noting a length difference of more than 2 s.</summary>
    private static string SameEvidence(double ber, double coverage, AudioFingerprint a, AudioFingerprint b)
    {
        double gap = Math.Abs(a.DecodedDuration.TotalSeconds - b.DecodedDuration.TotalSeconds);
        string length = gap > 2 ? string.Create(Serbian, $"; dužine se razlikuju za {gap:0.0} s (tišina, fade ili odsečen deo)") : string.Empty;
        return string.Create(Serbian, $"Isti zvuk kroz celu pesmu (podudarnost {Percent(ber)}, upoređeno {coverage:P0} kraće verzije){length}.");
    }

    /// <summary>
    /// Sliding alignment over a range of whole-song shifts. Returns the shift
    /// with the lowest distance among those that overlap at least half of the
    /// shorter song's sound, so a lucky short run of agreement cannot win.
    /// Thresholds are not applied here; the caller classifies the result.
    /// </summary>
    private static Alignment? AlignAround(AudioFingerprint a, AudioFingerprint b, int from, int to)
    {
        // Cheap first pass on every 4th frame finds a shortlist of plausible
        // shifts; only those get the exhaustive check.
        int minCount = Math.Max(MinFrames, Math.Min(a.NonSilent, b.NonSilent) / 2);
        var shortlist = new List<(int Offset, double Ber)>();
        for (int offset = from; offset <= to; offset++)
        {
            var coarse = Ber(a, b, offset, stride: 4);
            // Stride 4 samples about a quarter of the frames, so the sampled count is scaled by 4
            // and allowed 10% slack; a shift near the overlap limit is not dropped just because
            // sampling undercounted it.
            if (coarse is { Count: var c } && c * 4 >= minCount * 0.90)
                shortlist.Add((offset, coarse.Value.Ber));
        }
        Alignment? best = null;
        // Only the three lowest coarse distances are refined, each across ±3 neighbouring shifts,
        // so at most 21 full comparisons follow the coarse sweep.
        foreach (var (offset, _) in shortlist.OrderBy(c => c.Ber).Take(3))
            for (int o = Math.Max(from, offset - 3); o <= Math.Min(to, offset + 3); o++)
            {
                var exact = Ber(a, b, o, stride: 1);
                // The full pass enforces the real overlap minimum, so a shift admitted by the
                // slack above can still be rejected here.
                if (exact is { Count: var n } && n >= minCount)
                    if (best is null || exact.Value.Ber < best.Ber)
                        best = new Alignment(o, exact.Value.Ber, n);
            }
        return best;
    }

    private static (double Ber, int Count)? Ber(AudioFingerprint a, AudioFingerprint b, int offset, int stride)
    {
        int from = Math.Max(0, -offset);
        // These bounds keep j = i + offset inside b. For a negative offset the scan starts late in
        // a, and it ends where either song runs out.
        int to = Math.Min(a.Frames, b.Frames - offset);
        long hamming = 0;
        int count = 0;
        uint[] x = a.Codes, y = b.Codes;
        bool[] sx = a.Silent, sy = b.Silent;
        for (int i = from; i < to; i += stride)
        {
            int j = i + offset;
            if (sx[i] || sy[j])
                continue;
            hamming += BitOperations.PopCount(x[i] ^ y[j]);
            count++;
        }
        // Each code holds 32 bits, so the distance is differing bits over compared bits. For
        // example, 640 differing bits across 100 frames gives 640 / 3200 = 0.20. Null means no
        // frame pair had sound on both sides.
        return count == 0 ? null : (hamming / (32.0 * count), count);
    }

    /// <summary>Fraction of per-window offset estimates (about 5 s each) that hold the winning shift — a fixed offset between two versions stays put, mismatched content wanders.</summary>
    private static double OffsetStability(AudioFingerprint a, AudioFingerprint b, int offset)
    {
        // The 12-frame margins keep i + offset + shift inside both arrays for every shift in the
        // ±12 search below.
        int first = Math.Max(0, -offset) + 12, last = Math.Min(a.Frames, b.Frames - offset) - 12;
        int estimated = 0, stable = 0;
        for (int start = first; start + SegmentFrames / 2 <= last; start += SegmentFrames / 2)
        {
            (int Shift, double Ber) best = (0, 1);
            int usefulFrames = 0;
            for (int shift = -12; shift <= 12; shift++)
            {
                long hamming = 0;
                int count = 0;
                for (int i = start; i < start + SegmentFrames / 2; i++)
                {
                    int j = i + offset + shift;
                    if (a.Silent[i] || b.Silent[j])
                        continue;
                    hamming += BitOperations.PopCount(a.Codes[i] ^ b.Codes[j]);
                    count++;
                }
                usefulFrames = Math.Max(usefulFrames, count);
                if (count > 0 && hamming / (32.0 * count) < best.Ber)
                    best = (shift, hamming / (32.0 * count));
            }
            // A half-window with fewer than 53 compared frames at every shift gives no reliable
            // estimate, so it is left out of both counts.
            if (usefulFrames < SegmentFrames / 4)
                continue;
            estimated++;
            // A local best shift within ±2 frames counts as holding the winning offset, which
            // absorbs small jitter in the codes.
            stable += Math.Abs(best.Shift) <= 2 ? 1 : 0;
        }
        // With no usable estimate the stability is 0, so the pair always fails the
        // MinOffsetStability check.
        return estimated == 0 ? 0 : (double)stable / estimated;
    }

    /// <summary>Worst 10 s window distance anywhere in the song at the given shift — a different song that starts like another must not be declared the same. Windows with too little sound are skipped.</summary>
    private static double WorstWindow(AudioFingerprint a, AudioFingerprint b, int offset)
    {
        int from = Math.Max(0, -offset);
        int to = Math.Min(a.Frames, b.Frames - offset);
        // Starting at 0 means that if no window has enough sound, the result is 0 and the
        // worst-window check passes. The other criteria must reject such a pair.
        double worst = 0;
        // A trailing window is scored when at least half of it remains. Its inner loop stops at
        // the overlap end, and the 71-frame minimum below still applies.
        for (int start = from; start + SegmentFrames / 2 <= to; start += SegmentFrames)
        {
            long hamming = 0;
            int count = 0;
            for (int i = start; i < Math.Min(to, start + SegmentFrames); i++)
            {
                if (a.Silent[i] || b.Silent[i + offset])
                    continue;
                hamming += BitOperations.PopCount(a.Codes[i] ^ b.Codes[i + offset]);
                count++;
            }
            if (count >= SegmentFrames / 3)
                worst = Math.Max(worst, hamming / (32.0 * count));
        }
        return worst;
    }

    private sealed record Alignment(int Offset, double Ber, int Count);

    /// <summary>Splits the shorter song into 10 s windows and finds each one's best position inside the longer song; windows at or below the segment distance limit count as matches, with their offsets.</summary>
    private static (int Checked, List<SegmentMatch> Matches) Segments(AudioFingerprint small, AudioFingerprint large)
    {
        int checkedSegments = 0;
        var matches = new List<SegmentMatch>();
        for (int start = 0; start + SegmentFrames <= small.Frames; start += SegmentFrames)
        {
            int usable = 0;
            for (int i = start; i < start + SegmentFrames; i++)
                usable += !small.Silent[i] ? 1 : 0;
            // At least 151 of the 215 frames must have sound, or the window is not checked and
            // does not count toward Checked.
            if (usable < SegmentFrames * 0.7)
                continue;
            checkedSegments++;

            (int Shift, double Ber) coarse = (-1, 1);
            // The coarse search steps through positions two at a time and samples every second
            // frame, which is about a quarter of the cost of a full search.
            for (int shift = 0; shift + SegmentFrames <= large.Frames; shift += 2)
                if (SegmentBer(small, start, large, shift, 2) is { } c && c < coarse.Ber)
                    coarse = (shift, c);
            // If no position had enough shared sound, the window still counts as checked but
            // cannot match, which lowers the share.
            if (coarse.Shift < 0)
                continue;

            (int Shift, double Ber) exact = (coarse.Shift, 1);
            // Refinement covers ±2 positions, which is exactly the gap left by the step-2 coarse
            // search, and stays within the big song's valid window starts.
            for (int shift = Math.Max(0, coarse.Shift - 2); shift <= Math.Min(large.Frames - SegmentFrames, coarse.Shift + 2); shift++)
                if (SegmentBer(small, start, large, shift, 1) is { } e && e < exact.Ber)
                    exact = (shift, e);

            if (exact.Ber <= SegmentMaxBer)
                matches.Add(new SegmentMatch(exact.Shift - start, exact.Ber));
        }
        return (checkedSegments, matches);
    }

    private sealed record SegmentMatch(int Offset, double Ber);

    private static double? SegmentBer(AudioFingerprint small, int start, AudioFingerprint large, int position, int stride)
    {
        long hamming = 0;
        int count = 0;
        for (int i = 0; i < SegmentFrames; i += stride)
        {
            if (small.Silent[start + i] || large.Silent[position + i])
                continue;
            hamming += BitOperations.PopCount(small.Codes[start + i] ^ large.Codes[position + i]);
            count++;
        }
        // At least half the sampled frames must have sound on both sides: 107 at stride 1, 53 at
        // stride 2. Otherwise the position is not scored at all.
        return count < SegmentFrames / (2 * stride) ? null : hamming / (32.0 * count);
    }
}
