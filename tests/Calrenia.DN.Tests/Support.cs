/*
 * Test helpers. Workspace gives each test a temporary root with a music folder and a migrated
 * SQLite database, the stores built on it, and shortcuts to write or copy files, scan and measure
 * them, and plan leveling. Dispose clears the connection pools and deletes the root. Wav builds
 * 16-bit stereo PCM files in memory from a function of the frame index, and Tune lays stepped
 * tones between silences.
 */
using Calrenia.DN.Audio.Analysis;
using Calrenia.DN.Audio.Leveling;
using Calrenia.DN.Core.Data;
using Calrenia.DN.Core.Leveler;
using Calrenia.DN.Core.Library;
using Calrenia.DN.Core.Measure;
using Microsoft.Data.Sqlite;

namespace Calrenia.DN.Tests;

/// <summary>A music folder and a migrated database in a temporary folder of their own.</summary>
internal sealed class Workspace : IDisposable
{
    public Workspace()
    {
        // Each workspace gets its own uniquely named temporary folder, so tests do not share
        // files.
        Root = Directory.CreateTempSubdirectory("calrenia-dn-").FullName;
        Music = Path.Combine(Root, "music");
        Directory.CreateDirectory(Music);
        Database = new Database(Path.Combine(Root, "data", "calrenia-dn.db"));
        // Migrate runs before the stores are made on the database.
        Database.Migrate();
        Library = new LibraryStore(Database);
        Measures = new MeasureStore(Database);
        Levels = new LevelStore(Database);
    }

    public string Root { get; }
    public string Music { get; }
    public Database Database { get; }
    public LibraryStore Library { get; }
    public MeasureStore Measures { get; }
    public LevelStore Levels { get; }

    /// <summary>Copies a fixture into the music folder.</summary>
    public string Copy(string fixture, string? name = null)
    {
        // name lets a fixture be stored under another file name.
        var path = Path.Combine(Music, name ?? fixture);
        File.Copy(Path.Combine("Fixtures", fixture), path);
        return path;
    }

    public string Write(string name, byte[] content)
    {
        var path = Path.Combine(Music, name);
        File.WriteAllBytes(path, content);
        return path;
    }

    /// <summary>Adds the music folder, scans it and measures every song, as the program does.</summary>
    public async Task<IReadOnlyList<Song>> ScanAndMeasure()
    {
        // The folder is added and scanned first, so the measurer gets the songs with their ids,
        // sizes and modified times.
        Library.AddFolder(Music);
        await new LibraryScanner(Library).ScanAsync();
        var songs = Library.Songs();
        await new FonotekaMeasurer(Measures).MeasureAsync(
            songs.Select(s => (s.Id, s.Path, s.Size, s.Modified, s.BitrateKbps)).ToList(), null, default);
        return songs;
    }

    /// <summary>
    /// Single throws unless exactly one song has the path.
    /// </summary>
    public Song Song(string path) => Library.Songs().Single(s => s.Path == path);

    /// <summary>
    /// Lookup is keyed by size and modified time, so after a file changes a fresh Song must be
    /// passed; otherwise the result is null.
    /// </summary>
    public Measurement Measured(Song song) => Measures.Get(song.Id, song.Size, song.Modified)!;

    public LevelWork LevelWork(Song song, LevelPreset preset)
    {
        var m = Measured(song);
        // The plan comes from the stored integrated loudness and true peak.
        return new LevelWork(song.Id, Music, song.Path, song.Size, song.Modified, song.BitrateKbps,
            LevelPlanner.Plan(song.Path, m.IntegratedLufs, m.TruePeakDbtp, preset), "-14 LUFS");
    }

    public void Dispose()
    {
        // Pooled connections are cleared so the database file is released before the folder is
        // deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Root, true);
    }
}

/// <summary>16-bit stereo WAV files made from a function of the sample index.</summary>
internal static class Wav
{
    public static byte[] Make(int frames, Func<int, double> sample, int rate = 44100)
    {
        // 4 bytes per frame: two 16-bit channels.
        var data = new byte[frames * 4];
        for (var i = 0; i < frames; i++)
        {
            // Samples scale to 16-bit and clamp, so 1.5 becomes 32767 instead of wrapping.
            var value = (short)Math.Clamp(Math.Round(sample(i) * 32767), -32768, 32767);
            BitConverter.TryWriteBytes(data.AsSpan(i * 4), value);
            BitConverter.TryWriteBytes(data.AsSpan(i * 4 + 2), value);
        }

        var file = new MemoryStream();
        var w = new BinaryWriter(file);
        // The RIFF size excludes the first 8 bytes, leaving 36 header bytes plus the data.
        w.Write("RIFF"u8); w.Write(36 + data.Length); w.Write("WAVE"u8);
        // PCM format 1, 2 channels, the rate, a byte rate of rate * 4, then a block align of 4 and
        // 16 bits on the next line.
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)2); w.Write(rate); w.Write(rate * 4);
        w.Write((short)4); w.Write((short)16);
        w.Write("data"u8); w.Write(data.Length); w.Write(data);
        return file.ToArray();
    }

    /// <summary>A tune of changing tones between silences, seconds long each.</summary>
    public static byte[] Tune(double lead, double sound, double trail, double amplitude = 0.3, int rate = 44100)
    {
        // from and to are the first and one-past-last frames of the tone.
        int from = (int)(lead * rate), to = from + (int)(sound * rate);
        // Pitch moves every quarter second through 300, 500, 700, 900 and 1100 Hz, then repeats;
        // the phase follows the absolute frame index.
        return Make(to + (int)(trail * rate), i => i < from || i >= to ? 0
            : amplitude * Math.Sin(2 * Math.PI * (300 + 200 * ((i - from) / (rate / 4) % 5)) * i / rate), rate);
    }
}
