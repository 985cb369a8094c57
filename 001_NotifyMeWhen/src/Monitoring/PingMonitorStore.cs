/*
 * Persists ping monitor configurations in a SQLite file named Monitors.db3 under the local
 * database path, one row per monitor keyed by Id. Each call opens its own connection and disposes
 * it afterwards. Every upsert or delete increments a shared change counter, which the hosted
 * service polls to decide when to reload configurations. EnsureTableCreated must run before the
 * other methods, because it creates both the folder and the table they expect.
 */
using Microsoft.Data.Sqlite;

using Newtonsoft.Json;

namespace NotifyMeWhen.Monitoring;

public static class PingMonitorStore
{
    private static int _changeCounter;
    /// <summary>
    /// Read with Volatile so a polling thread sees increments made by Interlocked on other threads.
    /// </summary>
    public static int ChangeCounter => Volatile.Read( ref _changeCounter );
    private static string ConnectionString => $"Data Source={Path.Combine(Settings.x.LocalDatabasePath, "Monitors.db3")}";

    public static void EnsureTableCreated()
    {
        // SQLite creates a missing database file but not missing folders, so the directory is
        // created first.
        Directory.CreateDirectory( Settings.x.LocalDatabasePath );

        using var conn = new SqliteConnection( ConnectionString );
        conn.Open();

        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
                          CREATE TABLE IF NOT EXISTS PingMonitors (
                              Id               TEXT PRIMARY KEY,
                              Name             TEXT NOT NULL,
                              Host             TEXT NOT NULL,
                              IntervalSeconds  INTEGER NOT NULL,
                              TimeoutMs        INTEGER NOT NULL,
                              FailureThreshold INTEGER NOT NULL,
                              WindowSeconds    INTEGER NOT NULL,
                              RecipientsJson   TEXT NOT NULL,
                              NotifyOnRecovery INTEGER NOT NULL,
                              Enabled          INTEGER NOT NULL,
                              CreatedUtc       TEXT NOT NULL
                          );
                          """;
        // IF NOT EXISTS makes this a no-op on later runs, so it can be called at every startup.
        cmd.ExecuteNonQuery();
    }

    public static async Task<List<PingMonitorConfig>> GetAllAsync()
    {
        await using var conn = new SqliteConnection( ConnectionString );
        await conn.OpenAsync();

        await using var cmd = conn.CreateCommand();
        // Sorted case-insensitively by name, so the dashboard order does not depend on
        // capitalisation. CreatedUtc is stored but not read back.
        cmd.CommandText = """
                          SELECT Id, Name, Host, IntervalSeconds, TimeoutMs, FailureThreshold, WindowSeconds,
                                 RecipientsJson, NotifyOnRecovery, Enabled
                          FROM PingMonitors ORDER BY Name COLLATE NOCASE;
                          """;

        var results = new List<PingMonitorConfig>();

        await using var reader = await cmd.ExecuteReaderAsync();
        while ( await reader.ReadAsync() )
        {
            // Recipients are stored as a JSON array string, and a JSON null becomes an empty list.
            // Booleans are stored as 0/1 integers, and any non-zero value reads as true.
            results.Add( new PingMonitorConfig
            {
                Id = reader.GetString( 0 ),
                Name = reader.GetString( 1 ),
                Host = reader.GetString( 2 ),
                IntervalSeconds = reader.GetInt32( 3 ),
                TimeoutMs = reader.GetInt32( 4 ),
                FailureThreshold = reader.GetInt32( 5 ),
                WindowSeconds = reader.GetInt32( 6 ),
                Recipients = JsonConvert.DeserializeObject<List<string>>( reader.GetString( 7 ) ) ?? new(),
                NotifyOnRecovery = reader.GetInt32( 8 ) != 0,
                Enabled = reader.GetInt32( 9 ) != 0
            } );
        }

        return results;
    }

    public static async Task UpsertAsync( PingMonitorConfig config )
    {
        await using var conn = new SqliteConnection( ConnectionString );
        await conn.OpenAsync();

        await using var cmd = conn.CreateCommand();
        // Inserts a new row or overwrites an existing one with the same Id. CreatedUtc is left out
        // of the update list, so it keeps the time of the first insert.
        cmd.CommandText = """
                          INSERT INTO PingMonitors (Id, Name, Host, IntervalSeconds, TimeoutMs, FailureThreshold, WindowSeconds,
                                                    RecipientsJson, NotifyOnRecovery, Enabled, CreatedUtc)
                          VALUES ($id, $name, $host, $interval, $timeout, $threshold, $window, $recipients, $recovery, $enabled, $created)
                          ON CONFLICT(Id) DO UPDATE SET
                              Name = excluded.Name, Host = excluded.Host, IntervalSeconds = excluded.IntervalSeconds,
                              TimeoutMs = excluded.TimeoutMs, FailureThreshold = excluded.FailureThreshold,
                              WindowSeconds = excluded.WindowSeconds, RecipientsJson = excluded.RecipientsJson,
                              NotifyOnRecovery = excluded.NotifyOnRecovery, Enabled = excluded.Enabled;
                          """;
        cmd.Parameters.AddWithValue( "$id", config.Id );
        cmd.Parameters.AddWithValue( "$name", config.Name );
        cmd.Parameters.AddWithValue( "$host", config.Host );
        cmd.Parameters.AddWithValue( "$interval", config.IntervalSeconds );
        cmd.Parameters.AddWithValue( "$timeout", config.TimeoutMs );
        cmd.Parameters.AddWithValue( "$threshold", config.FailureThreshold );
        cmd.Parameters.AddWithValue( "$window", config.WindowSeconds );
        cmd.Parameters.AddWithValue( "$recipients", JsonConvert.SerializeObject( config.Recipients ) );
        cmd.Parameters.AddWithValue( "$recovery", config.NotifyOnRecovery ? 1 : 0 );
        cmd.Parameters.AddWithValue( "$enabled", config.Enabled ? 1 : 0 );
        cmd.Parameters.AddWithValue( "$created", DateTime.UtcNow.ToString( "O" ) );

        await cmd.ExecuteNonQueryAsync();
        // Incremented only after the write succeeds. If the statement throws, the counter stays
        // the same and no reload is triggered.
        Interlocked.Increment( ref _changeCounter );
    }

    public static async Task<bool> DeleteAsync( string id )
    {
        await using var conn = new SqliteConnection( ConnectionString );
        await conn.OpenAsync();

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM PingMonitors WHERE Id = $id;";
        cmd.Parameters.AddWithValue( "$id", id );

        var deleted = await cmd.ExecuteNonQueryAsync() > 0;
        // The counter moves even when no row matched, which costs one extra reload but never
        // misses a real change.
        Interlocked.Increment( ref _changeCounter );

        return deleted;
    }
}
