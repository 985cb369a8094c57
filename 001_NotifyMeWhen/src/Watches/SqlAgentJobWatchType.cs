/*
 * Reports SQL Server Agent jobs that failed after the previous check by reading msdb job history.
 * The runtime stores a high-water mark of history ids in the watch's state under one key. The
 * first check only records that mark. Each later check reads failed job-outcome rows between the
 * stored mark and the current maximum, advances the mark, applies the optional case-insensitive
 * name filter, and sends one alert for all matching failures.
 */
using System.Data;
using System.Globalization;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>SQL Server Agent jobs that have failed since the last check.</summary>
public sealed class SqlAgentJobWatchType : IWatchType
{
    public string Type => "sql.agentjob";

    public WatchTypeInfo GetInfo()
    {
        var fields = new List<WatchField>
        {
            SqlWatchFields.Server(),
            new("JobFilter", "Only jobs whose name contains", "Text", "", null, "Optional. Leave empty to watch every job."),
            SqlWatchFields.Details("job names", true),
        };
        return new WatchTypeInfo(
            Type, "SQL Server: Agent job failed",
            "Email when a SQL Server Agent job fails. Failures that happen while the service is stopped are reported when it starts again.",
            60, 15, fields);
    }

    /// <summary>
    /// No setting needs checking here. An empty JobFilter means every job is watched.
    /// </summary>
    public string? Validate(WatchConfig config) => null;
    public IWatchRuntime CreateRuntime(WatchConfig config) => new SqlAgentJobRuntime(config);
}

public sealed class SqlAgentJobRuntime : SqlWatchRuntime
{
    private const string LastKey = "lastJobHistoryId";
    private readonly string _filter;

    public SqlAgentJobRuntime(WatchConfig config) : base(config)
    {
        _filter = new WatchSettings(config).Str("JobFilter");
    }

    public override async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        // instance_id is the job history table's identity: it never goes backwards, so it is the
        // high-water mark, and a failure that happened while this was stopped is still reported here
        DataTable max = await QueryAsync("SELECT ISNULL(MAX(instance_id), 0) AS max_id FROM msdb.dbo.sysjobhistory", ct);
        // ISNULL gives 0 when the history table is empty, so the row always exists.
        long maxId = Convert.ToInt64(max.Rows[0][0], CultureInfo.InvariantCulture);

        // A missing or unparseable stored value is treated as a first run, and the current maximum
        // becomes the mark.
        if (!long.TryParse(ctx.State.Get(LastKey), NumberStyles.Integer, CultureInfo.InvariantCulture, out long last))
        {
            // the first run only records where we are. Failures that already happened are not reported.
            ctx.State.Set(LastKey, maxId.ToString(CultureInfo.InvariantCulture));
            return WatchCheckResult.Ok("Watching. Earlier failures are not reported.");
        }
        // Nothing has been added to the history since the stored mark, so the second query is
        // skipped.
        if (maxId <= last)
            return WatchCheckResult.Ok("No new job runs.");

        // step_id = 0 is the job outcome row itself; run_status = 0 is a failure
        DataTable t = await QueryAsync(
            "SELECT TOP (100) j.name, msdb.dbo.agent_datetime(h.run_date, h.run_time) AS run_at\r\n"
            + "FROM msdb.dbo.sysjobhistory AS h\r\nJOIN msdb.dbo.sysjobs AS j ON j.job_id = h.job_id\r\n"
            + "WHERE h.step_id = 0 AND h.run_status = 0 AND h.instance_id > " + last + " AND h.instance_id <= " + maxId + "\r\n"
            + "ORDER BY h.instance_id", ct);

        // The mark moves to maxId before any name filtering. Failures filtered out here, or past
        // the first 100 rows of the range, are not looked at again. With last = 500 and maxId =
        // 520, ids 501 to 520 are read and 520 is stored.
        ctx.State.Set(LastKey, maxId.ToString(CultureInfo.InvariantCulture));

        // A run time that does not come back as a DateTime is kept as null, and the line then
        // shows only the job name.
        List<(string Job, DateTime? At)> failures = t.Rows.Cast<DataRow>()
            .Select(r => (Job: WatchSql.Str(r[0]), At: r[1] is DateTime dt ? dt : (DateTime?)null))
            .Where(f => _filter.Length == 0 || f.Job.Contains(_filter, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (failures.Count == 0) return WatchCheckResult.Ok("No failed jobs.");

        List<string> lines = new();
        if (IncludeDetails)
            lines.AddRange(WatchText.Capped(failures.Select(f =>
                f.At == null ? f.Job : $"{f.Job} ({f.At:yyyy-MM-dd HH:mm})").ToList(), 10));
        // The count covers every matching failure, even when the detail lines are capped at 10.
        return WatchCheckResult.Alert($"{failures.Count} job failure(s) just now",
            new List<WatchEvent>
            {
                WatchText.Alert(ctx, $"{failures.Count} SQL Agent job failure(s) on {ServerConfig}", lines),
            });
    }
}
