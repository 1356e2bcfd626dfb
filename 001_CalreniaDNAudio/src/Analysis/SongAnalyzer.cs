/*
 * Decodes a whole song once and turns it into a Measurement. Each buffer of interleaved float
 * frames goes to the loudness, true-peak, level, spectrum and fingerprint meters. An inline
 * per-frame pass also tracks clipping runs, isolated clicks, zero-silence dropouts, per-channel
 * energy, stereo correlation and waveform tiles of about 10 ms. After the stream ends, dropout
 * ranges are stamped onto the tiles, the declared length is compared with the decoded frames, and
 * Reduce shrinks the tiles into byte columns. AnalyzeAndRate runs Analyze and then attaches the
 * QualityScore rating to a copy of the result.
 */
using Calrenia.DN.Audio.Dsp;
using Calrenia.DN.Core.Measure;

namespace Calrenia.DN.Audio.Analysis;

public static class SongAnalyzer
{
    /// <summary>
    /// Frames per read. The buffer holds this many frames times the channel count, and cancellation
    /// is checked once per buffer.
    /// </summary>
    const int BufferFrames = 1 << 14;

    /// <summary>
    /// The shortest zero-silence run that counts as a dropout; at 44100 Hz it needs 882 frames.
    /// </summary>
    internal static readonly TimeSpan DropoutMinimum = TimeSpan.FromMilliseconds(20);
    internal const float DropoutAfter = 0.0316f;      // −30 dBFS
    /// <summary>
    /// A frame whose largest absolute sample is below this counts as silent for dropout detection.
    /// </summary>
    const float Silence = 1e-5f;
    /// <summary>
    /// The middle of three samples must differ from the average of its two neighbours by more than
    /// this to count as a click.
    /// </summary>
    internal const float ClickJump = 0.4f;
    /// <summary>
    /// Both neighbour pairs must differ by less than this, so the spike stands alone in a calm
    /// signal.
    /// </summary>
    internal const float ClickSmooth = 0.05f;
    /// <summary>
    /// A peak at or above this in the first or last two tiles marks the song as cut, but only when
    /// that edge has under 5 ms of silence.
    /// </summary>
    internal const float CutLevel = 0.25f;

