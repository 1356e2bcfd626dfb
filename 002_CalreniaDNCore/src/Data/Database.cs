/*
 * Keeps one SQLite file per path and hands out fresh connections, each set up with WAL, foreign
 * keys and a lock wait. Migrate brings the schema forward by applying, in order, the Migrations
 * entries not yet recorded in schema_version. Before that it copies a database that already has
 * steps, using Backup. Callers own each connection Open returns and must dispose it.
 */
using Microsoft.Data.Sqlite;

namespace Calrenia.DN.Core.Data;

/// <summary>
/// Lokalna baza aplikacije (SQLite, WAL). <see cref="Open"/> vraća novu konekciju.
/// </summary>
public sealed class Database
{
	/// <summary>
	/// Built once in the constructor. Pooling is on, so repeated Open calls can reuse native
	/// connections.
	/// </summary>
	private readonly string _connection;

	public Database(string path)
	{
		// The full path is kept so the connection string and backup names don't depend on the
		// working directory. The folder is created up front because SQLite creates the file but
		// not missing directories.
		Path = System.IO.Path.GetFullPath(path);
		System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
		_connection = new SqliteConnectionStringBuilder { DataSource = Path, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = true }.ToString();
	}

	public string Path { get; }

	/// <summary>Otvara novu konekciju na bazu.</summary>
	public SqliteConnection Open()
	{
		var connection = new SqliteConnection(_connection);
		connection.Open();
		// WAL da bi čitanja radila uz upis; FK nisu podrazumevano uključena u SQLite.
		using var pragma = connection.CreateCommand();
		// foreign_keys and busy_timeout hold only for this connection, so they are set on every
		// open. Without foreign_keys the ON DELETE CASCADE clauses do nothing. busy_timeout makes
		// a locked database wait up to 5000 ms before failing.
		pragma.CommandText = "PRAGMA journal_mode = WAL; PRAGMA foreign_keys = ON; PRAGMA busy_timeout = 5000;";
		pragma.ExecuteNonQuery();
		return connection;
	}

	/// <summary>Dovodi bazu do poslednje sheme — pozovi jednom pri startu.</summary>
	public void Migrate()
	{
		using var connection = Open();
		Execute(connection, "CREATE TABLE IF NOT EXISTS schema_version (version INTEGER NOT NULL);");
		// schema_version gets one row per applied step, so MAX is the count of steps done. An
		// empty table, as in a new file, gives 0 through COALESCE.
		var version = System.Convert.ToInt32(Scalar(connection, "SELECT COALESCE(MAX(version), 0) FROM schema_version;"));
		if (version >= Migrations.Length)
			return;

		// Baza koja već ima podatke se pre promene kopira.
		if (version > 0)
			Backup(connection, $"{Path}.pre-v{Migrations.Length}.bak");

		// Example: a database at version 4 with six migrations is first copied to its path plus
		// .pre-v6.bak. It then runs Migrations[4] and Migrations[5], recording 5 and 6. A fresh
		// file at 0 skips the copy and runs every step.
		for (var step = version; step < Migrations.Length; step += 1)
		{
			// Each step commits on its own. If a step throws, its transaction is disposed without
			// Commit and rolled back, while the steps before it stay applied. The next start
			// resumes at the failed step.
			using var transaction = connection.BeginTransaction();
			Execute(connection, Migrations[step], transaction);
			// The version row is written in the same transaction as the migration, so the recorded
			// number never runs ahead of the schema.
			Execute(connection, $"INSERT INTO schema_version (version) VALUES ({step + 1});", transaction);
			transaction.Commit();
		}
	}

