// Runs every job of the two libraries once on a music folder, joined as the program joins them,
// and prints what each returned.
using Calrenia.DN.Audio;
using Calrenia.DN.Audio.Analysis;
using Calrenia.DN.Audio.Leveling;
using Calrenia.DN.Audio.Playback;
using Calrenia.DN.Core.Common;
using Calrenia.DN.Core.Data;
using Calrenia.DN.Core.Duplicates;
using Calrenia.DN.Core.Leveler;
using Calrenia.DN.Core.Library;
using Calrenia.DN.Core.Measure;
using Calrenia.DN.Core.Trim;

// Exactly one argument naming an existing folder is required; otherwise the program exits with 1.
if (args.Length != 1 || !Directory.Exists(args[0]))
{
    Console.Error.WriteLine("Upotreba: Calrenia.DN.Example <folder sa muzikom>");
    return 1;
}

var database = new Database(AppPaths.DatabasePath);
// The schema is migrated before any store uses the database.
database.Migrate();
var library = new LibraryStore(database);
var measures = new MeasureStore(database);
var levels = new LevelStore(database);
Console.WriteLine($"Baza: {database.Path}");

// AddFolder returns null when the folder is already in the library; the run goes on either way.
var folder = library.AddFolder(args[0]);
Console.WriteLine(folder is null ? "Folder je već u biblioteci." : $"Dodat folder: {folder.Path}");
// Normalized the same way as stored paths, so Inside can compare them with the root.
var root = LibraryStore.Normalize(args[0]);
var scan = await new LibraryScanner(library).ScanAsync();
Console.WriteLine($"Pretraga: nađeno {scan.Found}, novih {scan.Created}, promenjenih {scan.Changed}, nestalih {scan.Gone}, "
                  + $"vraćenih {scan.Back}, istih {scan.Unchanged}, nečitljivih {scan.Unreadable}, "
                  + $"nedostupnih foldera {scan.Unavailable.Count}, nebrisanih {scan.NotRemoved.Count}");

// The songs of this folder, read again after each job that changes files.
List<Song> RootSongs() => library.Songs().Where(s => LibraryStore.Inside(s.Path, root)).ToList();
// Read after the scan, so songs found in it are included.
var songs = RootSongs();
var (measured, failed) = await new FonotekaMeasurer(measures).MeasureAsync(
    songs.Select(s => (s.Id, s.Path, s.Size, s.Modified, s.BitrateKbps)).ToList(), null, CancellationToken.None);
Console.WriteLine($"Merenje: {measured} izmereno, {failed} neuspešno");
foreach (var song in songs)
{
    // Get returns null when the stored row doesn't match the current size and modification time,
    // and the null-conditional fields then print empty.
    var m = measures.Get(song.Id, song.Size, song.Modified);
    Console.WriteLine($"  {song.FileName}: {m?.IntegratedLufs:0.0} LUFS, {m?.TruePeakDbtp:0.0} dBTP, ocena {m?.Score:0}"
                      + (string.IsNullOrEmpty(m?.Problems) ? "" : " — " + m.Problems.Replace('\n', ' ')));
}

var preset = new LevelPreset(-14, -1);
var leveler = new Leveler(levels, measures);
var levelWork = new List<LevelWork>();
foreach (var song in songs)
{
    var m = measures.Get(song.Id, song.Size, song.Modified);
    // Unmeasured songs pass null loudness and peak, and the planner decides what to do with that.
    var plan = LevelPlanner.Plan(song.Path, m?.IntegratedLufs, m?.TruePeakDbtp, preset);
    Console.WriteLine($"  Plan jačine za {song.FileName}: {plan.Action}, {plan.GainDb:0.00} dB — {plan.Reason}");
    // Only plans that change the file become work items.
    if (plan.Changes) levelWork.Add(new LevelWork(song.Id, root, song.Path, song.Size, song.Modified, song.BitrateKbps, plan, "-14 LUFS"));
}
var levelled = leveler.Apply(levelWork, new Progress<(int Done, int Of)>(), CancellationToken.None);
Console.WriteLine($"Ujednačavanje: {levelled.Done} promenjeno" + string.Concat(levelled.Problems.Select(p => "\n  " + p)));

