using System.Data;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>Hangfire: a job that failed, or no Hangfire server left with a recent heartbeat.</summary>
public sealed class HangfireWatchType : IWatchType
{
    /// <summary>Each mode's text is both the label shown in the choice list and the value saved in the config.</summary>
    public const string ModeFailed = "A job failed";
    public const string ModeNoServer = "No Hangfire server is running";
    public static readonly string[] Modes = { ModeFailed, ModeNoServer };

    public string Type => "sql.hangfire";

    public WatchTypeInfo GetInfo()
    {
        var fields = new List<WatchField>
        {
            SqlWatchFields.Server(),
            new("Database", "Hangfire database", "Text", "", null, "The database that holds the Hangfire tables.", Required: true),
            new("Schema", "Schema", "Text", "HangFire", null, "HangFire unless you changed SchemaName."),
            new("Mode", "Email me when", "Choice", ModeFailed, Modes.ToList()),
            new("Minutes", "No heartbeat for more than (minutes)", "Number", "5", null, "Used by 'no server'.", false, 1, 100000),
            SqlWatchFields.Details("job ids", true),
        };
        return new WatchTypeInfo(
            Type, "Hangfire jobs", "Email when a Hangfire job fails, or when no Hangfire server has sent a heartbeat lately. Reads Hangfire's SQL Server tables.",
            60, 15, fields, "Only for Hangfire with SQL Server storage. Job arguments are never read.");
    }

    public string? Validate(WatchConfig config)
    {
        WatchSettings p = new(config);
        if (p.ChoiceIndex("Mode", Modes) < 0) return "Choose when to be emailed.";
        if (p.Str("Database").Length == 0) return "Enter the Hangfire database.";
        if (!WatchSql.IsValidDatabaseName(p.Str("Database"))) return "The database name can only contain letters, digits, spaces and _ $ # @ . -";
        // The schema goes straight into the table names in the query.
        if (!SchedulerNames.IsValid(p.Str("Schema", "HangFire"))) return "The schema can only contain letters, digits and _.";
        return null;
    }

    public IWatchRuntime CreateRuntime(WatchConfig config) => new HangfireRuntime(config);
}

public sealed class HangfireRuntime : SqlWatchRuntime
{
    private readonly string _schema;
    private readonly string _mode;
    private readonly int _minutes;
    private readonly ProblemSet _problems = new();

    public HangfireRuntime(WatchConfig config, QueryFunc? query = null) : base(config, query)
    {
        WatchSettings p = new(config);
        _schema = p.Str("Schema", "HangFire");
        _mode = p.Str("Mode", HangfireWatchType.ModeFailed);
        _minutes = Math.Clamp(p.Int("Minutes", 5), 1, 100000);
    }

    public override async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        if (!SchedulerNames.IsValid(_schema))
            return WatchCheckResult.Error("The Hangfire schema isn't valid. Open the watch and correct it.");

        List<string> problems = new();
        string what;
        if (_mode == HangfireWatchType.ModeNoServer)
        {
            // The age is worked out on the SQL Server (Hangfire writes LastHeartbeat in UTC), so
            // the two machines' clocks don't have to agree.
            DataTable t = await QueryAsync(
                "SELECT TOP (200) Id, DATEDIFF(second, LastHeartbeat, SYSUTCDATETIME()) FROM [" + _schema + "].[Server]", ct);
            bool alive = t.Rows.Cast<DataRow>().Any(r => SqlHealth.Long(r[1]) <= _minutes * 60L);
            // One problem stands for "none alive", so it is reported once and cleared once.
            if (!alive) problems.Add("no server");
            what = "with no Hangfire server alive";
            string summary = alive ? $"{t.Rows.Count} server(s), at least one alive." : $"No Hangfire server sent a heartbeat in {_minutes} minute(s).";
            return Report(ctx, problems, summary, what, lines: t.Rows.Count == 0 ? ["No servers are registered."]
                : t.Rows.Cast<DataRow>().Select(r => WatchSql.Str(r[0]) + ": last heartbeat " + WatchText.Duration(TimeSpan.FromSeconds(SqlHealth.Long(r[1]))) + " ago").Take(10).ToList());
        }

        DataTable failed = await QueryAsync(
            "SELECT TOP (200) Id FROM [" + _schema + "].[Job] WHERE StateName = N'Failed' ORDER BY Id DESC", ct);
        foreach (DataRow r in failed.Rows) problems.Add("job " + WatchSql.Str(r[0]));
        what = "failed";
        return Report(ctx, problems, problems.Count == 0 ? "No failed jobs." : $"{problems.Count} failed job(s)", what, lines: null);
    }

    private WatchCheckResult Report(WatchContext ctx, List<string> problems, string summary, string what, List<string>? lines)
    {
        // Only problems not already reported count as new.
        ProblemSet.Change ch = _problems.Update(problems);
        if (ch.New.Count > 0)
        {
            List<string> body = lines ?? (IncludeDetails
                ? WatchText.Capped(ch.New, 10).ToList() : new List<string> { $"{ch.New.Count} job(s)" });
            string subject = _mode == HangfireWatchType.ModeNoServer
                ? $"no Hangfire server alive on {ServerConfig}"
                : $"{ch.New.Count} Hangfire job(s) {what} on {ServerConfig}";
            return WatchCheckResult.Alert(summary, new List<WatchEvent> { WatchText.Alert(ctx, subject, body) });
        }
        if (ch.AllClear)
        {
            return WatchCheckResult.Ok(summary, new List<WatchEvent>
            {
                WatchText.Alert(ctx, _mode == HangfireWatchType.ModeNoServer
                    ? $"a Hangfire server is alive again on {ServerConfig}" : $"no Hangfire jobs {what} on {ServerConfig} any more", null),
            });
        }
        return problems.Count > 0 ? WatchCheckResult.Alert(summary) : WatchCheckResult.Ok(summary);
    }
}
