using System.Globalization;
using Calrenia.DN.Core.Data;
using Microsoft.Data.Sqlite;

namespace Calrenia.DN.Core.Library;

// The library: the folders kept in it, and the song files in those folders - found by a scan,
// read once for their metadata, and remembered.
public sealed class LibraryStore(Database database)
{
	public Database Database { get; } = database;

	// Cuts a folder down to the form it is kept in: a full path with no trailing separator.
	public static string Normalize(string folder) =>
		Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));

	// A song's file has changed - its size, modified time and duration are what is put in.
	public void FileCut(long songId, long size, long modified, int durationMs)
	{
		using SqliteConnection connection = Database.Open();
		using SqliteCommand command = connection.CreateCommand();
		// Only size, modified and duration change here; the other metadata and read_utc stay as
		// they were.
		command.CommandText = "UPDATE song SET size = $size, modified = $mod, duration_ms = $ms WHERE id = $id;";
		command.Parameters.AddWithValue("$size", size);
		command.Parameters.AddWithValue("$mod", modified);
		command.Parameters.AddWithValue("$ms", durationMs);
		command.Parameters.AddWithValue("$id", songId);
		command.ExecuteNonQuery();
	}

	public IReadOnlyList<LibraryFolder> Folders()
	{
		using SqliteConnection connection = Database.Open();
		using SqliteCommand command = connection.CreateCommand();
		command.CommandText = "SELECT id, path, checked_utc FROM folder ORDER BY path;";
		using SqliteDataReader reader = command.ExecuteReader();

		var folders = new List<LibraryFolder>();
		while (reader.Read())
		{
			folders.Add(new LibraryFolder(
				reader.GetInt64(0),
				reader.GetString(1),
				reader.IsDBNull(2) ? null : DateTimeOffset.Parse(reader.GetString(2), CultureInfo.InvariantCulture)));
		}

		return folders;
	}

	// Null means the folder is already the library's - or is inside one of its folders.
	public LibraryFolder? AddFolder(string folder)
	{
		string path = Normalize(folder);
		// A folder that lies inside one already kept is refused, but a kept folder lying inside
		// the new one is not checked, so adding "/m" after "/m/a" keeps both.
		if (Folders().Any(f => Inside(path, f.Path)))
		{
			return null;
		}

		using SqliteConnection connection = Database.Open();
		using SqliteCommand command = connection.CreateCommand();
		command.CommandText = "INSERT INTO folder (path, added_utc) VALUES ($p, $t) RETURNING id;";
		command.Parameters.AddWithValue("$p", path);
		// Times are stored as round-trip "O" strings in UTC, the form Folders parses back with the
		// invariant culture.
		command.Parameters.AddWithValue("$t", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
		// The new folder has never been checked, so it starts with no checked time, matching a
		// NULL checked_utc as read by Folders.
		return new LibraryFolder(Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture), path, null);
	}

	public void RemoveFolder(long id)
	{
		using SqliteConnection connection = Database.Open();
		using SqliteCommand command = connection.CreateCommand();
		command.CommandText = "DELETE FROM folder WHERE id = $id;";
		command.Parameters.AddWithValue("$id", id);
		command.ExecuteNonQuery();
	}

	// Whether `path` is `folder` or somewhere within it: within, with a separator between (so that
	// `/m/abcd` is not inside `/m/ab`), and insensitively - as the file system itself is, and as
	// `AddFolder`'s decision not to keep a folder twice has to be.
	// A root is kept with its separator (`/`, `C:\`), which is trimmed before one is added.
	public static bool Inside(string path, string folder) =>
		string.Equals(path, folder, StringComparison.OrdinalIgnoreCase)
		|| path.StartsWith($"{folder.TrimEnd(Path.DirectorySeparatorChar)}{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase);

	// What is known of its files already - path, id, size, modified, present - mapped by path,
	// insensitively as the file system is.
	public Dictionary<string, (long Id, long Size, long Modified, bool Present)> Known(long folderId)
	{
		using SqliteConnection connection = Database.Open();
		using SqliteCommand command = connection.CreateCommand();
		command.CommandText = "SELECT path, id, size, modified, present FROM song WHERE folder_id = $f;";
		command.Parameters.AddWithValue("$f", folderId);
		using SqliteDataReader reader = command.ExecuteReader();

		// Paths are keyed without regard to case, in line with Inside, so a file seen again with
		// different casing is found as the same song.
		var songs = new Dictionary<string, (long, long, long, bool)>(StringComparer.OrdinalIgnoreCase);
		while (reader.Read())
		{
			// Should two stored paths differ only by case, the later row read replaces the earlier
			// in this map.
			songs[reader.GetString(0)] = (
				reader.GetInt64(1), reader.GetInt64(2), reader.GetInt64(3), reader.GetInt64(4) != 0);
		}

		return songs;
	}

	// Writes one folder's songs - new rows for new files, fresh facts for changed ones - under one
	// committed transaction (a conflict on path is one song come by a new way, so it is updated, and the
	// id it holds is kept).
	public void Save(long folderId, IReadOnlyList<(FoundFile File, SongInfo Info)> songs)
	{
		using SqliteConnection connection = Database.Open();
		using SqliteTransaction transaction = connection.BeginTransaction();
		using SqliteCommand command = connection.CreateCommand();
		command.Transaction = transaction;
		command.CommandText = @"
INSERT INTO song (folder_id, path, size, modified, present, format, duration_ms, bitrate_kbps, sample_rate, channels, bits, artist, title, album, year, genre, read_utc, read_error)
VALUES ($f, $p, $s, $m, 1, $fmt, $d, $b, $sr, $ch, $bits, $ar, $ti, $al, $y, $g, $t, $e)
ON CONFLICT (path) DO UPDATE SET folder_id = excluded.folder_id, size = excluded.size, modified = excluded.modified, present = 1,
    format = excluded.format, duration_ms = excluded.duration_ms, bitrate_kbps = excluded.bitrate_kbps, sample_rate = excluded.sample_rate,
    channels = excluded.channels, bits = excluded.bits, artist = excluded.artist, title = excluded.title, album = excluded.album, year = excluded.year,
    genre = excluded.genre, read_utc = excluded.read_utc, read_error = excluded.read_error;";
		// The parameters are added in the same order as the values array below, because the loop
		// sets them by index; reordering either list silently writes columns into the wrong
		// fields.
		foreach (string name in new[] { "$f", "$p", "$s", "$m", "$fmt", "$d", "$b", "$sr", "$ch", "$bits", "$ar", "$ti", "$al", "$y", "$g", "$t", "$e" })
		{
			command.Parameters.Add(new SqliteParameter(name, null!));
		}

		// One read time is taken for the whole batch, so every song saved in this call carries the
		// same read_utc.
		string read = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
		foreach ((FoundFile file, SongInfo info) in songs)
		{
			object?[] values =
			[
				folderId, file.Path, file.Size, file.Modified,
				info.Format, info.DurationMs, info.BitrateKbps, info.SampleRate, info.Channels, info.Bits,
				info.Artist, info.Title, info.Album, info.Year, info.Genre, read, info.ReadError
			];
			for (int i = 0; i < values.Length; i++)
			{
				// A null in the record becomes DBNull, since a parameter whose value is left null
				// is not sent as SQL NULL; an unread tag is stored as NULL, not skipped.
				command.Parameters[i].Value = values[i] ?? DBNull.Value;
			}

			command.ExecuteNonQuery();
		}

		// Nothing is written unless every row succeeds; an exception before this line leaves the
		// folder's songs as they were.
		transaction.Commit();
	}

	// Marks songs present or not - a folder's files a re-scan found no more keep their metadata,
	// and the mark goes back when the file comes back.
	public void SetPresent(IEnumerable<long> ids, bool present)
	{
		using SqliteConnection connection = Database.Open();
		using SqliteTransaction transaction = connection.BeginTransaction();
		using SqliteCommand command = connection.CreateCommand();
		command.Transaction = transaction;
		command.CommandText = "UPDATE song SET present = $p WHERE id = $id;";
		command.Parameters.AddWithValue("$p", present ? 1 : 0);
		// The id parameter is created once and only its value changes per song, so the same
		// prepared statement serves every id.
		SqliteParameter id = command.Parameters.Add(new SqliteParameter("$id", default(SqliteType)));
		foreach (long i in ids)
		{
			id.Value = i;
			command.ExecuteNonQuery();
		}

		// All marks land together or none do; an empty id list commits an empty transaction.
		transaction.Commit();
	}

	public void MarkChecked(long folderId)
	{
		using SqliteConnection connection = Database.Open();
		using SqliteCommand command = connection.CreateCommand();
		command.CommandText = "UPDATE folder SET checked_utc = $t WHERE id = $id;";
		command.Parameters.AddWithValue("$t", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
		command.Parameters.AddWithValue("$id", folderId);
		command.ExecuteNonQuery();
	}

	public (int Count, long Bytes) Totals(IReadOnlyCollection<long>? folders = null)
	{
		using SqliteConnection connection = Database.Open();
		using SqliteCommand command = connection.CreateCommand();
		command.CommandText = "SELECT COUNT(*), COALESCE(SUM(size), 0) FROM song WHERE present = 1" + Filter(folders) + ";";
		using SqliteDataReader reader = command.ExecuteReader();
		// An aggregate query always returns one row, and COALESCE turns the sum over no songs into
		// 0, so an empty library gives (0, 0).
		reader.Read();
		// The count is read as a 32-bit int, so more than about two billion present songs would
		// not fit.
		return (reader.GetInt32(0), reader.GetInt64(1));
	}

	// The library's present songs, by path.
	// `folders`, when given, keeps only those folders' songs (none when it is empty);
	// null keeps them all.
	public IReadOnlyList<Song> Songs(IReadOnlyCollection<long>? folders = null)
	{
		using SqliteConnection connection = Database.Open();
		using SqliteCommand command = connection.CreateCommand();
		command.CommandText = @"
SELECT id, folder_id, path, size, modified, present, format, duration_ms, bitrate_kbps, sample_rate, channels, bits, artist, title, album, year, genre, read_error
FROM song WHERE present = 1" + Filter(folders) + " ORDER BY path;";
		using SqliteDataReader reader = command.ExecuteReader();

		var songs = new List<Song>();
		while (reader.Read())
		{
			songs.Add(new Song(
				reader.GetInt64(0), reader.GetInt64(1),
				reader.GetString(2), reader.GetInt64(3), reader.GetInt64(4), reader.GetInt64(5) != 0,
				Text(6), Number(7), Number(8), Number(9), Number(10), Number(11),
				Text(12), Text(13), Text(14), Number(15), Text(16), Text(17)));
		}

		return songs;

		int? Number(int i) =>
			reader.IsDBNull(i) ? null : reader.GetInt32(i);

		string? Text(int i) =>
			reader.IsDBNull(i) ? null : reader.GetString(i);
	}

	private static string Filter(IReadOnlyCollection<long>? folders) =>
		folders is null ? ""
		: folders.Count == 0 ? " AND 0"
		: " AND folder_id IN (" + string.Join(',', folders.Select(f => f.ToString(CultureInfo.InvariantCulture))) + ")";
}
