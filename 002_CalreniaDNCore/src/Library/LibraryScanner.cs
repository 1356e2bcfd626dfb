using Calrenia.DN.Core.Common;

namespace Calrenia.DN.Core.Library;

/// <summary>
/// Ophaalt wat op schijf staat en werkt de bibliotheek erop bij. Het vergelijk op grootte en
/// wijzig-tijd: is niets veranderd,  raak dan het bestand niet eens aan.
/// </summary>
public sealed class LibraryScanner
{
    // Tags en duur worden in deze stukken gelezen en opgeslagen.
    private readonly LibraryStore _store;
    private const int Batch = 200;
    private readonly Func<string, SongInfo> _read;

    public LibraryScanner(LibraryStore store, Func<string, SongInfo>? read = null)
    {
        _store = store;
        // Without a reader, SongReader.Read is used; a different one can be passed in.
        _read = read ?? SongReader.Read;
    }

    /// <summary>
    /// Boven dit deel van het totaal gaan ontbrekende bestanden niet opeens weg. Een
    /// map op een net schijf die er niet (op tijd) is geeft als antwoord 'geen bestanden', en
    /// dan zou dit anders de hele bibliotheek uitvegen.
    /// </summary>
    internal const double MassShare = 0.5;

    /// <summary>Hieronder telt dit niet; er zijn maps met net die paar liedjes.</summary>
    internal const int MassMinimum = 50;

    public async Task<ScanResult> ScanAsync(
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Eerst per map vaststellen wat ter plekke komt te staan: ervan af, eraan, gelijk of
        // gewijzigd. Wat er niet meer staat, gaat niet meteen weg als het een groot deel 
        // van de map is.
        var unavailable  = new List<string>();
        var notRemoved   = new List<(string Path, int Owned)>();
        var found        = 0;

        // Bestanden die wel een onderzoek vragen, achteraan; de rest weet het al.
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

            // Eerder gevonden bestanden die er nu niet meer staan.
            var lost = known
                .Where(k => k.Value.Present && !seen.Contains(k.Key))
                .Select(k => k.Value.Id)
                .ToList();

            // Niets ervan weg als dit meer dan de helft van deze map is.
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

                // Tags en duur lezen is waar een scan zijn tijd aan besteedt over vele
                // bestanden; daarom vier tegelijk.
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
            // Pas na wat hoort: zo blijft 'niet aangeraakt' hetzelfde als 'niet klaar'.
            _store.MarkChecked(folder.Id);
        }
        progress?.Report(new ScanProgress(ScanPhase.Done, found, done, total, null, TimeSpan.Zero));
        return new ScanResult(found, created, changed,
            gone, back, unchanged, unreadable, unavailable, notRemoved);
    }
}