    // Formati bez gubitaka: kod njih se i manja razlika u dužini računa kao nedostatak.
    static readonly HashSet<string> LosslessExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".flac", ".wav", ".aif", ".aiff" };

    /// <summary>
    /// Throws AudioDecodeException when the reader reports no usable rate or channel count, or
    /// yields no frames. The extension, with its leading dot and matched ignoring case, selects the
    /// tighter missing-length tolerance and the lossless flag passed to the spectrum result.
    /// </summary>
    public static Measurement Analyze(
        IPcmReader reader, long songId, long size, long modified,
        CancellationToken cancellationToken = default, string? extension = null)
    {
        var rate = reader.SampleRate;
        var channels = reader.Channels;
        if (rate <= 0 || channels <= 0)
            throw new AudioDecodeException("Dekoder nije prijavio frekvenciju uzorkovanja ili broj kanala.");

        var loudness = new LoudnessMeter(rate, channels);
        var truePeak = new TruePeakMeter(rate, channels);
        var level = new LevelMeter(rate, channels);
        var spectrum = new SpectrumAnalyzer(rate, channels);
        var fingerprinter = new FingerprintBuilder(rate, channels);

        // Talas: maksimum po isečku od 1/100 s.
        var tile = Math.Max(1, rate / 100);
        // Holds one peak and one WaveMark set per tile, in order; both lists are always appended
        // together, so their lengths match.
        var peaks = new List<float>();
        var marks = new List<WaveMark>();

        // Holds energy sums for at most the first two channels, which are all that Rms and
        // correlation use; for a mono file the right-channel Rms repeats the left.
        var square = new double[Math.Min(channels, 2)];
        double dot = 0;
        // Tri zaredom puna uzorka na istom kanalu znače isečen talas.
        var full = new int[channels];
        // mark gathers WaveMark flags for the current tile and inTile counts its frames; frames
        // indexes the frame being processed and, after the loop, holds the total.
        float tilePeak = 0; WaveMark mark = 0; int inTile = 0; long frames = 0;

        // Gives the mean square in decibels; for example, a full-scale sine has mean square 0.5,
        // giving about −3.01 dB. Because it is called after the loop, frames is then the total. It
        // returns null for an untracked channel or zero energy, so it never takes the log of zero.
        double? Rms(int c) => c < square.Length && square[c] > 0
            ? 10 * Math.Log10(square[c] / frames) : null;

        // quietStart is the first frame of the current silent run. before and beforeAt hold the
        // peak and index of the last frame at or above DropoutAfter, where -1 means none yet.
        int quietFrames = 0; long quietStart = 0; float before = 0; long beforeAt = -1;
        var dropoutRanges = new List<(long Start, long End)>();

        // Tri poslednja uzorka po kanalu: usamljen skok između dva mirna suseda je klik.
        var ago = new float[channels]; var near = new float[channels]; var value = new float[channels];
        // clickUntil is the frame of the last click; starting it at -rate makes the first click
        // always count.
        int clicks = 0; long clickUntil = -rate;

        var buffer = new float[BufferFrames * channels];
        int read;
        while ((read = reader.Read(buffer)) > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Drops a trailing partial frame so every frame index stays in range; those samples
            // are not carried into the next read.
            var samples = buffer.AsSpan(0, read - read % channels);
            loudness.Process(samples);
            truePeak.Process(samples);
            level.Process(samples);
            spectrum.Process(samples);
            fingerprinter.Add(samples);

            for (int i = 0; i < samples.Length / channels; i++)
            {
                float framePeak = 0;
                for (int c = 0; c < channels; c++)
                {
                    float v = samples[i * channels + c];
                    float magnitude = Math.Abs(v);
                    if (magnitude > framePeak) framePeak = magnitude;
                    if (c < square.Length) square[c] += (double)v * v;

                    // A run of full-scale samples on one channel that reaches MinClipRun flags the
                    // tile as clipped; any smaller sample resets the run.
                    if (magnitude >= LevelMeter.FullScale)
                    {
                        if (++full[c] >= LevelMeter.MinClipRun) mark |= WaveMark.Clip;
                    }
                    else
                        full[c] = 0;

                    // ago, near and mid are this channel's three samples before v. Example: ago
                    // 0.0, near 0.01, mid 0.6 and v 0.02 give |0.6 − 0.015| = 0.585 > ClickJump,
                    // with both neighbour gaps 0.01 < ClickSmooth, so it is a click. A full-scale
                    // mid is left to clip detection, and frames ≥ 3 waits until the history holds
                    // real samples.
                    var mid = value[c];
                    if (frames >= 3 && Math.Abs(mid - (near[c] + v) / 2) > ClickJump
                        && Math.Abs(near[c] - v) < ClickSmooth && Math.Abs(ago[c] - near[c]) < ClickSmooth
                        && Math.Abs(mid) < LevelMeter.FullScale)
                    {
                        // A click within rate/20 frames (50 ms) of the previous one only extends
                        // that event, so the same spike seen on the second channel in the same
                        // frame is counted once.
                        if (frames - clickUntil > rate / 20) clicks++;
                        clickUntil = frames;
                        mark |= WaveMark.Click;
                    }
                    ago[c] = near[c]; near[c] = value[c]; value[c] = v;
                }
                // Correlation uses only the first two channels.
                if (channels >= 2) dot += (double)samples[i * channels] * samples[i * channels + 1];

                // Nulta digitalna tišina, a ne slab šum.
                if (framePeak < Silence)
                {
                    // quietFrames++ == 0 is true only on the first silent frame of a run.
                    if (quietFrames++ == 0) quietStart = frames;
                }
                else
                {
                    // A dropout is judged when sound returns. At 44100 Hz the run needs at least
                    // 882 frames, and the last loud frame must sit at most 2205 frames before the
                    // silence began. The recorded end is exclusive, and a silent run still open at
                    // the end of the file is never recorded.
                    if (quietFrames > 0 && quietFrames >= DropoutMinimum.TotalSeconds * rate
                        && before >= DropoutAfter && quietStart - beforeAt <= rate / 20)
                        dropoutRanges.Add((quietStart, frames));
                    quietFrames = 0;

                    // Non-silent frames quieter than DropoutAfter end a quiet run but don't move
                    // beforeAt, so the gap is still measured from the last loud frame.
                    if (framePeak >= DropoutAfter) { before = framePeak; beforeAt = frames; }
                }

                if (framePeak > tilePeak) tilePeak = framePeak;
                if (++inTile == tile)
                {
                    peaks.Add(tilePeak); marks.Add(mark);
                    tilePeak = 0; mark = 0; inTile = 0;
                }
                frames++;
            }
        }

        // Finishes the true-peak and level meters before any of their results are read below.
        truePeak.Finish();
        level.Finish();
        // Keeps the last, partial tile.
        if (inTile > 0) { peaks.Add(tilePeak); marks.Add(mark); }

        // Past this check frames is at least one, so peaks is never empty.
        if (frames == 0) throw new AudioDecodeException("Fajl ne sadrži nijedan dekodiran uzorak zvuka.");

        // Isečci talasa koje prekid pokriva dobijaju oznaku.
        foreach (var (start, end) in dropoutRanges)
            for (int t = (int)(start / tile); t <= (int)((end - 1) / tile) && t < marks.Count; t++)
                marks[t] |= WaveMark.Dropout;

        // Zaglavlje najavljuje više okvira nego što je dekodirano: nedostaje kraj.
        var lossless = extension is not null && LosslessExtensions.Contains(extension);
        // The tolerance is rate/100 frames (10 ms) for lossless extensions and rate/20 frames (50
        // ms) otherwise. For example, at 44100 Hz a shortfall of 44100 frames gives 1000 ms. A
        // missing declared length, a shortfall within tolerance, or more frames than declared all
        // give 0.
        var missingMs = reader.LengthFrames is { } declaredFrames
                       && declaredFrames - frames > (lossless ? rate / 100 : rate / 20)
            ? (int)Math.Round(1000.0 * (declaredFrames - frames) / rate) : 0;

        // Unknown and InsufficientData both fall to the default arm, and for BandwidthKind.Unknown
        // the frequency is reported as null.
        var bandwidth = spectrum.Result(lossless);
        // A limited band with a sharp edge counts as SharpCut, a gradual one as Gradual.
        var bandwidthKind = bandwidth.Status switch
        {
            AudioBandwidthStatus.Normal => BandwidthKind.Full,
            AudioBandwidthStatus.LossySuspect => BandwidthKind.LossySuspect,
            AudioBandwidthStatus.Limited => bandwidth.Sharp ? BandwidthKind.SharpCut : BandwidthKind.Gradual,
            _ => BandwidthKind.Unknown,
        };

        var integrated = loudness.Integrated().Lufs;
        var lra = loudness.LoudnessRange().Lu;
        // Divides dot by the square root of both energies, which bounds the result to −1..1:
        // identical channels give 1, and one inverted channel gives −1. Means aren't subtracted,
        // so a DC offset shifts the result. It is null for mono or when either channel is silent,
        // which avoids a zero divisor.
        double? correlation = channels >= 2 && square[0] > 0 && square[1] > 0
            ? dot / Math.Sqrt(square[0] * square[1]) : null;

        // Glasan početak ili kraj bez tišine znači odsečenu pesmu.
        float head = peaks.Take(2).DefaultIfEmpty(0).Max(), tail = peaks.TakeLast(2).DefaultIfEmpty(0).Max();

        // A null silence result makes CutStart or CutEnd false and LeadingMs or TrailingMs 0.
        var silenceStart = level.LeadingSilence(rate); var silenceEnd = level.TrailingSilence(rate);
        var noise = level.NoiseFloorDbfs(rate);
        var (heights, waveMarks) = Reduce(peaks, marks);

        // Duration is the decoded frames converted to rounded milliseconds. The reported true peak
        // is never below the sample peak because the larger of the two is taken.
        return new Measurement(
            songId, size, modified, Measurement.CurrentVersion,
            (int)Math.Round(1000.0 * frames / rate), rate, channels,
            integrated, lra, LinearToDecibels(Math.Max(truePeak.Peak, level.SamplePeak)),
            LinearToDecibels(level.SamplePeak), loudness.MaxMomentary(), level.ClipEvents, level.ClippedSamples, dropoutRanges.Count,
            Rms(0), channels > 1 ? Rms(1) : Rms(0), heights, waveMarks, null)
        {
            // Silence durations are truncated to whole milliseconds, and a non-finite noise floor
            // becomes null.
            BandwidthHz = bandwidthKind != BandwidthKind.Unknown ? bandwidth.FrequencyHz : null,
            Bandwidth = bandwidthKind,
            LeadingMs = (int?)silenceStart?.TotalMilliseconds ?? 0,
            TrailingMs = (int?)silenceEnd?.TotalMilliseconds ?? 0,
            NoiseFloorDbfs = noise is { } n && double.IsFinite(n) ? n : null,
            DcOffsetPercent = level.DcOffsetPercent(),
            Correlation = correlation,
            Clicks = clicks,
            CutStart = head >= CutLevel && silenceStart is { TotalMilliseconds: < 5 },
            CutEnd = tail >= CutLevel && silenceEnd is { TotalMilliseconds: < 5 },
            MissingMs = missingMs,
            Fingerprint = fingerprinter.Finish(TimeSpan.FromSeconds((double)frames / rate)).Serialize(),
        };
    }

    /// <summary>
    /// For example, 0.5 gives about −6.02 dB; zero or a negative value gives null rather than
    /// negative infinity.
    /// </summary>
    internal static double? LinearToDecibels(double linear) => linear <= 0 ? null : 20 * Math.Log10(linear);

    /// <summary>
    /// The extension is required here and goes to both the analysis and the rating. The score and
    /// problems are added through a with-expression copy, and the rest of the measurement stays as
    /// analyzed.
    /// </summary>
    public static Measurement AnalyzeAndRate(
        IPcmReader reader, long songId, long size, long modified, string extension,
        int? bitrateKbps, CancellationToken cancellationToken = default)
    {
        var measurement = Analyze(reader, songId, size, modified, cancellationToken, extension);
        var (score, notes) = QualityScore.Rate(measurement, extension, bitrateKbps);
        return measurement with { Score = score, Problems = QualityScore.Problems(notes) };
    }

    // Talas se svodi na najviše 800 stubaca; svaki nosi maksimum i sve oznake svojih isečaka.
    internal static (byte[] Heights, byte[] Marks) Reduce(List<float> peaks, List<WaveMark> marks)
    {
        // Fewer tiles than Points gives one column per tile; an empty list gives empty arrays.
        var columns = Math.Min(Measurement.Points, peaks.Count);
        var heights = new byte[columns]; var columnMarks = new byte[columns];
        for (int i = 0; i < columns; i++)
        {
            // Column i covers tiles [a, b), and the long multiplication keeps the product from
            // overflowing int. For example, with 1000 tiles in 800 columns, column 0 covers only
            // tile 0 and column 3 covers tiles 3 and 4. Math.Max guarantees each column at least
            // one tile.
            int a = (int)((long)i * peaks.Count / columns), b = (int)((long)(i + 1) * peaks.Count / columns);
            float highest = 0; WaveMark mark = 0;
            for (int t = a; t < Math.Max(b, a + 1); t++) { highest = Math.Max(highest, peaks[t]); mark |= marks[t]; }
            // Peaks above 1 are capped first. For example, 0.5 gives 127.5, which Math.Round's
            // default round-to-even turns into 128.
            heights[i] = (byte)Math.Clamp(Math.Round(Math.Min(1f, highest) * 255), 0, 255);
            columnMarks[i] = (byte)mark;
        }
        return (heights, columnMarks);
    }
}
