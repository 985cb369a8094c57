using System.Text;
using Microsoft.Data.Sqlite;
using RabbitMQ.Client;
using TelteFen.RabbitMQ.Utilities.Wolverine;

namespace NotifyMeWhen.Service.Tests;

/// <summary>Reads the service's notification outbox (PendingNotifications.db3) and peeks at the
/// relay's queue on the local broker.</summary>
internal static class Outbox
{
    private static SqliteConnection Open()
    {
        var conn = new SqliteConnection($"Data Source={Path.Combine(Settings.x.LocalDatabasePath, "PendingNotifications.db3")}");
        conn.Open();
        return conn;
    }

    /// <summary>"Status/Attempts" of the row, or null when there is none.</summary>
    public static string? Row(string correlationId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Status || '/' || Attempts FROM PendingNotifications WHERE CorrelationId = $id;";
        cmd.Parameters.AddWithValue("$id", correlationId);
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>Backdates a row and sets its attempt count.</summary>
    public static void Age(string correlationId, TimeSpan age, int attempts)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE PendingNotifications SET CreatedUtc = $created, Attempts = $attempts WHERE CorrelationId = $id;";
        cmd.Parameters.AddWithValue("$created", (DateTime.UtcNow - age).ToString("O"));
        cmd.Parameters.AddWithValue("$attempts", attempts);
        cmd.Parameters.AddWithValue("$id", correlationId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>How many notices in the outbox carry this text (a subject, say).</summary>
    public static long Count(string text)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM PendingNotifications WHERE instr(MessageJson, $text) > 0;";
        cmd.Parameters.AddWithValue("$text", text);
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>Polls until the condition holds or the time is up; returns the last answer.</summary>
    public static async Task<bool> Eventually(Func<Task<bool>> condition, int seconds = 15)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition() && DateTime.UtcNow < until)
            await Task.Delay(250);
        return await condition();
    }

    /// <summary>Whether the relay's queue on localhost holds a message naming this id. Messages are
    /// read without acknowledging them, so closing the channel puts them back.</summary>
    public static async Task<bool> QueueHolds(string correlationId)
    {
        await using var conn = await new ConnectionFactory { HostName = "localhost" }.CreateConnectionAsync();
        await using var channel = await conn.CreateChannelAsync();
        while (await channel.BasicGetAsync(NotifyMeWhenPublisherExtensions.NotificationQueue, autoAck: false) is { } got)
            if (Encoding.UTF8.GetString(got.Body.Span).Contains(correlationId))
                return true;
        return false;
    }

    /// <summary>Sets the licence stand-in licensed until disposed (a test's own call).</summary>
    public static IDisposable Licensed()
    {
        Licensing.AppLicense.Core.SetLicensedForTest(true);
        return new Revert(() => Licensing.AppLicense.Core.SetLicensedForTest(false));
    }

    private sealed class Revert(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }
}