	/// <summary>
	/// Copies the live database into target through SQLite's online backup, replacing any file
	/// already there, then checks the copy. A failed check throws, which in Migrate stops before
	/// any migration runs.
	/// </summary>
	public static void Backup(SqliteConnection source, string target)
	{
		if (System.IO.File.Exists(target))
			System.IO.File.Delete(target);
		var builder = new SqliteConnectionStringBuilder { DataSource = target, Pooling = false };
		using (var destination = new SqliteConnection(builder.ToString()))
		{
			destination.Open();
			source.BackupDatabase(destination);
			// integrity_check returns a single row reading ok when the copy is sound. Scalar reads
			// only the first value, so anything else there counts as failure.
			if (System.Convert.ToString(Scalar(destination, "PRAGMA integrity_check;")) != "ok")
				throw new System.InvalidOperationException("Kopija baze nije ispravna — promena baze nije urađena.");
		}
		// Clears every Microsoft.Data.Sqlite pool in the process, including pooled connections to
		// the main database, so later Open calls start new ones.
		SqliteConnection.ClearAllPools();
	}

	internal static void Execute(SqliteConnection connection, string sql, SqliteTransaction? transaction = null)
	{
		using var command = connection.CreateCommand();
		// Microsoft.Data.Sqlite requires a command to carry the connection's open transaction, so
		// Migrate passes it for both statements.
		command.Transaction = transaction;
		command.CommandText = sql;
		// The text may hold several semicolon-separated statements, as the migrations do.
		command.ExecuteNonQuery();
	}

	internal static object? Scalar(SqliteConnection connection, string sql)
	{
		using var command = connection.CreateCommand();
		command.CommandText = sql;
		return command.ExecuteScalar();
	}

