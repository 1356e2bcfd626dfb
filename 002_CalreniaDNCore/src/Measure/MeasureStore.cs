/*
 * Saves and reads song measurements in the SQLite measure table. Save writes every field plus a
 * UTC timestamp in one INSERT OR REPLACE with numbered parameters. Get reads the same columns back
 * only when size and modification time match, so a changed file yields null. Each call opens and
 * disposes its own connection from Database.
 */
using System.Globalization;
using Calrenia.DN.Core.Data;
using Microsoft.Data.Sqlite;

namespace Calrenia.DN.Core.Measure;

/// <summary>
/// Measurements of the songs, one row per song in the <c>measure</c> table.
/// </summary>
public sealed class MeasureStore
{
    /// <summary>
    /// Save's values array and Get's reader indexes follow this order, so a new column must be
    /// added at the same position in all three; measured_utc is written separately and not read
    /// back.
    /// </summary>
    private const string Columns =
        "song_id, size, modified, version, duration_ms, sample_rate, channels, integrated_lufs, range_lu, true_peak, sample_peak, "
        + "max_momentary, clip_events, clipped_samples, dropouts, left_dbfs, right_dbfs, peaks, marks, error, bandwidth_hz, bandwidth, "
        + "leading_ms, trailing_ms, noise_floor, dc_offset, correlation, clicks, cut_start, cut_end, missing_ms, score, problems, "
        + "fingerprint, silence_stale";

    private readonly Database database;

    public MeasureStore(Database database) => this.database = database;

    /// <summary>Inserts or replaces the song's measurement.</summary>
    public void Save(Measurement m)
    {
        using var connection = database.Open();
        using var command = connection.CreateCommand();
        // Same order as Columns, with the timestamp last for measured_utc: 35 column values plus
        // one, 36 in all; the enum is stored as its int.
        object?[] values =
        [
            m.SongId, m.Size, m.Modified, m.Version, m.DurationMs, m.SampleRate, m.Channels, m.IntegratedLufs, m.RangeLu, m.TruePeakDbtp,
            m.SamplePeakDbfs, m.MaxMomentaryLufs, m.ClipEvents, m.ClippedSamples, m.Dropouts, m.LeftDbfs, m.RightDbfs, m.Peaks, m.Marks,
            m.Error, m.BandwidthHz, (int)m.Bandwidth, m.LeadingMs, m.TrailingMs, m.NoiseFloorDbfs, m.DcOffsetPercent, m.Correlation,
            m.Clicks, m.CutStart, m.CutEnd, m.MissingMs, m.Score, m.Problems, m.Fingerprint, m.SilenceStale,
            DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
        ];
        // One name per value, $p0 to $p35, so the placeholder count always follows the array.
        var names = values.Select((_, i) => "$p" + i).ToArray();
        // INSERT OR REPLACE replaces a row that conflicts on a unique or primary key instead of
        // failing.
        command.CommandText = $"INSERT OR REPLACE INTO measure ({Columns}, measured_utc) VALUES ({string.Join(", ", names)});";
        for (var i = 0; i < names.Length; i++)
            command.Parameters.Add(new SqliteParameter(names[i], values[i] ?? DBNull.Value));
        command.ExecuteNonQuery();
    }

    /// <summary>The stored measurement when it belongs to the file at this size and time; otherwise null.</summary>
    public Measurement? Get(long songId, long size, long modified)
    {
        using var connection = database.Open();
        using var command = connection.CreateCommand();
        // All three must match; after the file's size or modification time changes, no row is
        // found and the caller measures again.
        command.CommandText = $"SELECT {Columns} FROM measure WHERE song_id = $id AND size = $size AND modified = $mod;";
        command.Parameters.AddWithValue("$id", songId);
        command.Parameters.AddWithValue("$size", size);
        command.Parameters.AddWithValue("$mod", modified);
        using var r = command.ExecuteReader();
        if (!r.Read())
            return null;

        // Maps SQL NULL to a null double for the nullable columns.
        double? Real(int i) => r.IsDBNull(i) ? null : r.GetDouble(i);
        // The reader indexes follow the order of Columns.
        return new Measurement(
            r.GetInt64(0), r.GetInt64(1), r.GetInt64(2), r.GetInt32(3), r.GetInt32(4), r.GetInt32(5), r.GetInt32(6),
            Real(7), Real(8), Real(9), Real(10), Real(11), r.GetInt32(12), r.GetInt64(13), r.GetInt32(14), Real(15), Real(16),
            (byte[])r[17], (byte[])r[18], r.IsDBNull(19) ? null : r.GetString(19))
        {
            BandwidthHz = Real(20),
            Bandwidth = (BandwidthKind)r.GetInt32(21),
            LeadingMs = r.GetInt32(22),
            TrailingMs = r.GetInt32(23),
            NoiseFloorDbfs = Real(24),
            DcOffsetPercent = r.GetDouble(25),
            Correlation = Real(26),
            Clicks = r.GetInt32(27),
            CutStart = r.GetBoolean(28),
            CutEnd = r.GetBoolean(29),
            MissingMs = r.GetInt32(30),
            Score = Real(31),
            Problems = r.IsDBNull(32) ? null! : r.GetString(32),
            Fingerprint = r.IsDBNull(33) ? null! : (byte[])r[33],
            SilenceStale = r.GetBoolean(34),
        };
    }
}
