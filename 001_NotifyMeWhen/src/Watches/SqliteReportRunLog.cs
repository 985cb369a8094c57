/*
 * Keeps a log of report runs in a SQLite table, one row per run keyed by its Id. Each public
 * method opens its own connection from the injected connection-string function and closes it
 * before returning. Times are stored as fixed-format UTC text, so text equality and text ordering
 * match the instants they stand for. Each run's delivery list goes into a single JSON column. The
 * table has to exist, which EnsureTableCreated sees to, before the other methods can read or write
 * it.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;

namespace NotifyMeWhen.Watches;

/// <summary>
/// The per-service log of report runs, in its own <c>ReportRuns</c> table of
/// <c>Monitors.db3</c>.
/// </summary>
public sealed class SqliteReportRunLog : IReportRunLog
{
    /// <summary>
    /// Opens the database connection - injected so a run log can be pointed
    /// at a database of its own.
    /// </summary>
    private readonly Func<string> _connectionString;

    /// <summary>The shared database - <c>Monitors.db3</c> in the local database path.</summary>
    public SqliteReportRunLog()
        : this(() => $"Data Source={Path.Combine(Settings.x.LocalDatabasePath, "Monitors.db3")}") { }

    /// <summary>
    /// The function is called again on every Open, so the connection string is read anew for each
    /// operation.
    /// </summary>
    public SqliteReportRunLog(Func<string> connectionString) => _connectionString = connectionString;

    /// <summary>Creates the <c>ReportRuns</c> table if it doesn't exist. Idempotent.</summary>
    public void EnsureTableCreated()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            CREATE TABLE IF NOT EXISTS ReportRuns (
                Id             TEXT PRIMARY KEY,
                WatchId        TEXT NOT NULL,
                OccurrenceUtc  TEXT NOT NULL,
                StartedUtc     TEXT NOT NULL,
                EndedUtc       TEXT NULL,
                Rows           INTEGER NOT NULL,
                Columns        INTEGER NOT NULL,
                FileBytes      INTEGER NOT NULL,
                FileName       TEXT NULL,
                FolderPath     TEXT NULL,
                Outcome        TEXT NOT NULL,
                Error          TEXT NULL,
                DeliveriesJson TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS IX_ReportRuns_Watch ON ReportRuns (WatchId, StartedUtc);
            """;
        // The index on (WatchId, StartedUtc) serves the per-watch lookups, which all filter on
        // WatchId and sort by StartedUtc.
        command.ExecuteNonQuery();
    }

    private SqliteConnection Open()
    {
        // The caller owns the returned connection and disposes it through its own using.
        var connection = new SqliteConnection(_connectionString());
        connection.Open();
        return connection;
    }

    /// <summary>
    /// An instant with any offset is first converted to UTC and always written with seven fraction
    /// digits and a Z. The same instant therefore always gives the same text, and later instants
    /// sort after earlier ones as strings.
    /// </summary>
    private static string T(DateTimeOffset v)
        => v.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Both styles together make the parsed value carry a zero offset, matching how T wrote it.
    /// </summary>
    private static DateTimeOffset P(string v)
        => DateTimeOffset.Parse(v, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

    public bool HasRunFor(string watchId, DateTimeOffset occurrenceUtc)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // The occurrence is compared as text, so it matches only because Save wrote it through the
        // same T formatting.
        command.CommandText = "SELECT COUNT(*) FROM ReportRuns WHERE WatchId = $w AND OccurrenceUtc = $o;";
        command.Parameters.AddWithValue("$w", watchId);
        command.Parameters.AddWithValue("$o", T(occurrenceUtc));
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
    }

    public void Save(ReportRunRecord run)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // The statement is an upsert on Id. A second Save with the same Id updates the end time,
        // counts, file, outcome, error and deliveries. WatchId, OccurrenceUtc and StartedUtc keep
        // the values from the first insert.
        command.CommandText =
            """
            INSERT INTO ReportRuns (Id, WatchId, OccurrenceUtc, StartedUtc, EndedUtc, Rows, Columns, FileBytes, FileName, FolderPath, Outcome, Error, DeliveriesJson)
            VALUES ($id, $w, $o, $s, $e, $rows, $cols, $bytes, $file, $folder, $outcome, $error, $deliveries)
            ON CONFLICT(Id) DO UPDATE SET
                EndedUtc = excluded.EndedUtc, Rows = excluded.Rows, Columns = excluded.Columns, FileBytes = excluded.FileBytes,
                FileName = excluded.FileName, FolderPath = excluded.FolderPath, Outcome = excluded.Outcome, Error = excluded.Error,
                DeliveriesJson = excluded.DeliveriesJson;
            """;
        command.Parameters.AddWithValue("$id", run.Id);
        command.Parameters.AddWithValue("$w", run.WatchId);
        command.Parameters.AddWithValue("$o", T(run.OccurrenceUtc));
        command.Parameters.AddWithValue("$s", T(run.StartedUtc));
        // A run with no end time yet is stored as NULL, not as text.
        command.Parameters.AddWithValue("$e", run.EndedUtc.HasValue ? T(run.EndedUtc.Value) : DBNull.Value);
        command.Parameters.AddWithValue("$rows", run.Rows);
        command.Parameters.AddWithValue("$cols", run.Columns);
        command.Parameters.AddWithValue("$bytes", run.FileBytes);
        command.Parameters.AddWithValue("$file", run.FileName ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$folder", run.FolderPath ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$outcome", run.Outcome);
        command.Parameters.AddWithValue("$error", run.Error ?? (object)DBNull.Value);
        // The delivery list is stored whole as JSON and replaced whole on each update.
        command.Parameters.AddWithValue("$deliveries", JsonConvert.SerializeObject(run.Deliveries));
        command.ExecuteNonQuery();
    }

    private List<ReportRunRecord> Query(string where, string watchId, int? limit = null)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // The where text is spliced into the SQL as it stands, while the watch id goes in as a
        // parameter. Rows come newest first, and for equal StartedUtc values rowid puts the
        // later-inserted row first.
        command.CommandText =
            "SELECT Id, WatchId, OccurrenceUtc, StartedUtc, EndedUtc, Rows, Columns, FileBytes, FileName, FolderPath, Outcome, Error, DeliveriesJson "
            + "FROM ReportRuns WHERE WatchId = $w " + where + " ORDER BY StartedUtc DESC, rowid DESC"
            + (limit.HasValue ? " LIMIT " + limit.Value.ToString(CultureInfo.InvariantCulture) : "") + ";";
        command.Parameters.AddWithValue("$w", watchId);

        var runs = new List<ReportRunRecord>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // A DeliveriesJson of "null" reads back as an empty list instead of null.
            runs.Add(new ReportRunRecord
            {
                Id = reader.GetString(0),
                WatchId = reader.GetString(1),
                OccurrenceUtc = P(reader.GetString(2)),
                StartedUtc = P(reader.GetString(3)),
                EndedUtc = reader.IsDBNull(4) ? null : P(reader.GetString(4)),
                Rows = reader.GetInt32(5),
                Columns = reader.GetInt32(6),
                FileBytes = reader.GetInt64(7),
                FileName = reader.IsDBNull(8) ? null : reader.GetString(8),
                FolderPath = reader.IsDBNull(9) ? null : reader.GetString(9),
                Outcome = reader.GetString(10),
                Error = reader.IsDBNull(11) ? null : reader.GetString(11),
                Deliveries = JsonConvert.DeserializeObject<List<ReportDeliveryRecord>>(reader.GetString(12))
                    ?? []
            });
        }
        return runs;
    }

    public ReportRunRecord? Latest(string watchId) => Query("", watchId, limit: 1).FirstOrDefault();

    /// <summary>
    /// The LIKE only narrows the rows to those whose JSON contains the text "Pending". HasPending
    /// then decides which runs qualify, and the result is re-sorted oldest first.
    /// </summary>
    public List<ReportRunRecord> WithPendingDeliveries(string watchId)
        => Query("AND DeliveriesJson LIKE '%\"Pending\"%'", watchId).Where(r => r.HasPending).OrderBy(r => r.StartedUtc).ToList();

    /// <summary>
    /// The limit is clamped, so a max of 0 returns at most 1 run and 5000 returns at most 1000.
    /// </summary>
    public List<ReportRunRecord> Recent(string watchId, int max)
        => Query("", watchId, limit: Math.Clamp(max, 1, 1000));

    public List<ReportRunRecord> Prune(string watchId, int keep)
    {
        var all = Query("", watchId); // newest first
        // At least one run is always kept. With five runs and keep 3, the two oldest are deleted
        // and returned; with keep 0, all but the newest are.
        var expired = all.Skip(Math.Max(1, keep)).ToList();
        Delete(expired);
        return expired;
    }

    public List<ReportRunRecord> DeleteAll(string watchId)
    {
        var all = Query("", watchId);
        Delete(all);
        return all;
    }

    /// <summary>Deletes the given runs over one connection for the whole batch.</summary>
    private void Delete(List<ReportRunRecord> runs)
    {
        // An empty batch returns without opening a connection.
        if (runs.Count == 0) return;
        using var connection = Open();
        // Each run is deleted by its own parameterized command over the shared connection.
        foreach (var run in runs)
        {
            using var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM ReportRuns WHERE Id = $id;";
            command.Parameters.AddWithValue("$id", run.Id);
            command.ExecuteNonQuery();
        }
    }
}