	/// <summary>
	/// Jedna migracija po koraku — nikad se ne menja objavljena. Dodaj novu na kraj; broj koraka baza pamti u
	/// schema_version, pa se sve nove redom izvrše pri sledećem pokretanju.
	/// </summary>
	internal static readonly string[] Migrations =
	[
		// 1. Folderi i pesme.
		"""
		CREATE TABLE folder (
		    id          INTEGER PRIMARY KEY,
		    path        TEXT    NOT NULL UNIQUE COLLATE NOCASE,
		    added_utc   TEXT    NOT NULL,
		    checked_utc TEXT
		);
		CREATE TABLE song (
		    id            INTEGER PRIMARY KEY,
		    folder_id     INTEGER NOT NULL REFERENCES folder (id) ON DELETE CASCADE,
		    path          TEXT    NOT NULL UNIQUE COLLATE NOCASE,
		    size          INTEGER NOT NULL,
		    modified      INTEGER NOT NULL,
		    present       INTEGER NOT NULL DEFAULT 1,
		    format        TEXT,
		    duration_ms   INTEGER,
		    bitrate_kbps  INTEGER,
		    sample_rate   INTEGER,
		    channels      INTEGER,
		    bits          INTEGER,
		    artist        TEXT,
		    title         TEXT,
		    album         TEXT,
		    year          INTEGER,
		    genre         TEXT,
		    read_utc      TEXT    NOT NULL,
		    read_error    TEXT
		);
		CREATE INDEX song_folder ON song (folder_id);
		""",

		// 2. Merilo pesme. size + modified vezuju merenje za tačno taj fajl.
		"""
		CREATE TABLE measure (
		    song_id          INTEGER PRIMARY KEY REFERENCES song (id) ON DELETE CASCADE,
		    size             INTEGER NOT NULL,
		    modified         INTEGER NOT NULL,
		    version          INTEGER NOT NULL,
		    duration_ms      INTEGER NOT NULL,
		    sample_rate      INTEGER NOT NULL,
		    channels         INTEGER NOT NULL,
		    integrated_lufs  REAL,
		    range_lu         REAL,
		    true_peak        REAL,
		    sample_peak      REAL,
		    max_momentary    REAL,
		    clip_events      INTEGER NOT NULL,
		    clipped_samples  INTEGER NOT NULL,
		    dropouts         INTEGER NOT NULL,
		    left_dbfs        REAL,
		    right_dbfs       REAL,
		    peaks            BLOB    NOT NULL,
		    marks            BLOB    NOT NULL,
		    error            TEXT,
		    measured_utc     TEXT    NOT NULL
		);
		""",

		// 3. Dodatne vrednosti merila (opseg, tišina, klikovi, ocena).
		"""
		ALTER TABLE measure ADD COLUMN bandwidth_hz REAL;
		ALTER TABLE measure ADD COLUMN bandwidth INTEGER NOT NULL DEFAULT 0;
		ALTER TABLE measure ADD COLUMN leading_ms INTEGER NOT NULL DEFAULT 0;
		ALTER TABLE measure ADD COLUMN trailing_ms INTEGER NOT NULL DEFAULT 0;
		ALTER TABLE measure ADD COLUMN noise_floor REAL;
		ALTER TABLE measure ADD COLUMN dc_offset REAL NOT NULL DEFAULT 0;
		ALTER TABLE measure ADD COLUMN correlation REAL;
		ALTER TABLE measure ADD COLUMN clicks INTEGER NOT NULL DEFAULT 0;
		ALTER TABLE measure ADD COLUMN cut_start INTEGER NOT NULL DEFAULT 0;
		ALTER TABLE measure ADD COLUMN cut_end INTEGER NOT NULL DEFAULT 0;
		ALTER TABLE measure ADD COLUMN missing_ms INTEGER NOT NULL DEFAULT 0;
		ALTER TABLE measure ADD COLUMN score REAL;
		ALTER TABLE measure ADD COLUMN problems TEXT;
		""",

		// 4. Otisak snimka, parovi, istorija brisanja i podešavanja.
		"""
		ALTER TABLE measure ADD COLUMN fingerprint BLOB;
		CREATE TABLE pair (
		    a             INTEGER NOT NULL REFERENCES song (id) ON DELETE CASCADE,
		    b             INTEGER NOT NULL REFERENCES song (id) ON DELETE CASCADE,
		    a_size        INTEGER NOT NULL,
		    a_modified    INTEGER NOT NULL,
		    b_size        INTEGER NOT NULL,
		    b_modified    INTEGER NOT NULL,
		    rules         INTEGER NOT NULL,
		    relation      INTEGER NOT NULL,
		    ber           REAL,
		    offset_frames INTEGER NOT NULL,
		    coverage      REAL    NOT NULL,
		    evidence      TEXT    NOT NULL,
		    PRIMARY KEY (a, b)
		);
		CREATE INDEX pair_b ON pair (b);
		CREATE TABLE deleted (
		    id          INTEGER PRIMARY KEY,
		    path        TEXT    NOT NULL,
		    size        INTEGER NOT NULL,
		    kept        TEXT    NOT NULL,
		    reason      TEXT    NOT NULL,
		    automatic   INTEGER NOT NULL,
		    deleted_utc TEXT    NOT NULL
		);
		CREATE TABLE setting (
		    name  TEXT PRIMARY KEY,
		    value TEXT NOT NULL
		);
		""",

		// 5. Primenjeno ravnanje glasnoće.
		"""
		CREATE TABLE level (
		    song_id         INTEGER PRIMARY KEY REFERENCES song (id) ON DELETE CASCADE,
		    method          TEXT    NOT NULL,
		    steps           INTEGER NOT NULL,
		    floors          TEXT,
		    gain_db         REAL    NOT NULL,
		    preset          TEXT    NOT NULL,
		    original_sha256 TEXT    NOT NULL,
		    original_size   INTEGER NOT NULL,
		    backup          TEXT,
		    applied_utc     TEXT    NOT NULL
		);
		""",

		// 6. Merenja urađena do minut od ravnanja sa pojačanjem različitim od nule označavaju se kao zastarela za tišinu.
		"""
		ALTER TABLE measure ADD COLUMN silence_stale INTEGER NOT NULL DEFAULT 0;
		UPDATE measure SET silence_stale = 1 WHERE song_id IN (
		    SELECT l.song_id FROM level l JOIN measure m ON m.song_id = l.song_id
		    WHERE l.gain_db <> 0 AND ABS(julianday(m.measured_utc) - julianday(l.applied_utc)) * 86400 < 60);
		"""];
}
