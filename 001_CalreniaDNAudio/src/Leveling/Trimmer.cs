using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Calrenia.DN.Audio.Analysis;
using Calrenia.DN.Core.Common;
using Calrenia.DN.Core.Leveler;
using Calrenia.DN.Core.Measure;
using Calrenia.DN.Core.Trim;

namespace Calrenia.DN.Audio.Leveling;

    /// <summary>Jedna pesma za sečenje: gde je, kakva je bila pri merenju i koliko se seče na početku i na kraju.</summary>
    public sealed record TrimWork(long SongId, string Path, long Size, long Modified, int? Bitrate, int StartMs, int EndMs);

    /// <summary>Šta je gotovo sa pesmom koja je upravo bila na redu.</summary>
    public sealed record TrimProgress(int Done, int Total, long SongId, int LeadingMs, int TrailingMs, string? Problem);

    /// <summary>
    /// Seče izabrane pesme na početku i/ili na kraju. Svaki fajl prolazi isti put kao pri obradi: pravi se nova verzija u
    /// privremenom fajlu, proveri se da ostatak zvuči isto a da je odsečeni deo tišina, izmeri se i tek onda postaje umesto
    /// originala. Ako postoji rezervna kopija originala, i ona se seče isto, pa vraćanje na original i dalje radi.
    /// </summary>
    public sealed class Trimmer
    {
        private readonly LevelStore levels;
        private readonly MeasureStore measures;
        private readonly Core.Library.LibraryStore library;

        /// <summary>Koliko se zvuk nove verzije sme razlikovati od originala a da se smatra istim.</summary>
        private const float SameSound = .003f;

        /// <summary>Jačina (dBFS, pre pojačanja) ispod koje se odsečeni deo smatra tišinom.</summary>
        private const double SilenceDbfs = -57;

        private readonly ManualResetEventSlim _running = new(initialState: true);

        public Trimmer(LevelStore levels, MeasureStore measures, Core.Library.LibraryStore library)
        {
            this.levels = levels;
            this.measures = measures;
            this.library = library;
        }

        public bool Paused => !_running.IsSet;
        public void Pause() => _running.Reset();
        public void Resume() => _running.Set();

        public async Task<LevelOutcome> ApplyAsync(IReadOnlyList<TrimWork> work, IProgress<TrimProgress>? progress,
            CancellationToken cancellationToken, Action<string>? before = null, int parallel = 2)
        {
            // Kao i obrada: novo sečenje uvek kreće nezaustavljeno, i ako je prethodno ostalo pauzirano.
            _running.Set();

            var done = 0;
            var finished = 0;
            var problems = new List<string>();
            var gate = new object();

            // Each song waits here while the work is paused. Cancellation during the wait throws
            // and stops the whole run; it is not recorded as a problem for that song.
            await Parallel.ForEachAsync(work, new ParallelOptions { MaxDegreeOfParallelism = parallel, CancellationToken = cancellationToken }, (song, ct) =>
            {
                _running.Wait(ct);
                // Sečenje radi sa nižim prioritetom niti; prioritet se posle vraća.
                var self = Thread.CurrentThread;
                var priority = self.Priority;
                // The priority is taken from the pool thread itself, so it must go back to the old
                // value in finally, or later unrelated work on that thread would keep running
                // lower.
                self.Priority = ThreadPriority.BelowNormal;

                string? problem = null;
                Measurement? cut = null;
                try
                {
                    before?.Invoke(song.Path);
                    cut = Cut(song, ct);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or AudioDecodeException or COMException or InvalidOperationException)
                {
                    problem = $"{song.Path}: {FileErrors.Why(ex)}";
                }
                finally { self.Priority = priority; }

                // The counters, the problem list and the progress report share one lock, so Done
                // in each report rises by one with no gaps, even with two songs running at once.
                lock (gate)
                {
                    finished++;
                    if (problem is null)
                    {
                        done++;
                    }
                    else
                    {
                        problems.Add(problem);
                    }
                    // A failed song reports 0 for both cut lengths because cut stays null.
                    progress?.Report(new TrimProgress(finished, work.Count, song.SongId, cut?.LeadingMs ?? 0, cut?.TrailingMs ?? 0, problem));
                }
                return ValueTask.CompletedTask;
            }).ConfigureAwait(false);

            return new LevelOutcome(done, problems);
        }

        private Measurement Cut(TrimWork work, CancellationToken cancellationToken)
        {
            // This runs before anything is written, so a missing, changed, read-only or unmeasured
            // file fails with the library untouched.
            var measured = Checked(work);
            var level = levels.Get(work.SongId);

            var extension = Path.GetExtension(work.Path);
            var mp3 = LevelPlanner.IsMp3(work.Path);

            // A fresh GUID name keeps parallel songs from sharing temp files. The extension is
            // kept so the decoder can pick the format from the name.
            var working = Path.Combine(Path.GetTempPath(), "calrenia-dn-" + Guid.NewGuid().ToString("N") + extension);
            var trimmedOriginal = working + ".original" + extension;

            try
            {
                // Koliko okvira se odseca na početku i na kraju.
                long startFrames;
                long endFrames;
                LevelRecord? updatedLevel = null;
                float silence;
                Measurement remeasured;

                if (mp3)
                {
                    // MP3 se seče po celim okvirima, da ostali ostanu bajt po bajt isti; ponovno kodiranje bi promenilo zvuk.
                    var bytes = File.ReadAllBytes(work.Path);
                    var layout = Mp3Parser.Parse(bytes);
                    var (head, tail) = Mp3Cut.Frames(layout, work.StartMs, work.EndMs);
                    var cut = Mp3Cut.Cut(bytes, layout, head, tail);

                    File.WriteAllBytes(working, cut);

                    var frameSamples = Mp3Cut.FrameSamples(layout.Frames[0].Header);
                    // Frames here are MP3 frames turned into sample frames. For example, 3 cut
                    // frames of 1152 samples each give 3456, which is also what the comparer skips
                    // in the original.
                    startFrames = (long)head * frameSamples;
                    endFrames = (long)tail * frameSamples;

                    // Ako je jačina podešena na MP3 okvirima, zapis o tome se prilagođava isečenom fajlu.
                    if (level?.Method == "mp3")
                    {
                        updatedLevel = Mp3Level(level, layout, cut, head, tail);
                    }
                }
                else
                {
                    var sampleRate = measured.SampleRate;
                    // This rounds up, so the cut is never shorter than asked. At 44100 Hz, 10 ms
                    // gives 441 frames and 1 ms gives 44.1, which rounds up to 45.
                    startFrames = (long)Math.Ceiling(work.StartMs * (double)sampleRate / 1000);
                    endFrames = (long)Math.Ceiling(work.EndMs * (double)sampleRate / 1000);

                    CutExact(work.Path, working, startFrames, endFrames, cancellationToken);

                    if (level is not null)
                    {
                        if (level.Backup is { } backup)
                        {
                            // Prvo se uveri da je rezervna kopija zaista original, pa se i ona iseče isto.
                            if (!File.Exists(backup) || Sha(File.ReadAllBytes(backup)) != level.OriginalSha256)
                            {
                                throw new InvalidDataException($"Rezervna kopija originala („{backup}“) nedostaje ili je promenjena, fajl nije promenjen.");
                            }

                            CutExact(backup, trimmedOriginal, startFrames, endFrames, cancellationToken);
                            // The record now describes the cut backup, so a later check of the
                            // backup against OriginalSha256 still passes.
                            updatedLevel = level with { OriginalSha256 = Sha(File.ReadAllBytes(trimmedOriginal)), OriginalSize = new FileInfo(trimmedOriginal).Length };
                        }
                    }
                }

                // Granica tišine raste sa pojačanjem koje je pesma dobila.
                silence = (float)Math.Pow(10, (SilenceDbfs + Math.Max(0, level?.GainDb ?? 0)) / 20);

                // Nova verzija se meri isto kao pri obradi, a usput se poredi sa originalom: ostatak mora da zvuči isto, a odsečeni delovi moraju biti tišina.
                var fresh = new AudioDecoder().Open(working);
                IPcmReader original;
                // The new version's reader is given back when the original can't be opened, so the
                // temporary file can still be deleted below.
                try { original = new AudioDecoder().Open(work.Path); }
                catch { fresh.Dispose(); throw; }
                using (var same = new SameSoundReader(fresh, original, startFrames, silence, SameSound))
                {
                    remeasured = SongAnalyzer.AnalyzeAndRate(same, work.SongId, 0, 0, extension, work.Bitrate, cancellationToken);
                    // This must run after the analysis has read the whole new version, so the tail
                    // of the original left over past its end gets checked as silence.
                    same.Finish();
                }

                if (remeasured.Error is { } measureError)
                {
                    throw new InvalidDataException($"Nova verzija ne može da se izmeri ({measureError}), fajl nije promenjen.");
                }

                // Nova verzija se prvo zapiše pored originala i proveri, pa tek onda premesti preko njega.
                var content = File.ReadAllBytes(working);
                // Staging next to the target keeps the move on the same volume, so the original is
                // replaced in one step only after the bytes have been read back and match.
                var staged = work.Path + ".calrenia-novi";
                try
                {
                    File.WriteAllBytes(staged, content);

                    if (!File.ReadAllBytes(staged).AsSpan().SequenceEqual(content))
                    { throw new IOException("Nova verzija nije zapisana tačno (disk?), fajl nije promenjen."); }

                    File.Move(staged, work.Path, overwrite: true);
                }
                finally
                {
                    // After a successful move the staged file no longer exists, and File.Delete
                    // does not throw for a missing file.
                    File.Delete(staged);
                }

                // Rezervna kopija se zameni isečenom, a zapis o jačini prati novi fajl.
                if (level is not null)
                {
                    // The backup is overwritten only after the new library file is in place, so a
                    // failure above leaves the backup and the record as they were.
                    if (level.Backup is { } refreshed && File.Exists(trimmedOriginal))
                    { File.Copy(trimmedOriginal, refreshed, overwrite: true); }

                    if (updatedLevel is not null)
                    { levels.Save(updatedLevel); }
                }

                // Nova mera se pamti sa veličinom i vremenom izmene novog fajla.
                var info = new FileInfo(work.Path);
                // Size and time are read from the file as it is after the move, so the next
                // Checked against these values matches.
                measures.Save(remeasured with { Size = info.Length, Modified = info.LastWriteTimeUtc.Ticks });
                library.FileCut(work.SongId, info.Length, info.LastWriteTimeUtc.Ticks, remeasured.DurationMs);
                return remeasured;
            }
            finally
            {
                // Privremeni fajlovi se brišu u svakom slučaju.
                File.Delete(working);
                File.Delete(trimmedOriginal);
            }
        }

        private static LevelRecord Mp3Level(LevelRecord level, Mp3Layout layout, byte[] cut, int head, int tail)
        {
            // Granice zapamćene za celu pesmu prilagode se isečenim okvirima.
            var floors = Mp3Cut.Floors(Mp3Gain.ParseFloors(level.Floors) ?? new Dictionary<int, int>(), layout, head, tail);

            // Isečena verzija se vrati na prvobitnu jačinu, da zapis o originalu odgovara onome što bi se vratilo.
            var copy = cut.ToArray();
            // Gain is applied to a copy with the opposite step count, so the stored hash and size
            // describe what restoring would give for the cut file.
            Mp3Gain.Apply(copy, Mp3Parser.Parse(copy), -level.Steps, floors);

            return level with { Floors = Mp3Gain.FormatFloors(floors), OriginalSha256 = Sha(copy), OriginalSize = copy.Length };
        }

        private static void CutExact(string source, string target, long startFrames, long endFrames, CancellationToken cancellationToken)
        {
            if (Path.GetExtension(source).Equals(".wav", StringComparison.OrdinalIgnoreCase))
            {
                // WAV se samo preseče, ostali podaci ostaju bajt po bajt isti.
                var bytes = File.ReadAllBytes(source);
                File.WriteAllBytes(target, WavCut.Cut(bytes, WavGain.Parse(bytes), startFrames, endFrames));
            }
            else
            {
                // Ostali formati se prepisuju bez promene jačine, samo bez odsečenih delova.
                FlacGain.Write(source, target, 1, cancellationToken, startFrames, endFrames);
            }
        }

        private Measurement Checked(TrimWork work)
        {
            var info = new FileInfo(work.Path);
            if (!info.Exists)
            {
                throw new IOException("Fajla više nema na disku.");
            }

            if (info.Length != work.Size || info.LastWriteTimeUtc.Ticks != work.Modified)
            {
                throw new InvalidDataException("Fajl je promenjen posle merenja. Proveri foldere i izmeri ga ponovo.");
            }

            if (info.IsReadOnly)
            {
                throw new IOException("Fajl je samo za čitanje, ne menja se.");
            }

            return measures.Get(work.SongId, work.Size, work.Modified) ?? throw new InvalidDataException("Pesma nije izmerena. Klikni „Izmeri“.");
        }

    private static string Sha(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));
}

    /// <summary>Čita samo deo izvora: preskoči zadati početak i vrati najviše zadati broj okvira.</summary>
    internal sealed class CroppedReader(IPcmReader reader, long skip, long count) : IPcmReader
    {
        private readonly IPcmReader reader = reader;
        private readonly long length = count;
        /// <summary>
        /// Skip and count are kept in samples, which are frames times channels.
        /// </summary>
        private long _toSkip = skip * reader.Channels;
        private long _left = count * reader.Channels;
        private readonly float[] _waste = new float[65520];

        public int SampleRate => reader.SampleRate;
        public int Channels => reader.Channels;
        public long? LengthFrames => length;
        public TimeSpan? Duration => TimeSpan.FromSeconds(length / (double)reader.SampleRate);
        /// <summary>
        /// The position is derived from what is left to read. After an early end of the source,
        /// _left is 0 and the position reports the full count.
        /// </summary>
        public long PositionFrames => length - _left / reader.Channels;
        public string? DecoderName => reader.DecoderName;
        public string? Codec => reader.Codec;
        public bool CanSeek => false;

        public int Read(Span<float> buffer)
        {
            while (_toSkip > 0)
            {
                // Each chunk is a whole number of frames. 65520 divides evenly by every channel
                // count from 1 to 8; for 6 channels that is 10920 frames.
                var n = reader.Read(_waste.AsSpan(0, (int)Math.Min(_toSkip, _waste.Length / reader.Channels * reader.Channels)));
                // If the source ends during the skip, nothing more is returned.
                if (n == 0) { _toSkip = 0; _left = 0; return 0; }
                _toSkip -= n;
            }
            var want = (int)Math.Min(_left, buffer.Length);
            if (want == 0) return 0;
            var got = reader.Read(buffer[..want]);
            _left -= got;
            return got;
        }

        public void Seek(TimeSpan position) => throw new NotSupportedException();
        public void Dispose() => reader.Dispose();
    }

    /// <summary>
    /// Čita novu verziju i usput je poredi sa originalom: ono što ostaje mora da zvuči isto (do zadate razlike),
    /// a ono što se odseca na početku i na kraju mora da bude tišina.
    /// </summary>
    internal sealed class SameSoundReader(IPcmReader fresh, IPcmReader original, long skipFrames, float silence, float same) : IPcmReader
    {
        private readonly IPcmReader fresh = fresh;
        private readonly IPcmReader original = original;
        private readonly long skipFrames = skipFrames;
        private readonly float silence = silence;
        private readonly float same = same;
        private readonly float[] _other = new float[65520];
        private bool _skipped;

        public int SampleRate => fresh.SampleRate;
        public int Channels => fresh.Channels;
        public long? LengthFrames => fresh.LengthFrames;
        public TimeSpan? Duration => fresh.Duration;
        public long PositionFrames => fresh.PositionFrames;
        public string? DecoderName => fresh.DecoderName;
        public string? Codec => fresh.Codec;
        public bool CanSeek => false;

        public int Read(Span<float> buffer)
        {
            Skip();

            var got = fresh.Read(buffer);
            var done = 0;
            while (done < got)
            {
                // The original is read in pieces no larger than what the new version returned, so
                // positions stay aligned across the chunks.
                var read = original.Read(_other.AsSpan(0, Math.Min(got - done, _other.Length / Channels * Channels)));
                if (read == 0)
                {
                    // Original se završio pre nove verzije: ostatak nove mora da bude tišina.
                    Silent(buffer[done..got]);
                    break;
                }

                for (var i = 0; i < read; i++)
                {
                    // Samples are compared one by one. A difference above `same` (0.003 as passed)
                    // anywhere fails the whole song.
                    if (Math.Abs(buffer[done + i] - _other[i]) > same)
                    {
                        throw new InvalidDataException("Zvuk posle sečenja ne bi bio isti kao pre, fajl nije promenjen.");
                    }
                }
                done += read;
            }
            return got;
        }

        /// <summary>Pročita ostatak originala, koji mora da bude tišina.</summary>
        public void Finish()
        {
            Skip();

            int n;
            while ((n = original.Read(_other)) > 0)
            {
                Silent(_other.AsSpan(0, n));
            }
        }

        private void Skip()
        {
            // The skip runs once, on the first Read or on Finish, whichever comes first.
            if (_skipped) return;
            _skipped = true;

            // skipFrames is in frames; for stereo, 441 frames are 882 samples.
            var left = skipFrames * Channels;
            while (left > 0)
            {
                var got = original.Read(_other.AsSpan(0, (int)Math.Min(left, _other.Length / Channels * Channels)));
                if (got == 0)
                {
                    break;
                }

                // Odsečeni početak originala mora da bude tišina.
                Silent(_other.AsSpan(0, got));
                left -= got;
            }
        }

        private void Silent(ReadOnlySpan<float> samples)
        {
            foreach (var sample in samples)
            {
                // The limit is absolute, so a sample of -0.002 fails a limit of 0.0014 just as
                // +0.002 does.
                if (Math.Abs(sample) > silence)
                {
                    throw new InvalidDataException("U delu koji bi otišao ima zvuka, fajl nije promenjen.");
                }
            }
        }

        public void Seek(TimeSpan position) => throw new NotSupportedException();
        public void Dispose()
        {
            fresh.Dispose();
            original.Dispose();
        }
    }
