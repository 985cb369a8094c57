/*
 * Keeps notifications in a SQLite table, one row per CorrelationId, in PendingNotifications.db3
 * under the configured LocalDatabasePath. EnsureTableCreated has to run before the other methods,
 * each of which opens its own short-lived connection. A publish first inserts the row as Pending,
 * then either marks it Sent or increments its Attempts and stamps LastAttemptUtc.
 * GetOverduePendingAsync hands back the Pending rows still under an attempt limit whose last try,
 * or creation, is old enough to be published again.
 */
using Microsoft.Data.Sqlite;
using NotifyMeWhen.Messages;
using Newtonsoft.Json;

namespace NotifyMeWhen.Notifications;

/// <summary>
/// CorrelationId, MessageJson, Status ("Pending"|"Sent"), Attempts, CreatedUtc, LastAttemptUtc.
/// Every notification is written here <i>before</i> it is published, so a failed publish leaves it
/// as a Pending row that <see cref="Monitoring.PendingNotificationRetryService"/> picks up later
/// instead of losing it.
/// </summary>
public class PendingNotificationRecord
{
    public required string CorrelationId { get; init; }
    public required SendNotificationMessage Message { get; init; }
    /// <summary>
    /// Read straight from the row; it stays zero until RecordAttemptAsync has counted a failed
    /// publish.
    /// </summary>
    public int Attempts { get; init; }
}

public static class PendingNotificationStore
{
    private static string ConnectionString => $"Data Source={Path.Combine(Settings.x.LocalDatabasePath, "PendingNotifications.db3")}";

    /// <summary>Creates the queue table if it doesn't exist yet.</summary>
    public static void EnsureTableCreated()
    {
        // SQLite cannot create the database file inside a missing folder, and CreateDirectory does
        // nothing when the folder already exists.
        Directory.CreateDirectory(Settings.x.LocalDatabasePath);

        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();

        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS PendingNotifications (
                CorrelationId   TEXT PRIMARY KEY,
                MessageJson     TEXT NOT NULL,
                Status          TEXT NOT NULL DEFAULT 'Pending',
                Attempts        INTEGER NOT NULL DEFAULT 0,
                CreatedUtc      TEXT NOT NULL,
                LastAttemptUtc  TEXT NULL
            );
            """;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A re-publish of a row already here (the retry job's) leaves it as it is, so its Attempts
    /// count and CreatedUtc carry on.
    /// </summary>
    public static async Task InsertPendingAsync(SendNotificationMessage message)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync();

        await using var cmd = conn.CreateCommand();
        // Because CorrelationId is the primary key, a row already marked Sent stays Sent, and its
        // stored MessageJson is not replaced.
        cmd.CommandText = """
            INSERT OR IGNORE INTO PendingNotifications (CorrelationId, MessageJson, Status, Attempts, CreatedUtc)
            VALUES ($correlationId, $messageJson, 'Pending', 0, $createdUtc);
            """;
        cmd.Parameters.AddWithValue("$correlationId", message.CorrelationId);
        cmd.Parameters.AddWithValue("$messageJson", JsonConvert.SerializeObject(message));
        // Round-trip UTC text has a fixed width, which lets the overdue query compare these times
        // as plain strings.
        cmd.Parameters.AddWithValue("$createdUtc", DateTime.UtcNow.ToString("O"));
        await cmd.ExecuteNonQueryAsync();
    }

    public static async Task MarkSentAsync(string correlationId)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync();

        await using var cmd = conn.CreateCommand();
        // Attempts and LastAttemptUtc are left untouched, and an unknown CorrelationId simply
        // updates no row without raising an error.
        cmd.CommandText = "UPDATE PendingNotifications SET Status = 'Sent' WHERE CorrelationId = $correlationId;";
        cmd.Parameters.AddWithValue("$correlationId", correlationId);
        await cmd.ExecuteNonQueryAsync();
    }

    public static async Task RecordAttemptAsync(string correlationId)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync();

        await using var cmd = conn.CreateCommand();
        // Status stays Pending, so the row is retried until its growing Attempts count reaches the
        // maxAttempts given to GetOverduePendingAsync.
        cmd.CommandText = """
            UPDATE PendingNotifications
            SET Attempts = Attempts + 1, LastAttemptUtc = $now
            WHERE CorrelationId = $correlationId;
            """;
        cmd.Parameters.AddWithValue("$correlationId", correlationId);
        cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O"));
        await cmd.ExecuteNonQueryAsync();
    }

    public static async Task<List<PendingNotificationRecord>> GetOverduePendingAsync(TimeSpan minAge, int maxAttempts)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync();

        await using var cmd = conn.CreateCommand();
        // A row is due once its last try, or its creation if it was never tried, is at least
        // minAge old; with minAge at five minutes, a try three minutes ago is skipped and one six
        // minutes ago is returned.
        cmd.CommandText = """
            SELECT CorrelationId, MessageJson, Attempts
            FROM PendingNotifications
            WHERE Status = 'Pending' AND Attempts < $maxAttempts
              AND COALESCE(LastAttemptUtc, CreatedUtc) <= $cutoff;
            """;
        cmd.Parameters.AddWithValue("$maxAttempts", maxAttempts);
        // The cutoff is written in the same round-trip format as the stored times, so the text
        // comparison orders them chronologically.
        cmd.Parameters.AddWithValue("$cutoff", (DateTime.UtcNow - minAge).ToString("O"));

        var results = new List<PendingNotificationRecord>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var correlationId = reader.GetString(0);
            var messageJson = reader.GetString(1);
            var attempts = reader.GetInt32(2);

            // A row whose JSON deserializes to null is skipped rather than failing the batch, and
            // it stays Pending in the table.
            if (JsonConvert.DeserializeObject<SendNotificationMessage>(messageJson) is { } message)
                results.Add(new PendingNotificationRecord { CorrelationId = correlationId, Message = message, Attempts = attempts });
        }

        return results;
    }
}
