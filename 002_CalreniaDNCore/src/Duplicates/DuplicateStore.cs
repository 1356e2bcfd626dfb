using System.Globalization;
using Calrenia.DN.Core.Data;
using Calrenia.DN.Core.Measure;
using Microsoft.Data.Sqlite;

namespace Calrenia.DN.Core.Duplicates;

/// <summary>
/// The detector's reads from the library plus its writes: pair verdicts, settings and
/// records of removed files.
/// </summary>
public sealed class DuplicateStore
{
    public DuplicateStore(Database database) => Database = database;

    public Database Database { get; }

    /// <summary>
    /// Every file that is present -- on the disk it records, at the size and time it
    /// records -- and measured with a fingerprint. A file whose measurement is missing,
    /// failed, or stale is simply not a candidate.
    /// </summary>
    public IReadOnlyList<DupSong> Songs()
    {
        using var connection = Database.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT s.id, s.folder_id, s.path, s.size, s.modified, s.artist, s.title, s.album, s.bitrate_kbps, s.sample_rate, s.bits, s.channels,
                   m.duration_ms, m.score, m.problems, m.bandwidth_hz, m.bandwidth, m.integrated_lufs, m.true_peak, m.leading_ms, m.trailing_ms
            FROM song s JOIN measure m ON m.song_id = s.id
            WHERE s.present = 1 AND m.size = s.size AND m.modified = s.modified AND m.version = $v AND m.error IS NULL AND m.fingerprint IS NOT NULL
            ORDER BY s.id;
            """;
        // Measurements of any other version are treated like missing ones, so files measured under
        // it drop out of the candidates until measured again.
        command.Parameters.AddWithValue("$v", Measurement.CurrentVersion);

        using var reader = command.ExecuteReader();
        var songs = new List<DupSong>();
        // Rows arrive ordered by song id, so the list is in id order.
        while (reader.Read())
        {
            songs.Add(new DupSong(
                Id: reader.GetInt64(0),
                FolderId: reader.GetInt64(1),
                Path: reader.GetString(2),
                Size: reader.GetInt64(3),
                Modified: reader.GetInt64(4),
                Artist: Text(5),
                Title: Text(6),
                Album: Text(7),
                BitrateKbps: Int(8),
                SampleRate: Int(9),
                Bits: Int(10),
                Channels: Int(11),
                DurationMs: reader.GetInt32(12),
                Score: Real(13),
                Problems: Text(14),
                BandwidthHz: Real(15),
                Bandwidth: (BandwidthKind)reader.GetInt32(16),
                IntegratedLufs: Real(17),
                TruePeakDbtp: Real(18),
                LeadingMs: reader.GetInt32(19),
                TrailingMs: reader.GetInt32(20)));

            // Nullable readers for columns that may be NULL; the duration, bandwidth kind and
            // silence columns are read directly and so must never be NULL in a matching row.
            int? Int(int i) => reader.IsDBNull(i) ? null : reader.GetInt32(i);
            double? Real(int i) => reader.IsDBNull(i) ? null : reader.GetDouble(i);
            string? Text(int i) => reader.IsDBNull(i) ? null : reader.GetString(i);
        }

        return songs;
    }

    /// <summary>A file's fingerprint, for confirming a pair once its signatures suggest one.</summary>
    public AudioFingerprint? Fingerprint(long songId)
    {
        using var connection = Database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT fingerprint FROM measure WHERE song_id = $id;";
        command.Parameters.AddWithValue("$id", songId);
        // Null when the file has no measure row or no fingerprint; unlike Songs, this does not
        // check that the measurement is current.
        return command.ExecuteScalar() is byte[] blob ? AudioFingerprint.Deserialize(blob) : null;
    }

    /// <summary>
    /// Every verdict previously recorded against the files as they currently are. A pair
    /// whose file has changed since counts as having no verdict: its record is kept, but
    /// the files must be judged again.
    /// </summary>
    public List<PairResult> Pairs(IReadOnlyDictionary<long, DupSong> songs)
    {
        using var connection = Database.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT a, b, a_size, a_modified, b_size, b_modified, relation, ber, offset_frames, coverage, evidence FROM pair WHERE rules = $r;";
        // Only verdicts saved under the current rules are read; SavePairs always writes them, so
        // rows from other rules are ignored here and replaced on the next save of that pair.
        command.Parameters.AddWithValue("$r", FingerprintMatcher.RulesVersion);

        using var reader = command.ExecuteReader();
        var pairs = new List<PairResult>();

        while (reader.Read())
        {
            // A verdict counts only if both files are still candidates and each matches the size
            // and modified time stored with the verdict; otherwise the row is skipped but left in
            // the table, so it is overwritten when the pair is judged again.
            if (!songs.TryGetValue(reader.GetInt64(0), out var a) || !songs.TryGetValue(reader.GetInt64(1), out var b)
                || a.Size != reader.GetInt64(2) || a.Modified != reader.GetInt64(3)
                || b.Size != reader.GetInt64(4) || b.Modified != reader.GetInt64(5))
            {
                continue;
            }

            pairs.Add(new(a.Id, b.Id, (RecordingRelation)reader.GetInt32(6),
                reader.IsDBNull(7) ? null : reader.GetDouble(7), reader.GetInt32(8), reader.GetDouble(9), reader.GetString(10)));
        }

        return pairs;
    }

    /// <summary>Records a batch of verdicts, replacing whatever earlier ones said about each pair.</summary>
    public void SavePairs(IReadOnlyCollection<(PairResult Pair, DupSong A, DupSong B)> pairs)
    {
        // An empty batch opens no connection.
        if (pairs.Count == 0)
        {
            return;
        }

        using var connection = Database.Open();
        // One transaction for the batch: either every verdict is written or none are.
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            INSERT INTO pair (a, b, a_size, a_modified, b_size, b_modified, rules, relation, ber, offset_frames, coverage, evidence)
            VALUES ($a, $b, $as, $am, $bs, $bm, $r, $rel, $ber, $off, $cov, $ev)
            ON CONFLICT (a, b) DO UPDATE SET a_size = excluded.a_size, a_modified = excluded.a_modified, b_size = excluded.b_size,
                b_modified = excluded.b_modified, rules = excluded.rules, relation = excluded.relation, ber = excluded.ber,
                offset_frames = excluded.offset_frames, coverage = excluded.coverage, evidence = excluded.evidence;
            """;
        // Parameters are created once and only their values change per row, so one prepared
        // statement serves the whole batch.
        foreach (var parameter in new[] { "$a", "$b", "$as", "$am", "$bs", "$bm", "$r", "$rel", "$ber", "$off", "$cov", "$ev" })
        {
            command.Parameters.Add(new SqliteParameter(parameter, null));
        }

        foreach (var (pair, a, b) in pairs)
        {
            // Order must match the parameter names added above, since values are assigned by
            // position; the sizes and times stored are those of the files as passed in, which is
            // what Pairs later checks against.
            object?[] values = [pair.A, pair.B, a.Size, a.Modified, b.Size, b.Modified, FingerprintMatcher.RulesVersion,
                (int)pair.Relation, pair.BitErrorRate, pair.OffsetFrames, pair.Coverage, pair.Evidence];
            // A null bit error rate is stored as NULL, not skipped, so an update clears any
            // earlier value.
            for (var i = 0; i < values.Length; i++) command.Parameters[i].Value = values[i] ?? DBNull.Value;
            command.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    public string? Setting(string name) => Settings.Get(Database, name);

    public void SetSetting(string name, string value) => Settings.Set(Database, name, value);

    /// <summary>
    /// Records that a file was removed in favour of another one, and drops its row from
    /// the library so it stops being considered.
    /// </summary>
    public void Deleted(DupSong weak, DupSong kept, string reason, bool automatic)
    {
        using var connection = Database.Open();
        // The record and the removal commit together, so a file never leaves the library without
        // its deletion being recorded, nor the reverse.
        using var transaction = connection.BeginTransaction();

        using (var record = connection.CreateCommand())
        {
            record.Transaction = transaction;
            record.CommandText =
                "INSERT INTO deleted (path, size, kept, reason, automatic, deleted_utc) VALUES ($p, $s, $k, $r, $a, $t);";
            record.Parameters.AddWithValue("$p", weak.Path);
            record.Parameters.AddWithValue("$s", weak.Size);
            record.Parameters.AddWithValue("$k", kept.Path);
            record.Parameters.AddWithValue("$r", reason);
            record.Parameters.AddWithValue("$a", automatic ? 1 : 0);
            // Round-trip format in UTC and invariant culture keeps the stored time sortable and
            // independent of the machine's locale.
            record.Parameters.AddWithValue("$t", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            record.ExecuteNonQuery();
        }

        using (var drop = connection.CreateCommand())
        {
            drop.Transaction = transaction;
            drop.CommandText = "DELETE FROM song WHERE id = $id;";
            drop.Parameters.AddWithValue("$id", weak.Id);
            drop.ExecuteNonQuery();
        }

        transaction.Commit();
    }
}
