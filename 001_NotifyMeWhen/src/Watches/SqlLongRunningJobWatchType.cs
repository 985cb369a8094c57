/*
 * Describes a watch for SQL Server Agent jobs that run too long, and builds its runtime. On each
 * check the runtime reads msdb for jobs that started but have not stopped in the latest Agent
 * session, with elapsed minutes worked out on the server. It keeps only jobs whose name contains
 * the filter, and flags those at or over the limit. Flagged job names go to a ProblemSet. Its
 * reported change picks the result: an alert for newly flagged jobs, a recovery event on all
 * clear, or otherwise a status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Alerts when a SQL Server Agent job has been running for longer than it should, so a hung backup or a runaway ETL is
/// found by email instead of the next morning.
/// </summary>
public sealed class SqlLongRunningJobWatchType : IWatchType
{
    public string Type => "sql.longjob";

    public WatchTypeInfo GetInfo()
    {
        var fields = new List<WatchField> { SqlWatchFields.Server() };
        // The 1 to 100000 range on this field matches the clamp the runtime applies.
        fields.Add(new WatchField("MaxMinutes", "Alert when a job has run longer than (minutes)", "Number", "60", null, null, true, 1, 100000));
        fields.Add(new WatchField("JobFilter", "Only jobs whose name contains", "Text", "", null,
            "Optional. Leave empty to watch every job.", false, null, null));
        fields.Add(SqlWatchFields.Details("job names", defaultOn: true));
        return new WatchTypeInfo(Type, "SQL Server: Agent job running too long",
            "Email when a SQL Server Agent job has been running for longer than a limit (a hung backup, a runaway ETL).",
            60, 15, fields, null);
    }

    public string? Validate(WatchConfig config) => null;

    public IWatchRuntime CreateRuntime(WatchConfig config) => new SqlLongRunningJobRuntime(config);
}

public sealed class SqlLongRunningJobRuntime : SqlWatchRuntime
{
    private readonly int _minutes;
    private readonly string _filter;
    private readonly ProblemSet _problems = new();

    public SqlLongRunningJobRuntime(WatchConfig config, Func<string, CancellationToken, Task<System.Data.DataTable>>? query = null)
        : base(config, query)
    {
        var s = new WatchSettings(config);
        // Out-of-range values are pulled into 1 to 100000, so a limit of 0 becomes 1 minute.
        _minutes = Math.Clamp(s.Int("MaxMinutes", 60), 1, 100000);
        _filter = s.Str("JobFilter");
    }

    public override async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        // Only rows from the newest session in msdb.dbo.syssessions are read, because rows from an
        // earlier Agent session can keep a null stop date. DATEDIFF counts minute boundaries on
        // the server clock, not the now argument, so a start at 10:59:50 checked at 11:00:10 gives
        // 1.
        var table = await QueryAsync(
            "SELECT j.name, a.start_execution_date,\r\n" +
            "       DATEDIFF(MINUTE, a.start_execution_date, GETDATE()) AS running_min\r\n" +
            "FROM msdb.dbo.sysjobactivity AS a\r\n" +
            "JOIN msdb.dbo.sysjobs AS j ON j.job_id = a.job_id\r\n" +
            "WHERE a.start_execution_date IS NOT NULL AND a.stop_execution_date IS NULL\r\n" +
            "  AND a.session_id = (SELECT MAX(session_id) FROM msdb.dbo.syssessions)",
            ct);

        // An empty filter keeps every job; otherwise the name must contain the filter text,
        // ignoring case.
        var all = table.Rows.Cast<System.Data.DataRow>()
            .Select(r => (Name: WatchSql.Str(r[0]), Minutes: Convert.ToInt64(r[2], CultureInfo.InvariantCulture)))
            .Where(j => _filter.Length == 0 || j.Name.Contains(_filter, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // The test is inclusive: with a 60-minute limit, a job that has run for exactly 60 minutes
        // is flagged.
        var bad = all.Where(j => j.Minutes >= _minutes).ToList();

        // Jobs are tracked by name, so the ProblemSet sees the same key for a job on every check
        // while it keeps running.
        var change = _problems.Update(bad.Select(j => j.Name));
        // The running count covers only jobs that pass the filter, not every job on the server.
        var answer = $"{all.Count} job(s) running; {bad.Count} over {_minutes} min";
        if (change.New.Count > 0)
        {
            var detail = new List<string> { "Limit: " + WatchText.Duration(TimeSpan.FromMinutes(_minutes)) };
            if (IncludeDetails)
            {
                // Only newly flagged jobs are listed, matched by name ignoring case, each with its
                // running time, and the list goes through WatchText.Capped with 10.
                detail.AddRange(WatchText.Capped(bad.Where(j => change.New.Contains(j.Name, StringComparer.OrdinalIgnoreCase))
                    .Select(j => $"{j.Name}: running for {WatchText.Duration(TimeSpan.FromMinutes(j.Minutes))}").ToList(), 10));
            }
            return WatchCheckResult.Alert(answer, new List<WatchEvent>
            {
                WatchText.Alert(ctx, $"{change.New.Count} SQL Agent job(s) on {ServerConfig} are running too long", detail),
            });
        }

        if (change.AllClear)
        {
            return WatchCheckResult.Ok(answer,
                new List<WatchEvent> { WatchText.Alert(ctx, $"no SQL Agent job on {ServerConfig} is running too long any more", null) });
        }

        // With no new names and no all-clear, the status follows whether any job is over the limit
        // right now.
        return bad.Count > 0 ? WatchCheckResult.Alert(answer) : WatchCheckResult.Ok(answer);
    }
}
