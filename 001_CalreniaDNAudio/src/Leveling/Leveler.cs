using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Calrenia.DN.Core.Common;
using Calrenia.DN.Core.Leveler;
using Calrenia.DN.Core.Measure;

namespace Calrenia.DN.Audio.Leveling;

/// <summary>What one leveling run needs to know, per song — the gain plan, and what <paramref name="Modified"/> the file had when it was measured.</summary>
public sealed record LevelWork(long SongId, string Root, string Path, long Size, long Modified, int? Bitrate, LevelPlan Plan, string Preset);

/// <summary>What a leveling run did: how many songs were leveled, and why the others could not be.</summary>
public sealed record LevelOutcome(int Done, IReadOnlyList<string> Problems);

/// <summary>
/// Makes songs louder or softer, for real. MP3 is changed without decoding a note of music: every
/// frame's gain is moved by whole steps (see <see cref="Mp3Gain"/>). FLAC and WAV are
/// rescaled sample by sample from a byte-exact backup of the original, kept next to the folder.
/// <b>Give back</b> always takes back <i>exactly this program's</i> change: an MP3 is rebuilt
/// by subtracting this program's own steps, and a FLAC or WAV gets its backup back.
/// </summary>
public sealed class Leveler
{
    /// <summary>The rollback copies live next to the folders they came from — never among them.</summary>
    public const string BackupFolder = "Čivijaš rezervne kopije";

    private LevelStore _levels;
    private MeasureStore _measures;

    public Leveler(LevelStore levels, MeasureStore measures)
    {
        _levels = levels;
        _measures = measures;
    }

    /// <summary>
    /// Set while the run may go on; a pause takes effect between songs, never in the middle of one.
    /// </summary>
    private readonly ManualResetEventSlim _running = new(true);

    /// <summary>Whether the run is paused.</summary>
    public bool Paused => !_running.IsSet;

    /// <summary>
    /// Pauses the run before the next song; the song under way is finished.
    /// </summary>
    public void Pause() => _running.Reset();

    /// <summary>Lets a paused run go on.</summary>
    public void Resume() => _running.Set();

    /// <summary>Levels each song by its plan; <paramref name="before"/>, when given, is told each path before it is touched.</summary>
    public LevelOutcome Apply(IReadOnlyList<LevelWork> work, IProgress<(int Done, int Of)> progress, CancellationToken cancellationToken, Action<string>? before = null) => Run(work, progress, cancellationToken, before, Change);

    /// <summary>Takes back the change this program made, and only that (see the class notes).</summary>
    public LevelOutcome Undo(IReadOnlyList<LevelWork> work, IProgress<(int Done, int Of)> progress, CancellationToken cancellationToken, Action<string>? before = null) => Run(work, progress, cancellationToken, before, GiveBack);