// Levelling can change the files, and the measurement lookup is keyed on their size and
// modification time.
songs = RootSongs();
var trimWork = new List<TrimWork>();
foreach (var song in songs)
{
    var m = measures.Get(song.Id, song.Size, song.Modified);
    var plan = TrimPlanner.Plan(song.Path, m?.LeadingMs, m?.TrailingMs);
    Console.WriteLine($"  Plan sečenja za {song.FileName}: {plan.Action} — {plan.Reason}");
    // Only plans that change the file are cut; the planned start and end in milliseconds travel
    // with the work.
    if (plan.Changes) trimWork.Add(new TrimWork(song.Id, song.Path, song.Size, song.Modified, song.BitrateKbps, plan.StartMs, plan.EndMs));
}
var trimmed = await new Trimmer(levels, measures, library).ApplyAsync(trimWork, null, CancellationToken.None);
Console.WriteLine($"Sečenje: {trimmed.Done} isečeno" + string.Concat(trimmed.Problems.Select(p => "\n  " + p)));

// Duplicates are looked for among every library song, not only those under this folder.
var duplicates = await new DuplicateFinder(new DuplicateStore(database)).FindAsync(
    library.Songs().Select(s => s.Id).ToList(), null, new DuplicateOptions(), null, CancellationToken.None);
Console.WriteLine($"Duplikati: {duplicates.Groups.Count} grupa od {duplicates.Songs} pesama");
foreach (var group in duplicates.Groups)
{
    Console.WriteLine($"  {group.Title}");
    foreach (var member in group.Members)
        Console.WriteLine($"    {member.Decision}: {member.Song.Path} — {member.Why}");
}

songs = RootSongs();
// Playback is tried only when a song without a read error exists.
if (songs.FirstOrDefault(s => s.ReadError is null) is { } first)
{
    // WaveOut is used only on Windows; elsewhere SilentOutput is used.
    using var player = new AudioPlayer(new AudioDecoder(), () => OperatingSystem.IsWindows() ? new WaveOutOutput() : new SilentOutput());
    await player.LoadAsync(new AudioPlayerItem(first.Path, first.Title ?? first.FileName, first.Artist));
    Console.WriteLine($"Reprodukcija: {first.FileName}, {player.State}, {player.DecoderName}, trajanje {player.Duration}");
    // Four readings half a second apart, about two seconds of playback.
    for (var i = 0; i < 4; i++)
    {
        await Task.Delay(500);
        // Meter can be null, which leaves the readings empty.
        var meter = player.Meter?.Take();
        Console.WriteLine($"  {player.Position:mm\\:ss\\.ff}  L {meter?.LeftPeakDbfs:0.0} dBFS  D {meter?.RightPeakDbfs:0.0} dBFS  {meter?.MomentaryLufs:0.0} LUFS");
    }
    player.Pause();
    Console.WriteLine($"  Pauza: {player.State} na {player.Position:mm\\:ss\\.ff}");
    // Seeks while paused, so the printed state shows what a seek does to a paused player.
    player.Seek(TimeSpan.FromSeconds(1));
    Console.WriteLine($"  Premotano: {player.State} na {player.Position:mm\\:ss\\.ff}");
    player.Stop();
    Console.WriteLine($"  Zaustavljeno: {player.State} na {player.Position:mm\\:ss\\.ff}");
    player.Close();
    Console.WriteLine($"  Zatvoreno: {player.State}");
}

// Undo covers only songs that have a stored level entry, and their plans are rebuilt without
// measurements.
var undo = songs.Where(s => levels.Get(s.Id) is not null)
    .Select(s => new LevelWork(s.Id, root, s.Path, s.Size, s.Modified, s.BitrateKbps, LevelPlanner.Plan(s.Path, null, null, preset), "-14 LUFS"))
    .ToList();
var given = leveler.Undo(undo, new Progress<(int Done, int Of)>(), CancellationToken.None);
Console.WriteLine($"Vraćanje originala: {given.Done} vraćeno" + string.Concat(given.Problems.Select(p => "\n  " + p)));
// Exit code 0 once every job has run.
return 0;
