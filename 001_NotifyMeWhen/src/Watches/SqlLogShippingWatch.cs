/*
 * Finds log-shipped databases whose last log backup (on the primary) or last restore (on the
 * secondary) is older than a limit, and emails about them. The type class offers a two-choice Mode
 * and rejects other choices in Validate. The runtime picks the msdb monitor table from that mode,
 * reads each database's last date and server-computed age, drops excluded names, and hands the
 * late names to a ProblemSet. An email goes out when ProblemSet reports newly late names, and a
 * caught-up email when it reports all clear. Otherwise the status alone shows whether any database
 * is late.
 */
using System.Globalization;

using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Emails when log shipping has stopped: the primary has not backed up the transaction log for too long,
/// or the secondary has not restored it for too long.
/// </summary>
public sealed class SqlLogShippingWatchType : IWatchType
{
    public const string Backup = "The last log backup is older than";
    public const string Restore = "The last restore is older than";
    /// <summary>
    /// The two mode strings serve both as the stored setting values and as the choice list.
    /// Changing their text changes which saved configs match.
    /// </summary>
    public static readonly string[] Modes = [Backup, Restore];

    public string Type => "sql.logshipping";

    public WatchTypeInfo GetInfo()
    {
        var fields = new List<WatchField>
        {
            SqlWatchFields.Server()
        };
        fields.Add(new WatchField("Mode", "Email me when", "Choice", Backup, Modes.ToList(), null));
        fields.Add(new WatchField("MaxMinutes", "...minutes", "Number", "60", null, null, true, 1, 100_000));
        fields.Add(new WatchField("Exclude", "Ignore these databases", "Text", "", null, "Optional, comma-separated names."));
        fields.Add(SqlWatchFields.Details("database names", defaultOn: true));

        return new WatchTypeInfo(
            Type,
            "SQL Server: log shipping out of date",
            "Email when log shipping stops: the primary has not backed up the log, or the secondary has not restored it, for longer than a limit.",
            DefaultCheckSeconds: 300,
            MinCheckSeconds: 30,
            Fields: fields,
            Notice: "Point this at the log-shipping primary (for backups) or the secondary (for restores); the information comes from msdb's log shipping monitor tables.");
    }

    /// <summary>
    /// A negative ChoiceIndex result for Mode is rejected with a message. Every other setting is
    /// handled when the runtime is built.
    /// </summary>
    public string? Validate(WatchConfig config)
        => new WatchSettings(config).ChoiceIndex("Mode", Modes) >= 0 ? null : "Choose when to be emailed.";

    public IWatchRuntime CreateRuntime(WatchConfig config) => new SqlLogShippingRuntime(config);
}

public sealed class SqlLogShippingRuntime : SqlWatchRuntime
{
    private readonly bool _backup;
    private readonly int _minutes;
    private readonly HashSet<string> _exclude;
    private readonly ProblemSet _problems = new();

    public SqlLogShippingRuntime(WatchConfig config, QueryFunc? query = null) : base(config, query)
    {
        var s = new WatchSettings(config);
        // Only the exact Restore text selects restore mode. Any other value, including a missing
        // one, falls back to backups.
        _backup = s.Str("Mode", SqlLogShippingWatchType.Backup) != SqlLogShippingWatchType.Restore;
        _minutes = Math.Clamp(s.Int("MaxMinutes", 60), 1, 100_000);
        _exclude = SqlMore.NameSet(s.Str("Exclude", ""));
    }

    public override async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        var table = await QueryAsync(
            _backup
                ? "SELECT primary_database, last_backup_date, DATEDIFF(MINUTE, last_backup_date, GETDATE()) AS age_min FROM msdb.dbo.log_shipping_monitor_primary"
                : "SELECT secondary_database, last_restored_date, DATEDIFF(MINUTE, last_restored_date, GETDATE()) AS age_min FROM msdb.dbo.log_shipping_monitor_secondary",
            ct);

        if (table.Rows.Count == 0)
        {
            // When there are no rows, the check returns Ok without touching the ProblemSet, so no
            // caught-up email is sent from here.
            return WatchCheckResult.Ok($"No log shipping {(_backup ? "primary" : "secondary")} databases on this server.");
        }

        var dbs = table.Rows.Cast<System.Data.DataRow>()
            .Select(r => (
                Name: WatchSql.Str(r[0]),
                When: r[1] is DateTime d ? d : (DateTime?)null,
                // Without an age column (or with a NULL age) the age is computed from the date instead.
                AgeMin: r.Table.Columns.Count > 2 && r[2] is not DBNull ? (long?)Convert.ToInt64(r[2], CultureInfo.InvariantCulture) : null))
            .Where(d => !_exclude.Contains(d.Name))
            .ToList();

        // A database with no date always counts as late. Otherwise the server's age is used,
        // falling back to this machine's DateTime.Now. The test is strictly greater, so with a
        // 60-minute limit an age of 60 is on time and 61 is late.
        var late = dbs.Where(d => d.When is null || (d.AgeMin ?? (long)(DateTime.Now - d.When.Value).TotalMinutes) > _minutes)
            .ToList();

        var change = _problems.Update(late.Select(l => l.Name));
        var state = late.Count == 0
            ? $"{dbs.Count} database(s), all within {_minutes} min"
            : $"{late.Count} of {dbs.Count} database(s) are late";

        if (change.New.Count > 0)
        {
            var detail = new List<string>
            {
                $"Limit: {WatchText.Duration(TimeSpan.FromMinutes(_minutes))}"
            };
            if (IncludeDetails)
            {
                // Details list only the newly late databases, matched case-insensitively. Each
                // shows its last date or 'never' and is passed through WatchText.Capped with a
                // limit of 10.
                detail.AddRange(WatchText.Capped(late
                    .Where(l => change.New.Contains(l.Name, StringComparer.OrdinalIgnoreCase))
                    .Select(l => l.When is DateTime w
                        ? $"{l.Name}: last {(_backup ? "backup" : "restore")} {w:yyyy-MM-dd HH:mm}"
                        : $"{l.Name}: never")
                    .ToList(), 10));
            }
            return WatchCheckResult.Alert(state, [WatchText.Alert(ctx,
                $"log shipping on {ServerConfig} is behind ({change.New.Count} database(s))", detail)]);
        }

        if (change.AllClear)
        {
            return WatchCheckResult.Ok(state,
                [WatchText.Alert(ctx, $"log shipping on {ServerConfig} has caught up")]);
        }

        // When nothing changed, the status is Alert while anything is late, and no further email
        // is attached.
        return late.Count > 0
            ? WatchCheckResult.Alert(state)
            : WatchCheckResult.Ok(state);
    }
}

// Small helpers for the watches.
internal static class SqlMore
{
    /// <summary>
    /// Splits on commas, trims entries, drops empty ones, and compares case-insensitively. For
    /// example, ' a, ,B ' gives {a, B}, and an empty string gives an empty set.
    /// </summary>
    public static HashSet<string> NameSet(string commaSeparated)
        => commaSeparated.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
}
