/*
 * Runtime for a watch on transaction-log reuse and long-open transactions across online databases.
 * Each check reads log_reuse_wait_desc from sys.databases and the long-open user transactions,
 * plus the Percent Log Used counter when that option is on. A log is reported only once the same
 * wait reason has lasted longer than LogMinutes. The moment each reason was first seen is kept in
 * the watch state as JSON, so counting survives a restart. Two ProblemSet fields, held in this
 * runtime object, decide which logs and sessions are new and when they have all cleared; new
 * problems and all-clear changes each produce one alert for logs and one for transactions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Watches every database on the server: tracks how long each transaction log has been held and which transactions have been open too long.
/// </summary>
public sealed class SqlLogReuseRuntime : SqlHealthRuntime
{
    private const string SinceKey = "logreuseSince";
    /// <summary>
    /// The minutes a log may stay held, and a transaction may stay open, before being reported;
    /// both are clamped to 1..100000.
    /// </summary>
    private readonly int _logMinutes;
    private readonly int _txMinutes;
    private readonly bool _showPercent;

    /// <summary>
    /// Every online database except tempdb and database snapshots.
    /// </summary>
    public const string DatabasesSql =
        "SELECT name, log_reuse_wait_desc, recovery_model_desc FROM sys.databases " +
        "WHERE database_id <> 2 AND state = 0 AND source_database_id IS NULL";

    /// <summary>
    /// How full each database's log is, as a percentage of its configured size.
    /// </summary>
    public const string LogPercentSql =
        "SELECT RTRIM(instance_name) AS db, cntr_value\r\n" +
        "FROM sys.dm_os_performance_counters\r\n" +
        "WHERE counter_name = 'Percent Log Used' AND object_name LIKE '%:Databases%' AND instance_name <> '_Total'";

    // Two separate problem sets on the same watch: stuck logs and long open transactions are reported apart.
    private readonly ProblemSet _logs = new ProblemSet();
    /// <summary>
    /// Keyed by session id as invariant-culture text, so the same session stays the same problem
    /// across checks.
    /// </summary>
    private readonly ProblemSet _transactions = new ProblemSet();

    public SqlLogReuseRuntime(WatchConfig config, Func<string, CancellationToken, Task<DataTable>>? query = null)
        : base(config, query)
    {
        var settings = new WatchSettings(config);
        // A saved 0 becomes 1; a missing setting gives 30.
        _logMinutes = Math.Clamp(settings.Int("LogMinutes", 30), 1, 100000);
        _txMinutes = Math.Clamp(settings.Int("TxMinutes", 60), 1, 100000);
        _showPercent = settings.Bool("ShowLogPercent", true);
    }

    protected override string Permission => "VIEW SERVER STATE";

    /// <summary>
    /// The user transactions (read/write or distributed) that have been open longer than a given number of minutes, oldest first and at most ten, excluding this connection's own.
    /// </summary>
    public static string TransactionsSql(int minutes) =>
        "SELECT TOP (10) s.session_id, DATEDIFF(MINUTE, t.transaction_begin_time, GETDATE()) AS age_min," +
        " s.login_name, s.host_name, s.program_name, DB_NAME(s.database_id) AS db\r\n" +
        "FROM sys.dm_tran_active_transactions AS t\r\n" +
        "JOIN sys.dm_tran_session_transactions AS st ON st.transaction_id = t.transaction_id\r\n" +
        "JOIN sys.dm_exec_sessions AS s ON s.session_id = st.session_id\r\n" +
        "WHERE s.is_user_process = 1 AND s.session_id <> @@SPID AND t.transaction_type IN (1, 4)\r\n" +
        "  AND t.transaction_begin_time < DATEADD(MINUTE, -" + minutes + ", GETDATE())\r\n" +
        "ORDER BY t.transaction_begin_time";

    /// <summary>
    /// SQL Server's log_reuse_wait_desc values, phrased for someone reading one email; null when the log isn't held.
    /// </summary>
    public static string? Plain(string reason) => reason.ToUpperInvariant() switch
    {
        "NOTHING" or "CHECKPOINT" => null,
        "LOG_BACKUP" => "waiting for a log backup (the database is in FULL recovery and its log is not being backed up)",
        "ACTIVE_TRANSACTION" => "an open transaction is holding the log",
        "AVAILABILITY_REPLICA" or "AG_REPLICATION" => "an Availability Group replica has not caught up with the log",
        "REPLICATION" => "replication has not read the log yet",
        "DATABASE_MIRRORING" => "database mirroring has not caught up with the log",
        "ACTIVE_BACKUP_OR_RESTORE" => "a backup or restore is running",
        "DATABASE_SNAPSHOT_CREATION" => "a database snapshot is being created",
        "LOG_SCAN" or "SLOG_SCAN" => "a log scan is running",
        "OLDEST_PAGE" => "waiting for the oldest dirty page to be written (indirect checkpoint)",
        "XTP_CHECKPOINT" => "an in-memory OLTP checkpoint is pending",
        "" => null,
        _ => reason.ToLowerInvariant().Replace('_', ' '),
    };

    protected override async Task<WatchCheckResult> CheckCoreAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        // Rows with a blank name are dropped.
        var databases = await QueryAsync(DatabasesSql, ct);
        var dbs = databases.Rows.Cast<DataRow>()
            .Select(r => (Name: WatchSql.Str(r[0]), Reason: WatchSql.Str(r[1]), Recovery: WatchSql.Str(r[2])))
            .Where(d => d.Name.Length > 0)
            .ToList();

        // The limit is built into the query text, so the server returns only transactions already
        // past _txMinutes, oldest first and no more than ten.
        var tx = await QueryAsync(TransactionsSql(_txMinutes), ct);
        var sessions = tx.Rows.Cast<DataRow>()
            .Select(r => (Session: SqlHealth.Long(r[0]), Minutes: SqlHealth.Long(r[1]), Login: WatchSql.Str(r[2]), Host: WatchSql.Str(r[3]), Program: WatchSql.Str(r[4]), Db: WatchSql.Str(r[5])))
            .ToList();

        // How full the logs are: an extra query only when the option's on, not worth failing the whole check for.
        var percent = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        if (_showPercent)
        {
            // Any failure here is swallowed, leaving the percentages out of the lines, except
            // cancellation and a permission-denied error, which still propagate.
            try
            {
                var used = await QueryAsync(LogPercentSql, ct);
                foreach (DataRow r in used.Rows)
                {
                    // Keyed by the counter's instance name, trimmed by RTRIM in the query, and
                    // looked up below by database name, ignoring case.
                    percent[WatchSql.Str(r[0])] = SqlHealth.Long(r[1]);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException && !SqlHealth.IsPermissionDenied(ex))
            {
            }
        }

        var since = LoadSince(ctx.State.Get(SinceKey));
        var logIssues = new List<(string Name, string Line, TimeSpan Age)>();
        // Holds only databases whose log is held right now. A database whose log was freed is
        // forgotten, and if it is held again later its count starts from zero.
        var stillSince = new Dictionary<string, (string Reason, DateTimeOffset Began)>(StringComparer.OrdinalIgnoreCase);
        foreach (var db in dbs)
        {
            var plain = Plain(db.Reason);
            // NOTHING, CHECKPOINT and an empty reason give null here, so those databases are never
            // counted.
            if (plain is null)
            {
                continue;
            }

            // Counted from when the watch first saw this exact reason, or from the saved moment after a restart.
            var began = since.TryGetValue(db.Name, out var saved) && saved.Reason.Equals(db.Reason, StringComparison.OrdinalIgnoreCase)
                ? saved.Began : now;
            stillSince[db.Name] = (db.Reason, began);
            // With LogMinutes 30, a LOG_BACKUP wait first seen 20 minutes ago is skipped, and
            // reported once it reaches 30. If the reason changes to ACTIVE_TRANSACTION, began
            // resets to now and the 30 minutes start again.
            var age = now - began;
            if (age < TimeSpan.FromMinutes(_logMinutes))
            {
                continue;
            }

            // pct stays 0 when the counter had no row, which is why the next line checks
            // ContainsKey before showing a percentage.
            percent.TryGetValue(db.Name, out var pct);
            var line = $"{db.Name}: {plain}, for {WatchText.Duration(age)}" + (percent.ContainsKey(db.Name) ? $" (log {pct}% used)" : string.Empty);
            logIssues.Add((db.Name, line, age));
        }

        // A test check doesn't save the started times, so it doesn't start or move the real
        // counts.
        if (!ctx.IsTest)
        {
            ctx.State.Set(SinceKey, JsonSerializer.Serialize(stillSince.ToDictionary(
                kv => kv.Key,
                kv => new[] { kv.Value.Reason, kv.Value.Began.ToString("O", CultureInfo.InvariantCulture) })));
        }

        // Only logs already past the limit are passed in, so a log held for less than LogMinutes
        // counts as no problem.
        var logChange = _logs.Update(logIssues.Select(h => h.Name));
        var txChange = _transactions.Update(sessions.Select(t => t.Session.ToString(CultureInfo.InvariantCulture)));

        var events = new List<WatchEvent>();
        if (logChange.New.Count > 0)
        {
            // Matched ignoring case, as the database names are compared everywhere else.
            var stuck = logIssues.Where(h => logChange.New.Contains(h.Name, StringComparer.OrdinalIgnoreCase)).ToList();
            var lines = new List<string> { "Limit: " + WatchText.Duration(TimeSpan.FromMinutes(_logMinutes)) };
            lines.AddRange(WatchText.Capped(stuck.Select(h => h.Line).ToList(), 10));
            events.Add(WatchText.Alert(ctx, SecurityLines.Plural(stuck.Count, "transaction log", "transaction logs") + " on " + ServerConfig + " can't be reused", lines));
        }
        else if (logChange.AllClear)
        {
            events.Add(WatchText.Alert(ctx, "transaction logs on " + ServerConfig + " can be reused again", null));
        }

        if (txChange.New.Count > 0)
        {
            var longTx = sessions.Where(t => txChange.New.Contains(t.Session.ToString(CultureInfo.InvariantCulture))).ToList();
            var lines = new List<string> { "Limit: " + WatchText.Duration(TimeSpan.FromMinutes(_txMinutes)) };
            // With IncludeDetails, each line adds the login, host, program and database; without
            // it, only the session id and how long the transaction has been open.
            lines.AddRange(WatchText.Capped(longTx.Select(t =>
                IncludeDetails
                    ? $"Session {t.Session}: open for {WatchText.Duration(TimeSpan.FromMinutes(t.Minutes))}, {t.Login} from {t.Host} using {t.Program} in {t.Db}"
                    : $"Session {t.Session}: open for {WatchText.Duration(TimeSpan.FromMinutes(t.Minutes))}").ToList(), 8));
            events.Add(WatchText.Alert(ctx, $"{SecurityLines.Plural(longTx.Count, "transaction", "transactions")} on {ServerConfig} open for over {WatchText.Duration(TimeSpan.FromMinutes(_txMinutes))}", lines));
        }
        else if (txChange.AllClear)
        {
            events.Add(WatchText.Alert(ctx, "no transaction on " + ServerConfig + " is open too long any more", null));
        }

        var detail = $"{logIssues.Count} log(s) held over {_logMinutes} min, {sessions.Count} transaction(s) open over {_txMinutes} min";
        var outEvents = events.Count > 0 ? events : null;
        // The state is Alert whenever any log or transaction is over its limit, even with no email
        // this time. For example, a log already reported on an earlier check keeps the state Alert
        // with no new event.
        return logIssues.Count > 0 || sessions.Count > 0 ? WatchCheckResult.Alert(detail, outEvents) : WatchCheckResult.Ok(detail, outEvents);
    }

    /// <summary>
    /// Database name to the reason and when that exact reason was first seen; a changed reason starts counting again.
    /// </summary>
    private static Dictionary<string, (string Reason, DateTimeOffset Began)> LoadSince(string? json)
    {
        var result = new Dictionary<string, (string, DateTimeOffset)>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(json))
        {
            return result;
        }

        try
        {
            // Deserialization completes before the loop, so malformed JSON leaves the result
            // empty. Entries that are null, not exactly two long, or carry an unparseable time are
            // skipped one by one.
            foreach (var pair in JsonSerializer.Deserialize<Dictionary<string, string[]?>>(json) ?? new())
            {
                if (pair.Value is { Length: 2 } both && DateTimeOffset.TryParse(both[1], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var began))
                {
                    // A null reason becomes empty, which can't match a held reason, so that
                    // database's count restarts.
                    result[pair.Key] = (both[0] ?? string.Empty, began);
                }
            }
        }
        catch (JsonException)
        {
        }

        return result;
    }
}