    /// <summary>
    /// A pass over the songs at low priority: waits at every song while paused, stops on cancellation, and collects a file's failure as a problem instead of ending the pass.
    /// </summary>
    private LevelOutcome Run(IReadOnlyList<LevelWork> work, IProgress<(int Done, int Of)> progress, CancellationToken cancellationToken, Action<string>? before, Action<LevelWork, CancellationToken> one)
    {
        // A new pass always starts unpaused, even if an earlier pass was left paused.
        _running.Set();
        int done = 0;
        List<string> problems = [];
        for (int i = 0; i < work.Count; i++)
        {
            // A pause blocks here, between songs, and cancellation still gets through. The
            // cancellation exception is not in the filter below, so it ends the whole pass instead
            // of becoming a problem.
            _running.Wait(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            Thread current = Thread.CurrentThread;
            ThreadPriority kept = current.Priority;
            current.Priority = ThreadPriority.BelowNormal;
            try
            {
                if (before is not null) before(work[i].Path);
                one(work[i], cancellationToken);
                done++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or AudioDecodeException or COMException or InvalidOperationException)
            {
                // Only the listed exception types become per-song problems. Anything else,
                // including cancellation from inside the FLAC writer, ends the pass.
                problems.Add($"{work[i].Path}: {FileErrors.Why(e)}");
            }
            finally { current.Priority = kept; }
            // Reported for failed songs too. It counts songs attempted, not songs done.
            progress?.Report((i + 1, work.Count));
        }
        return new LevelOutcome(done, problems);
    }

    /// <summary>Changes one song; on failure the song's record goes back to what it was before the attempt.</summary>
    private void Change(LevelWork work, CancellationToken cancellationToken)
    {
        Measurement measured = Checked(work);
        LevelRecord? record = _levels.Get(work.SongId);
        // The file already hashes to the recorded original, so the earlier change was taken back
        // outside this program. The same happens if the record was saved but the file was never
        // replaced. Either way the record no longer describes the file.
        if (record is not null && Sha(File.ReadAllBytes(work.Path)) == record.OriginalSha256)
        {
            _levels.Remove(work.SongId);   // the file is the original again: the old record goes, and its backup when it still holds this original
            string? stale = record.Backup;
            if (stale is not null && File.Exists(stale) && Sha(File.ReadAllBytes(stale)) == record.OriginalSha256) File.Delete(stale);
            // From here a failure in the catch below removes whatever record the attempt saved.
            // The old record is already gone.
            record = null;
        }
        try
        {
            if (LevelPlanner.IsMp3(work.Path)) ChangeMp3(work, measured, record);
            else ChangeExact(work, measured, record, cancellationToken);
        }
        catch
        {
            // The record goes back to what it said before the attempt.
            if (record is null) _levels.Remove(work.SongId); else _levels.Save(record);
            throw;
        }
    }

    private void ChangeMp3(LevelWork work, Measurement measured, LevelRecord? record)
    {
        byte[] bytes = File.ReadAllBytes(work.Path);
        // Without a record this is the same array as bytes. It is never written to, because the
        // output below is a copy.
        byte[] original = bytes;
        if (record is not null)   // already changed: the original is rebuilt by taking this program's steps back
        {
            original = [.. bytes];
            // Steps and floors are both taken back, so a rebuilt original hashes the same only if
            // the file is exactly as this program left it.
            _ = Mp3Gain.Apply(original, Mp3Parser.Parse(original), -record.Steps, Mp3Gain.ParseFloors(record.Floors));
            if (Sha(original) != record.OriginalSha256)
                throw new InvalidDataException("Fajl nije onakav kakvim ga je program ostavio — ne menja se.");
        }
        Mp3Layout layout = Mp3Parser.Parse(original);
        // Steps are counted from the original, not from the current file. With 3 steps recorded
        // and a plan of −1, the target is 2 steps from the original.
        int wanted = (record?.Steps ?? 0) + work.Plan.Steps;
        // Clamping may give fewer steps than wanted. Zero here while something was wanted means
        // the frames cannot move that way at all.
        int steps = Mp3Gain.Clamp(layout, wanted);
        if (steps == 0 && wanted != 0)
            throw new InvalidDataException(wanted > 0
                ? "MP3 okviri su već na najvećem mogućem pojačanju — glasnije ne može bez gubitka."
                : "MP3 okviri su već na najmanjem mogućem pojačanju — tiše ne može bez gubitka.");
        byte[] output = [.. original];
        Dictionary<int, int> floors = Mp3Gain.Apply(output, layout, steps);
        string sha = record?.OriginalSha256 ?? Sha(original);
        if (steps == 0)   // back to nothing: the result must be the original byte for byte
        {
            Replace(work, output, written => Sha(written) == sha ? null : "vraćena verzija nije ista kao original");
            _levels.Remove(work.SongId);
        }
        else
        {
            // The record is saved before the file is replaced. If the replacement fails, the catch
            // in Change puts back the earlier record. If the process stops in between, the next
            // run finds the original and drops the record.
            _levels.Save(new LevelRecord(work.SongId, "mp3", steps, Mp3Gain.FormatFloors(floors), steps * LevelPlanner.StepDb, work.Preset, sha, original.Length, null, DateTimeOffset.UtcNow));
            Replace(work, output, written => Mp3Gain.Verify(original, written, steps, null));
        }
        // The measurement moves only by the difference from the file as it was. Going from 3
        // recorded steps to 2 moves it down by one step's worth.
        Remeasured(work, measured, steps * LevelPlanner.StepDb - (record?.GainDb ?? 0));
    }

    /// <summary>
    /// FLAC or WAV: always scaled from the backup of the original, so repeated changes never stack rounding. The first change makes and checks the backup; a later one checks that the backup still holds the recorded original.
    /// </summary>
    private void ChangeExact(LevelWork work, Measurement measured, LevelRecord? record, CancellationToken cancellationToken)
    {
        // The total gain is counted from the original. A recorded 2.0 dB with a plan of −0.5 dB
        // gives 1.5 dB, applied to the backup.
        double dB = (record?.GainDb ?? 0) + work.Plan.GainDb;
        // Anything within 0.005 dB counts as no change at all.
        if (Math.Abs(dB) < 0.005)   // nothing left: the original is put back
        {
            if (record is not null) GiveBackExact(work, record, measured);
            return;
        }
        // A recorded backup path is kept as is. A new one is placed by BackupPath.
        string backup = record?.Backup ?? BackupPath(work.Root, work.Path);
        bool fresh = false;
        string sha;
        if (record is null)
        {
            sha = Sha(File.ReadAllBytes(work.Path));
            // An existing backup is accepted only when it already equals this file, so the
            // overwriting copy below cannot destroy a different original.
            if (File.Exists(backup) && Sha(File.ReadAllBytes(backup)) != sha)
                throw new InvalidDataException($"Rezervna kopija „{backup}“ već postoji i nije ista kao ovaj fajl — ne menja se.");
            Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
            File.Copy(work.Path, backup, true);
            fresh = true;   // the backup is this run's own: a failure from here on removes it
            if (Sha(File.ReadAllBytes(backup)) != sha)
            {
                File.Delete(backup);
                throw new IOException("Rezervna kopija nije ista kao original (disk?) — fajl nije promenjen.");
            }
        }
        else
        {
            sha = record.OriginalSha256;
            if (!File.Exists(backup) || Sha(File.ReadAllBytes(backup)) != sha)
                throw new InvalidDataException($"Rezervna kopija originala („{backup}“) nedostaje ili je promenjena — ne menja se.");
        }
        // This is the amplitude factor. +6 dB gives about 1.995, −6 dB about 0.501.
        double factor = Math.Pow(10, dB / 20);
        // As with MP3, the record comes before the file. The stored size is the backup's, which is
        // the original's.
        _levels.Save(new LevelRecord(work.SongId, "exact", 0, null, dB, work.Preset, sha, new FileInfo(backup).Length, backup, DateTimeOffset.UtcNow));
        string temporary = work.Path + ".calrenia-novi";     // written next to the file
        try
        {
            if (Path.GetExtension(work.Path).Equals(".wav", StringComparison.OrdinalIgnoreCase))
            {
                byte[] source = File.ReadAllBytes(backup);
                byte[] output = new byte[source.Length];
                WavGain.Scale(source, output, WavGain.Parse(source), factor);
                File.WriteAllBytes(temporary, output);
                // The written bytes are read back and compared before they can replace the song.
                if (!((ReadOnlySpan<byte>)File.ReadAllBytes(temporary)).SequenceEqual(output)) throw new IOException("Nova verzija nije zapisana tačno (disk?) — fajl nije promenjen.");
            }
            else
            {
                // The FLAC writer gets the cancellation token, so it can stop in the middle of a
                // song.
                FlacGain.Write(backup, temporary, factor, cancellationToken);
            }
            Put(temporary, work.Path);
        }
        catch when (fresh)   // the song is untouched: the copy that kept it safe goes as well, and so does its folder, when nothing else is left in it
        {
            File.Delete(backup);
            RemoveEmpty(Path.GetDirectoryName(backup));
            throw;
        }
        finally { File.Delete(temporary); }
        Remeasured(work, measured, dB - (record?.GainDb ?? 0));
    }

    private void GiveBack(LevelWork work, CancellationToken cancellationToken)
    {
        Measurement measured = Checked(work);
        LevelRecord record = _levels.Get(work.SongId) ?? throw new InvalidOperationException("Ova pesma nije menjana — nema šta da se vrati.");
        // Only MP3 has this shortcut. An exact record always goes through its backup.
        if (record.Method == "mp3" && Sha(File.ReadAllBytes(work.Path)) == record.OriginalSha256)   // the file is already the original: only the record goes
        {
            _levels.Remove(work.SongId);
            return;
        }
        if (record.Method == "mp3")
        {
            byte[] bytes = File.ReadAllBytes(work.Path);   // this program's own change, undone exactly: steps and floors taken back, and the result has to be the original byte for byte
            // The floors returned here are not needed. Only the hash of the result matters.
            _ = Mp3Gain.Apply(bytes, Mp3Parser.Parse(bytes), -record.Steps, Mp3Gain.ParseFloors(record.Floors));
            if (Sha(bytes) != record.OriginalSha256)
                throw new InvalidDataException("Fajl nije onakav kakvim ga je program ostavio — vraćanje ne bi dalo original, ne dira se.");
            Replace(work, bytes, written => Sha(written) == record.OriginalSha256 ? null : "vraćena verzija nije ista kao original");
            _levels.Remove(work.SongId);
            Remeasured(work, measured, -record.GainDb);
            return;
        }
        GiveBackExact(work, record, measured);
    }

    /// <summary>Puts the original back from its checked backup, then drops the record, the backup and its emptied folders.</summary>
    private void GiveBackExact(LevelWork work, LevelRecord record, Measurement measured)
    {
        string backup = record.Backup!;
        if (!File.Exists(backup) || Sha(File.ReadAllBytes(backup)) != record.OriginalSha256)
            throw new InvalidDataException($"Rezervna kopija originala („{backup}“) nedostaje ili je promenjena — ne može da se vrati.");
        string temporary = work.Path + ".calrenia-novi";
        try
        {
            File.Copy(backup, temporary, true);   // the copy, not a move: until the write is known to be right, the backup is the only thing left on disk
            if (Sha(File.ReadAllBytes(temporary)) != record.OriginalSha256) throw new IOException("Kopija originala nije zapisana tačno (disk?) — fajl nije vraćen.");
            Put(temporary, work.Path);
        }
        finally { File.Delete(temporary); }
        // The record goes only after the original is back in place, and the backup only after the
        // record.
        _levels.Remove(work.SongId);
        File.Delete(backup);
        RemoveEmpty(Path.GetDirectoryName(backup));
        Remeasured(work, measured, -record.GainDb);
    }

    /// <summary>The plan was made of this measurement — if the file is not the one that was measured, nothing is done with it.</summary>
    private Measurement Checked(LevelWork work)
    {
        FileInfo info = new(work.Path);
        if (!info.Exists) throw new IOException("Fajla više nema na disku.");
        // Size and last-write time together identify the measured file. Either one differing means
        // the plan may not fit it.
        if (info.Length != work.Size || info.LastWriteTimeUtc.Ticks != work.Modified) throw new InvalidDataException("Fajl je promenjen posle merenja — proveri foldere i izmeri ga ponovo.");
        if (info.IsReadOnly) throw new IOException("Fajl je samo za čitanje — ne menja se.");
        // The measurement must belong to this same size and time.
        return _measures.Get(work.SongId, work.Size, work.Modified) ?? throw new InvalidDataException("Pesma nije izmerena — klikni „Izmeri“.");
    }

    /// <summary>Writes the new version next to the original, checks it, and only then does the original go away.</summary>
    private static void Replace(LevelWork work, byte[] content, Func<byte[], string?> check)
    {
        string temporary = work.Path + ".calrenia-novi";     // next to the file
        try
        {
            File.WriteAllBytes(temporary, content);
            string? wrong = check(File.ReadAllBytes(temporary));
            if (wrong is not null) throw new InvalidDataException($"Nova verzija nije ispravna ({wrong}) — fajl nije promenjen.");
            Put(temporary, work.Path);
        }
        finally { File.Delete(temporary); }
    }

    /// <summary>Moves the checked new version over the file — the swap shared by both formats.</summary>
    private static void Put(string temporary, string path) => File.Move(temporary, path, true);

    /// <summary>
    /// The fresh numbers without decoding the song again: the old measurement moved by the gain that was added, rated anew, with the file's new size and time.
    /// </summary>
    private void Remeasured(LevelWork work, Measurement measured, double gainDb)
    {
        FileInfo info = new(work.Path);
        // The new size and time are stored with the measurement and the level record, so the next
        // run's check matches the rewritten file.
        Measurement following = measured.Louder(gainDb, info.Length, info.LastWriteTimeUtc.Ticks);
        (double score, IReadOnlyList<QualityNote> notes) = QualityScore.Rate(following, Path.GetExtension(work.Path), work.Bitrate);
        _measures.Save(following with { Score = score, Problems = QualityScore.Problems(notes) });
        _levels.FileWritten(work.SongId, info.Length, info.LastWriteTimeUtc.Ticks);
    }

    /// <summary>
    /// &lt;the folder above the root&gt;\Čivijaš rezervne kopije\&lt;the root's own name&gt;\&lt;where the song is in it&gt; — the backup lives outside the folder it saves.
    /// </summary>
    public static string BackupPath(string root, string path)
    {
        // For a root C:\Music\Rock and a song C:\Music\Rock\a\b.flac, the backup is
        // C:\Music\Čivijaš rezervne kopije\Rock\a\b.flac.
        string relative = Path.GetRelativePath(root, path);
        // This is null for a drive's top, such as D:\. Then the backup goes to D:\Čivijaš rezervne
        // kopije\a\b.flac.
        string? parent = Path.GetDirectoryName(root);
        return parent is not null
            ? Path.Combine(parent, BackupFolder, Path.GetFileName(root), relative)
            : Path.Combine(root, BackupFolder, relative);   // a root at a drive's top
    }

    /// <summary>
    /// Deletes the emptied folders upward, stopping at the first one that is not empty and at the backup folder itself.
    /// </summary>
    private static void RemoveEmpty(string? folder)
    {
        // The walk stops at the backup folder's own name, so that folder is never removed here. It
        // also stops when there is no parent left.
        while (folder is not null && Path.GetFileName(folder) != BackupFolder
            && Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
        {
            Directory.Delete(folder);
            folder = Path.GetDirectoryName(folder);
        }
    }

    /// <summary>Lower-case hex SHA-256.</summary>
    private static string Sha(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));
}
