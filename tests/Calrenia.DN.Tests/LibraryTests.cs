/*
 * Tests the library store and its database. A scan must count found, created, changed, gone and
 * unchanged files, and store tags and read errors. Migrate must build every table on a fresh
 * database and bring a version-2 database to version 6, keeping its data and making a backup
 * first. Folder nesting, folder removal with its songs, and setting replacement are also checked.
 * Tables lists table names from sqlite_master for these checks.
 */
using Calrenia.DN.Core.Data;
using Calrenia.DN.Core.Library;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Calrenia.DN.Tests;

public class LibraryTests
{
    [Fact]
    public async Task ScanFindsSongsAndThenOnlyWhatChanged()
    {
        using var work = new Workspace();
        var first = work.Write("first.wav", Wav.Tune(0.1, 1, 0.1));
        var second = work.Copy("vbr.mp3", "second.mp3");
        foreach (var (path, title) in new[] { (first, "Prva"), (second, "Druga") })
        {
            // ATL writes artist and title tags into the files so the scan has tags to read back.
            var track = new ATL.Track(path) { Artist = "Izvođač", Title = title };
            Assert.True(track.Save());
        }
        // The text file must be ignored, while the 4000 zero bytes named .mp3 still count as a
        // song with a ReadError.
        File.WriteAllText(Path.Combine(work.Music, "notes.txt"), "nije pesma");
        work.Write("broken.mp3", new byte[4000]);
        work.Library.AddFolder(work.Music);
        var scanner = new LibraryScanner(work.Library);

        var result = await scanner.ScanAsync();

        // Found and Created are 3: first, second and the broken file.
        Assert.Equal((3, 3, 0, 0), (result.Found, result.Created, result.Changed, result.Gone));
        var songs = work.Library.Songs();
        Assert.Equal(3, songs.Count);
        Assert.Single(songs, s => s.ReadError is not null);
        Assert.Equal("Prva", songs.Single(s => s.Path == first).Title);

        // Backdating first makes it Changed, deleting second makes it Gone, the new FLAC is
        // Created, and the broken file stays Unchanged.
        File.SetLastWriteTimeUtc(first, DateTime.UtcNow.AddMinutes(-5));
        File.Delete(second);
        work.Copy("song16.flac", "third.flac");
        result = await scanner.ScanAsync();

        Assert.Equal((1, 1, 1, 1), (result.Changed, result.Gone, result.Created, result.Unchanged));
        Assert.DoesNotContain(work.Library.Songs(), s => s.Path == second);
    }

    [Fact]
    public void MigrateMakesEveryTableAndBringsAnOldDatabaseUp()
    {
        using var work = new Workspace();
        using (var connection = work.Database.Open())
        {
            var tables = Tables(connection);
            // Superset allows other tables besides the listed ones.
            Assert.Superset(new HashSet<string> { "folder", "song", "measure", "pair", "deleted", "setting", "level" }, tables);
            Assert.Equal(6L, Database.Scalar(connection, "SELECT MAX(version) FROM schema_version;"));
        }

        var old = new Database(Path.Combine(work.Root, "old", "old.db"));
        using (var connection = old.Open())
        {
            // An old database is built by hand. Only the first two migrations run, each followed
            // by its own version row, leaving it at version 2.
            Database.Execute(connection, "CREATE TABLE schema_version (version INTEGER NOT NULL);");
            for (var step = 0; step < 2; step++)
                Database.Execute(connection, Database.Migrations[step] + $"INSERT INTO schema_version VALUES ({step + 1});");
            // A folder row whose survival through migration is checked below.
            Database.Execute(connection, "INSERT INTO folder (path, added_utc) VALUES ('/m', 'x');");
        }

        old.Migrate();

        // Migrating from an older version must first copy the file to a backup named after version
        // 6.
        Assert.True(File.Exists(old.Path + ".pre-v6.bak"));
        using (var connection = old.Open())
        {
            Assert.Equal(6L, Database.Scalar(connection, "SELECT MAX(version) FROM schema_version;"));
            Assert.Equal("/m", Database.Scalar(connection, "SELECT path FROM folder;"));
            Assert.Contains("level", Tables(connection));
        }
    }

    [Fact]
    public void FoldersNestAndRemoveAndSettingsReplace()
    {
        using var work = new Workspace();
        var folder = work.Library.AddFolder(work.Music)!;
        // A folder inside an already added folder is refused with null. A sibling whose path only
        // shares the prefix is accepted.
        Assert.Null(work.Library.AddFolder(Path.Combine(work.Music, "inner")));
        Assert.NotNull(work.Library.AddFolder(work.Music + "-other"));
        // One song is saved in the folder so that removing the folder can be shown to remove its
        // songs as well.
        work.Library.Save(folder.Id, [(new FoundFile(Path.Combine(work.Music, "a.wav"), 1, 1), new SongInfo("WAV", 1000, null, null, null, null, null, null, null, null, null, null))]);

        work.Library.RemoveFolder(folder.Id);

        Assert.Empty(work.Library.Songs());
        Settings.Set(work.Database, "jezik", "sr");
        // Setting the same key a second time replaces the value rather than adding a row.
        Settings.Set(work.Database, "jezik", "en");
        Assert.Equal("en", Settings.Get(work.Database, "jezik"));
    }

    private static HashSet<string> Tables(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table';";
        using var reader = command.ExecuteReader();
        var names = new HashSet<string>();
        while (reader.Read()) names.Add(reader.GetString(0));
        return names;
    }
}
