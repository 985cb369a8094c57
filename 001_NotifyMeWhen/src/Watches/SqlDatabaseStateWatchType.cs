/*
 * Describes a SQL Server watch (fields, title, default settings) and builds the runtime that
 * checks database states. The runtime lists every non-snapshot database in sys.databases that
 * isn't ONLINE and drops the excluded names. Unless IgnoreRestoring is off, it also drops
 * databases in RESTORING. The remaining names go to a ProblemSet that keeps them between checks.
 * Its reported change picks the result: an alert listing newly affected databases, a recovery
 * event when it reports all clear, or otherwise just a status based on how many databases are not
 * online.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Alerts when a database goes <c>OFFLINE</c>, <c>SUSPECT</c>, <c>EMERGENCY</c> or <c>RECOVERY_PENDING</c>.
/// Reads only <c>sys.databases</c>, so it never opens any of the user databases.
/// </summary>
public sealed class SqlDatabaseStateWatchType : IWatchType
{
    public string Type => "sql.dbstate";

    public WatchTypeInfo GetInfo()
    {
        var fields = new List<WatchField> { SqlWatchFields.Server() };
        fields.Add(new WatchField("IgnoreRestoring", "Ignore databases that are restoring", "Bool", "true", null,
            "Log shipping and mirroring secondaries are always in the RESTORING state.", false, null, null));
        fields.Add(new WatchField("Exclude", "Ignore these databases", "Text", "", null,
            "Optional, comma-separated names.", false, null, null));
        fields.Add(SqlWatchFields.Details("database names", defaultOn: true));
        return new WatchTypeInfo(Type, "SQL Server: database offline or suspect",
            "Email when a database goes OFFLINE, SUSPECT, RECOVERY_PENDING or EMERGENCY (or is stuck restoring), and when it is back online.",
            60, 15, fields, null);
    }

    /// <summary>
    /// No settings are checked, so every config is accepted.
    /// </summary>
    public string? Validate(WatchConfig config) => null;

    public IWatchRuntime CreateRuntime(WatchConfig config) => new SqlDatabaseStateRuntime(config);
}

public sealed class SqlDatabaseStateRuntime : SqlWatchRuntime
{
    private readonly bool _ignoreRestoring;
    private readonly HashSet<string> _exclude;
    private readonly ProblemSet _problems = new();

    public SqlDatabaseStateRuntime(WatchConfig config, Func<string, CancellationToken, Task<System.Data.DataTable>>? query = null)
        : base(config, query)
    {
        var s = new WatchSettings(config);
        _ignoreRestoring = s.Bool("IgnoreRestoring", true);
        // The Exclude text is split into names by SqlMore.NameSet. Matching against those names
        // uses whatever comparer that set carries.
        _exclude = SqlMore.NameSet(s.Str("Exclude"));
    }

    public override async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        // In sys.databases, state 0 is ONLINE, and a non-null source_database_id marks a database
        // snapshot, so only real databases that are not online are returned.
        var table = await QueryAsync(
            "SELECT name, state_desc FROM sys.databases WHERE state <> 0 AND source_database_id IS NULL", ct);

        var bad = table.Rows.Cast<System.Data.DataRow>()
            .Select(r => (Name: WatchSql.Str(r[0]), State: WatchSql.Str(r[1])))
            .Where(d => !_exclude.Contains(d.Name))
            .Where(d => !_ignoreRestoring || !d.State.Equals("RESTORING", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // The same ProblemSet instance is updated on every check, so the change it returns depends
        // on the names passed in earlier checks.
        var change = _problems.Update(bad.Select(b => b.Name));
        var answer = bad.Count == 0 ? "Every database is online." : $"{bad.Count} database(s) not online";
        // New problems are checked before all-clear, so a check that reports new names always
        // sends the alert.
        if (change.New.Count > 0)
        {
            // With details on, the alert lists only the newly affected databases and their states
            // (names matched ignoring case), passed through WatchText.Capped with 10. With details
            // off, it gives only their count.
            var detail = IncludeDetails
                ? WatchText.Capped(bad.Where(b => change.New.Contains(b.Name, StringComparer.OrdinalIgnoreCase))
                    .Select(b => $"{b.Name}: {b.State}").ToList(), 10).ToList()
                : new List<string> { $"{change.New.Count} database(s) affected" };
            return WatchCheckResult.Alert(answer, new List<WatchEvent>
            {
                WatchText.Alert(ctx, $"{change.New.Count} database(s) on {ServerConfig} are not online", detail),
            });
        }

        if (change.AllClear)
        {
            return WatchCheckResult.Ok(answer,
                new List<WatchEvent> { WatchText.Alert(ctx, $"every database on {ServerConfig} is online again", null) });
        }

        // With no new names and no all-clear, the status comes from the current count alone, and
        // no event is sent.
        return bad.Count > 0 ? WatchCheckResult.Alert(answer) : WatchCheckResult.Ok(answer);
    }
}
