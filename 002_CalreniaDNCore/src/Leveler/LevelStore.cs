using System;
using System.Collections.Generic;
using System.Globalization;
using Calrenia.DN.Core.Data;
using Microsoft.Data.Sqlite;

namespace Calrenia.DN.Core.Leveler;

/// <summary>
/// Evidencija izmena koje je napravio ovaj alat — u istoj bazi kao i ostatak biblioteke.
/// <para>
/// Čuva se zato što se bez nje ne bi znalo koliko je koja pesma izmenjena, pa izmena
/// <b>ne bi mogla da se vrati</b>.
/// </para>
/// </summary>
public sealed class LevelStore
{
    private readonly Database database;

    public LevelStore(Database database) => this.database = database;

    /// <summary>Baza u kojoj se evidencija čuva.</summary>
    public Database Database => database;

    /// <summary>Sve zapisane izmene, po pesmi.</summary>
    public Dictionary<long, LevelRecord> All()
    {
        // Each call opens its own connection, so the store keeps no connection open between calls.
        using var connection = database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT song_id, method, steps, floors, gain_db, preset, original_sha256, original_size, backup, applied_utc FROM level;";
        using var reader = command.ExecuteReader();
        var result = new Dictionary<long, LevelRecord>();
        // Rows are keyed by song_id; if the query returned two rows for one song, the later one
        // would overwrite the earlier in the dictionary.
        while (reader.Read())
            result[reader.GetInt64(0)] = new LevelRecord(
                reader.GetInt64(0), reader.GetString(1), reader.GetInt32(2), reader.IsDBNull(3) ? null : reader.GetString(3),
                reader.GetDouble(4), reader.GetString(5), reader.GetString(6), reader.GetInt64(7),
                reader.IsDBNull(8) ? null : reader.GetString(8),
                DateTimeOffset.Parse(reader.GetString(9), CultureInfo.InvariantCulture));
        return result;
    }

    /// <summary>
    /// Get loads the whole table and then looks up one song, so its cost grows with the number of
    /// records.
    /// </summary>
    public LevelRecord? Get(long songId) => All().GetValueOrDefault(songId);

    public void Save(LevelRecord record)
    {
        using var connection = database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO level (song_id, method, steps, floors, gain_db, preset, original_sha256, original_size, backup, applied_utc)
VALUES ($s, $m, $st, $f, $g, $p, $sha, $size, $b, $t)
ON CONFLICT (song_id) DO UPDATE SET method = excluded.method, steps = excluded.steps, floors = excluded.floors, gain_db = excluded.gain_db,
    preset = excluded.preset, original_sha256 = excluded.original_sha256, original_size = excluded.original_size, backup = excluded.backup,
    applied_utc = excluded.applied_utc;
""";
        object?[] values =
        {
            record.SongId, record.Method, record.Steps, record.Floors, record.GainDb, record.Preset,
            record.OriginalSha256, record.OriginalSize, record.Backup, record.AppliedUtc.ToString("O", CultureInfo.InvariantCulture),
        };
        string[] names = ["$s", "$m", "$st", "$f", "$g", "$p", "$sha", "$size", "$b", "$t"];
        for (var i = 0; i < names.Length; i++)
            command.Parameters.Add(new SqliteParameter(names[i], values[i] ?? DBNull.Value));
        command.ExecuteNonQuery();
    }

    public void Remove(long songId)
    {
        using var connection = database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM level WHERE song_id = $s;";
        command.Parameters.AddWithValue("$s", songId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Fajl je upravo <b>ponovo</b> upisan — nova veličina i vreme izmene upisuju se u pesmu i u parove
    /// u kojima se ona javlja, u jednoj transakciji.
    /// </summary>
    public void FileWritten(long songId, long size, long modified)
    {
        using var connection = database.Open();
        // All three updates commit together, so the song row and both sides of its pairs never
        // disagree about size and modification time.
        using var transaction = connection.BeginTransaction();
        foreach (var sql in (string[])[
            "UPDATE song SET size = $size, modified = $mod WHERE id = $id;",
            "UPDATE pair SET a_size = $size, a_modified = $mod WHERE a = $id;",
            "UPDATE pair SET b_size = $size, b_modified = $mod WHERE b = $id;"])
        {
            using var command = connection.CreateCommand();
            // Each command must be enlisted in the transaction explicitly, or executing it on this
            // connection fails while the transaction is open.
            command.Transaction = transaction;
            command.CommandText = sql;
            command.Parameters.AddWithValue("$size", size);
            command.Parameters.AddWithValue("$mod", modified);
            command.Parameters.AddWithValue("$id", songId);
            command.ExecuteNonQuery();
        }
        // If any update throws, Commit is skipped and disposing the transaction rolls everything
        // back.
        transaction.Commit();
    }
}
