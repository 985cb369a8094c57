/*
 * Keeps start/stop watch configs in one SQLite table in Monitors.db3 under
 * Settings.x.LocalDatabasePath, with each call opening and disposing its own connection.
 * EnsureTableCreated creates the directory and table that the other methods assume exist.
 * UpsertAsync and DeleteAsync bump a shared counter after each write. The watcher compares
 * ChangeCounter with the value it last saw and calls GetAllAsync again when they differ, so edits
 * are picked up on the next tick instead of waiting for the 60-second reload.
 */
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;

namespace NotifyMeWhen.Monitoring;

/// <summary>
/// Configured start/stop watches. Lives at the location's local database path
/// (<see cref="Settings.x"/>.LocalDatabasePath): a location's watches travel with its machine rather than
/// with the tenant database.
///
/// Each connection is opened on demand and disposed straight away.
/// </summary>
public static class StartStopWatchStore
{
    // Bumped on every write, so the watcher can notice a config change without reopening the database on
    // every pass of its loop. 1-second ticking and a per-tick SELECT was a connection open per second for
    // settings that change a handful of times a year.
    private static int _changeCounter;
    /// <summary>
    /// Paired with the Interlocked writes, so a reader on another thread sees the latest count.
    /// Only inequality matters: callers never order the values, so wrapping past int.MaxValue still
    /// signals a change.
    /// </summary>
    public static int ChangeCounter => Volatile.Read(ref _changeCounter);

    /// <summary>
    /// Recomputed on every access rather than cached.
    /// </summary>
    private static string ConnectionString =>
        $"Data Source={Path.Combine(Settings.x.LocalDatabasePath, "Monitors.db3")}";

    public static void EnsureTableCreated()
    {
        // SQLite creates a missing database file but not a missing directory, so the folder is
        // made first; this does nothing if it already exists.
        Directory.CreateDirectory(Settings.x.LocalDatabasePath);

        using SqliteConnection connection = new(ConnectionString);
        connection.Open();

        using SqliteCommand cmd = connection.CreateCommand();
        // IF NOT EXISTS makes this safe to run on every start, but it never alters an existing
        // table whose columns differ.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS StartStopWatches (
                Id             TEXT PRIMARY KEY,
                Name           TEXT NOT NULL,
                Kind           TEXT NOT NULL,
                Target         TEXT NOT NULL,
                NotifyOnStart  INTEGER NOT NULL,
                NotifyOnStop   INTEGER NOT NULL,
                CheckSeconds   INTEGER NOT NULL,
                ConfirmSeconds INTEGER NOT NULL,
                RecipientsJson TEXT NOT NULL,
                Enabled        INTEGER NOT NULL,
                CreatedUtc     TEXT NOT NULL
            );
            """;
        cmd.ExecuteNonQuery();
    }

    public static async Task<List<StartStopWatchConfig>> GetAllAsync()
    {
        await using SqliteConnection connection = new(ConnectionString);
        await connection.OpenAsync();

        await using SqliteCommand cmd = connection.CreateCommand();
        // NOCASE sorts names case-insensitively. CreatedUtc is written but not read back.
        cmd.CommandText = """
            SELECT Id, Name, Kind, Target, NotifyOnStart, NotifyOnStop, CheckSeconds, ConfirmSeconds, RecipientsJson, Enabled
            FROM StartStopWatches ORDER BY Name COLLATE NOCASE;
            """;

        List<StartStopWatchConfig> results = [];
        await using SqliteDataReader reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Column indexes follow the SELECT list above. A RecipientsJson value of "null"
            // deserialises to null and becomes an empty list.
            results.Add(new StartStopWatchConfig
            {
                Id = reader.GetString(0),
                Name = reader.GetString(1),
                Kind = reader.GetString(2),
                Target = reader.GetString(3),
                NotifyOnStart = reader.GetInt32(4) != 0,
                NotifyOnStop = reader.GetInt32(5) != 0,
                CheckSeconds = reader.GetInt32(6),
                ConfirmSeconds = reader.GetInt32(7),
                Recipients = JsonConvert.DeserializeObject<List<string>>(reader.GetString(8)) ?? [],
                Enabled = reader.GetInt32(9) != 0,
            });
        }

        return results;
    }

    public static async Task UpsertAsync(StartStopWatchConfig config)
    {
        await using SqliteConnection connection = new(ConnectionString);
        await connection.OpenAsync();

        await using SqliteCommand cmd = connection.CreateCommand();
        // On an existing Id, every column except CreatedUtc is overwritten, so the creation time
        // stays at the first insert and the $created value is discarded on updates.
        cmd.CommandText = """
            INSERT INTO StartStopWatches (Id, Name, Kind, Target, NotifyOnStart, NotifyOnStop, CheckSeconds, ConfirmSeconds,
                                      RecipientsJson, Enabled, CreatedUtc)
            VALUES ($id, $name, $kind, $target, $onStart, $onStop, $check, $confirm, $recipients, $enabled, $created)
            ON CONFLICT(Id) DO UPDATE SET
                Name = excluded.Name, Kind = excluded.Kind, Target = excluded.Target,
                NotifyOnStart = excluded.NotifyOnStart, NotifyOnStop = excluded.NotifyOnStop,
                CheckSeconds = excluded.CheckSeconds, ConfirmSeconds = excluded.ConfirmSeconds,
                RecipientsJson = excluded.RecipientsJson, Enabled = excluded.Enabled;
            """;
        cmd.Parameters.AddWithValue("$id", config.Id);
        cmd.Parameters.AddWithValue("$name", config.Name);
        cmd.Parameters.AddWithValue("$kind", config.Kind);
        cmd.Parameters.AddWithValue("$target", config.Target);
        // Booleans are stored as 1/0, and GetAllAsync reads any non-zero value back as true.
        cmd.Parameters.AddWithValue("$onStart", config.NotifyOnStart != false ? 1 : 0);
        cmd.Parameters.AddWithValue("$onStop", config.NotifyOnStop != false ? 1 : 0);
        cmd.Parameters.AddWithValue("$check", config.CheckSeconds);
        cmd.Parameters.AddWithValue("$confirm", config.ConfirmSeconds);
        cmd.Parameters.AddWithValue("$recipients", JsonConvert.SerializeObject(config.Recipients));
        cmd.Parameters.AddWithValue("$enabled", config.Enabled != false ? 1 : 0);
        cmd.Parameters.AddWithValue("$created", DateTime.UtcNow.ToString("O"));

        await cmd.ExecuteNonQueryAsync();
        // Reached only after the write succeeds; if the command throws, the counter is unchanged
        // and the watcher does not reload early.
        Interlocked.Increment(ref _changeCounter);
    }

    public static async Task<bool> DeleteAsync(string id)
    {
        await using SqliteConnection connection = new(ConnectionString);
        await connection.OpenAsync();

        await using SqliteCommand cmd = connection.CreateCommand();
        cmd.CommandText = "DELETE FROM StartStopWatches WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$id", id);

        // Returns false when no row had that Id. The counter is bumped either way, which at most
        // causes one extra reload.
        bool removed = await cmd.ExecuteNonQueryAsync() > 0;
        Interlocked.Increment(ref _changeCounter);
        return removed;
    }
}
