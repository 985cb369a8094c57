/*
 * Watches a Quartz.NET SQL Server job store for triggers in the ERROR state, or WAITING triggers
 * whose next fire time has passed by more than a set number of minutes, and emails when new ones
 * appear. QuartzWatchType describes the config fields, validates a config and builds a
 * QuartzRuntime. The runtime reads its settings once in its constructor. On each check it queries
 * the prefixed TRIGGERS table and turns each row into a "group.name" key. It passes the keys to a
 * ProblemSet kept for the runtime's lifetime, so only newly seen triggers raise an alert, and a
 * single event marks the all clear. SchedulerNames checks the prefix, because it is pasted into
 * the SQL text.
 */
using System.Data;
using System.Globalization;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>Quartz.NET: a trigger sitting in the ERROR state, or one that should have fired and has not.</summary>
public sealed class QuartzWatchType : IWatchType
{
    public const string ModeError = "A trigger is in the ERROR state";
    public const string ModeOverdue = "A trigger is overdue (should have fired already)";
    /// <summary>
    /// Validate and the Mode field both use this array, so a stored mode that is not one of these
    /// strings is rejected by ChoiceIndex.
    /// </summary>
    public static readonly string[] Modes = { ModeError, ModeOverdue };

    public string Type => "sql.quartz";

    public WatchTypeInfo GetInfo()
    {
        var fields = new List<WatchField>
        {
            SqlWatchFields.Server(),
            new("Database", "Quartz database", "Text", "", null, "The database that holds the QRTZ_ tables.", Required: true),
            new("Prefix", "Table prefix", "Text", "QRTZ_", null, "QRTZ_ unless you changed it."),
            new("Mode", "Email me when", "Choice", ModeError, Modes.ToList()),
            new("Minutes", "Overdue by more than (minutes)", "Number", "10", null, "Used by 'overdue'.", false, 1, 100000),
            SqlWatchFields.Details("trigger names", true),
        };
        return new WatchTypeInfo(
            Type, "Quartz.NET jobs", "Email when a Quartz.NET trigger is in the ERROR state, or is overdue. Reads Quartz's SQL Server tables.",
            60, 15, fields, "Only for Quartz configured with the SQL Server job store. Job data is never read.");
    }

    public string? Validate(WatchConfig config)
    {
        WatchSettings p = new(config);
        if (p.ChoiceIndex("Mode", Modes) < 0) return "Choose when to be emailed.";
        if (p.Str("Database").Length == 0) return "Enter the Quartz database.";
        if (!WatchSql.IsValidDatabaseName(p.Str("Database"))) return "The database name can only contain letters, digits, spaces and _ $ # @ . -";
        // This is the same rule CheckAsync applies again before each query, because the prefix
        // becomes part of a table name in the SQL text.
        if (!SchedulerNames.IsValid(p.Str("Prefix", "QRTZ_"))) return "The prefix can only contain letters, digits and _.";
        return null;
    }

    public IWatchRuntime CreateRuntime(WatchConfig config) => new QuartzRuntime(config);
}

public sealed class QuartzRuntime : SqlWatchRuntime
{
    private readonly string _prefix;
    private readonly string _mode;
    private readonly int _minutes;
    private readonly ProblemSet _problems = new();

    /// <summary>
    /// When a query function is given, the base class sends every SQL statement through it instead
    /// of WatchSql, so the check can run without a server.
    /// </summary>
    public QuartzRuntime(WatchConfig config, Func<string, CancellationToken, Task<DataTable>>? query = null)
        : base(config, query)
    {
        WatchSettings p = new(config);
        _prefix = p.Str("Prefix", "QRTZ_");
        _mode = p.Str("Mode", QuartzWatchType.ModeError);
        // Out-of-range values are pulled into 1 to 100000, so 0 becomes 1 and 500000 becomes
        // 100000.
        _minutes = Math.Clamp(p.Int("Minutes", 10), 1, 100000);
    }

    public override async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        // The constructor accepts any prefix, so it is checked here before it is concatenated into
        // the FROM clause.
        if (!SchedulerNames.IsValid(_prefix))
            return WatchCheckResult.Error("The Quartz table prefix isn't valid. Open the watch and correct it.");

        // The cutoff is the current UTC clock minus the grace period, in ticks, formatted with the
        // invariant culture so the SQL literal has no separators. With 10 minutes, a WAITING
        // trigger due 11 minutes ago falls below the cutoff and is listed, while one due 9 minutes
        // ago does not.
        string due = DateTime.UtcNow.AddMinutes(-_minutes).Ticks.ToString(CultureInfo.InvariantCulture);
        // Any mode string other than ModeOverdue uses the ERROR filter. In overdue mode, null or
        // zero next fire times are left out.
        string where = _mode == QuartzWatchType.ModeOverdue
            ? "TRIGGER_STATE = N'WAITING' AND NEXT_FIRE_TIME IS NOT NULL AND NEXT_FIRE_TIME > 0 AND NEXT_FIRE_TIME < " + due
            : "TRIGGER_STATE = N'ERROR'";

        // At most 200 triggers are read per check, so the count and the new set cover only those
        // rows.
        DataTable t = await QueryAsync(
            "SELECT TOP (200) TRIGGER_GROUP, TRIGGER_NAME FROM [" + _prefix + "TRIGGERS] WHERE " + where, ct);
        List<string> problems = new();
        // The group is part of the key, so two triggers with the same name in different groups
        // stay separate problems.
        foreach (DataRow r in t.Rows) problems.Add(WatchSql.Str(r[0]) + "." + WatchSql.Str(r[1]));

        // The set compares this check's keys with the previous check's keys, and reports which
        // keys are new and whether everything has gone.
        ProblemSet.Change ch = _problems.Update(problems);
        string what = _mode == QuartzWatchType.ModeOverdue ? "overdue" : "in the ERROR state";
        string summary = problems.Count == 0 ? "No triggers " + what + "."
            : $"{problems.Count} trigger(s) {what}";

        if (ch.New.Count > 0)
        {
            // With details on, up to 10 trigger names are listed. Otherwise only the number of new
            // triggers goes into the email.
            List<string> lines = IncludeDetails
                ? WatchText.Capped(ch.New, 10).ToList() : new List<string> { $"{ch.New.Count} trigger(s)" };
            return WatchCheckResult.Alert(summary, new List<WatchEvent>
            {
                WatchText.Alert(ctx, $"{ch.New.Count} Quartz trigger(s) {what} on {ServerConfig}", lines),
            });
        }
        // This sends one "no longer" event when the earlier problems have all cleared, and reports
        // an OK status.
        if (ch.AllClear)
        {
            return WatchCheckResult.Ok(summary, new List<WatchEvent>
            {
                WatchText.Alert(ctx, $"no Quartz triggers {what} on {ServerConfig} any more", null),
            });
        }
        else if (problems.Count > 0)
        {
            // Triggers that were already reported keep the status at Alert but send no further
            // email.
            return WatchCheckResult.Alert(summary);
        }
        return WatchCheckResult.Ok(summary);
    }
}

/// <summary>Names pasted into scheduler SQL (a Quartz or Hangfire table prefix or schema): letters, digits and _ only.</summary>
public static class SchedulerNames
{
    /// <summary>
    /// A null, empty or overlong name fails, as does any character outside ASCII letters, digits
    /// and underscore. For example, "QRTZ_" passes and "dbo.QRTZ_" fails because of the dot.
    /// </summary>
    public static bool IsValid(string? name) =>
        !string.IsNullOrEmpty(name) && name.Length <= 128 && name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');
}
