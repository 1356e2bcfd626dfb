using Calrenia.DN.Core.Common;

namespace Calrenia.DN.Core.Library;

/// <summary>
/// Reads what is on disk and brings the library up to date with it. It compares size and
/// modified time: when nothing changed, the file is not even opened.
/// </summary>
public sealed class LibraryScanner
{
    private readonly LibraryStore _store;
    // Tags and duration are read and saved in chunks of this many files.
    private const int Batch = 200;
    private readonly Func<string, SongInfo> _read;

    public LibraryScanner(LibraryStore store, Func<string, SongInfo>? read = null)
    {
        _store = store;
        // Without a reader, SongReader.Read is used; a different one can be passed in.
        _read = read ?? SongReader.Read;
    }

    /// <summary>
    /// Above this share of the total, missing files are not dropped all at once. A folder on a
    /// network drive that is not there (in time) answers 'no files', and that would otherwise
    /// wipe out the whole library.
    /// </summary>
    internal const double MassShare = 0.5;

    /// <summary>Below this it does not count; some folders hold only those few songs.</summary>
    internal const int MassMinimum = 50;

    public async Task<ScanResult> ScanAsync(
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // First settle per folder what is there: gone, new, the same or changed. What is no
        // longer there does not go at once when it is a large part of the folder.
        var unavailable  = new List<string>();
        var notRemoved   = new List<(string Path, int Owned)>();
        var found        = 0;

        // The files that do need reading, for later; the rest is known already.
        var plans = new List<(LibraryFolder Folder, List<FoundFile> Dirty)>();

        var gone = 0;
        var back = 0;
        var unchanged = 0;
        var created   = 0;
        var changed   = 0;
        foreach (var folder in _store.Folders())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A missing folder is only listed as unavailable. Its songs keep their present flag,
            // since the folder is never walked.
            if (!Directory.Exists(folder.Path))
            {
                unavailable.Add(folder.Path);
                continue;
            }

            var known = _store.Known(folder.Id);
            // Paths are compared without regard to case, so a path that differs only in case from
            // a known one is not counted as lost.
            var seen  = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var dirty = new List<FoundFile>();
            var returned = new List<long>();

            foreach (var file in AudioFiles.Under(folder.Path))
            {
                cancellationToken.ThrowIfCancellationRequested();
                found++;
                seen.Add(file.Path);
                // Reports every 250th file to limit progress traffic during the search.
                if (found % 250 == 0)
                    progress?.Report(new ScanProgress(ScanPhase.Searching, found, 0, 0, file.Path, null));
                if (!known.TryGetValue(file.Path, out var had))
                {
                    dirty.Add(file);
                    created++;
                }
                else if (had.Size != file.Size || had.Modified != file.Modified)
                {
                    dirty.Add(file);
                    changed++;
                }
                else if (!had.Present) returned.Add(had.Id);
                else unchanged++;
            }

            // Files found before that are no longer there.
            var lost = known
                .Where(k => k.Value.Present && !seen.Contains(k.Key))
                .Select(k => k.Value.Id)
                .ToList();

            // None of them goes when this is more than half of the folder.
            var owned = known.Count(k => k.Value.Present);
            // Nothing is marked absent when at least MassMinimum files and more than MassShare of
            // the present ones vanish together. With 120 present and 70 lost, 70 >= 50 and 70 >
            // 60, so the folder is only reported. With 30 present and all 30 lost, 30 < 50, so
            // they are marked absent.
            if (lost.Count >= MassMinimum && lost.Count > owned * MassShare)
                notRemoved.Add((folder.Path, lost.Count));
            else if (lost.Count > 0)
            {
                _store.SetPresent(lost, false);
                gone += lost.Count;
            }
            if (returned.Count > 0)
            {
                _store.SetPresent(returned, true);
                back += returned.Count;
            }
            plans.Add((folder, dirty));
        }

        progress?.Report(new ScanProgress(ScanPhase.Searching, found, 0, 0, null, null));

        var done       = 0;
        var unreadable = 0;
        // The total counts only new and changed files, since only those are read.
        var total     = plans.Sum(p => p.Dirty.Count);
        var eta       = new Eta();
        foreach (var (folder, dirty) in plans)
        {
            foreach (var chunk in dirty.Chunk(Batch))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Reading tags and duration is where a scan of many files spends its time;
                // hence four at once.
                var read = new (FoundFile File, SongInfo Info)[chunk.Length];
                // At most four reads run at once. Each one writes only its own slot of read, so no
                // lock is needed.
                await Parallel.ForAsync(0, chunk.Length,
                    new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = cancellationToken },
                    (i, _) =>
                    {
                        read[i] = (chunk[i], _read(chunk[i].Path));
                        return ValueTask.CompletedTask;
                    }).ConfigureAwait(false);
                // Saved per chunk of at most Batch files, so a cancelled scan keeps what was read
                // so far.
                _store.Save(folder.Id, read);
                done       += chunk.Length;
                unreadable += read.Count(r => r.Info.ReadError is not null);
                progress?.Report(new ScanProgress(ScanPhase.Reading, found, done, total, chunk[^1].Path,
                    eta.Observe(done, total)));
            }
            // Only after all it holds: so 'not touched' stays the same as 'not finished'.
            _store.MarkChecked(folder.Id);
        }
        progress?.Report(new ScanProgress(ScanPhase.Done, found, done, total, null, TimeSpan.Zero));
        return new ScanResult(found, created, changed,
            gone, back, unchanged, unreadable, unavailable, notRemoved);
    }
}
