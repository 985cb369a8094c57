/*
 * Defines the sql.checkdb watch type with its runtime, and the settings descriptor for the
 * sql.logreuse watch type. The type classes describe their settings fields and create runtimes.
 * SqlCheckDbRuntime runs one query for each eligible database's last good CHECKDB time and age in
 * hours, drops excluded names, and collects the overdue databases. Their names go to a ProblemSet,
 * so only newly overdue databases produce an email, and an all-clear email follows when it reports
 * AllClear. Never-checked databases get a first-seen time kept as JSON under their own state key,
 * so they can wait out the allowed days before alerting.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Emails when a database's last good DBCC CHECKDB is older than the allowed age, or has never been good.
/// SQL Server 2016 or newer.
/// </summary>
public sealed class SqlCheckDbWatchType : IWatchType
{
    public string Type => "sql.checkdb";

    public WatchTypeInfo GetInfo()
    {
        var fields = new List<WatchField>
        {
            SqlWatchFields.Server(),
            new("MaxDays", "Alert when the last clean check is older than (days)", WatchFieldKind.Number, "8", null, null, true, 1, 3650),
        };
        fields.Add(new WatchField("AlertNeverAtOnce", "Alert at once for a database that has never been checked", WatchFieldKind.Bool, "false", null,
            "Off: a never-checked database is only reported after this watch has known about it for the number of days above, so a brand-new database does not alarm.", false));
        fields.Add(new WatchField("Exclude", "Ignore these databases (one per line)", WatchFieldKind.MultiLine, "", null,
            "Optional. tempdb is always ignored.", false));
        fields.Add(SqlWatchFields.Details("database names", true));

        return new WatchTypeInfo(Type, "SQL Server: CHECKDB hasn't run lately",
            "Email when a database has not had a clean DBCC CHECKDB (the corruption check) for longer than you allow.",
            3600, 300, fields,
            "Reads each database's last good CHECKDB time (SQL Server 2016 or newer). Databases that are not online, database snapshots, " +
            "log-shipping standbys and Availability Group secondaries are skipped (check those on the primary). A database whose time can't be read is not reported.");
    }

    /// <summary>
    /// No cross-field checks; out-of-range numbers are clamped when the runtime is built.
    /// </summary>
    public string? Validate(WatchConfig config) => null;

    public IWatchRuntime CreateRuntime(WatchConfig config) => new SqlCheckDbRuntime(config);
}

/// <summary>
/// Runs the CHECKDB query through the base SqlHealthRuntime and reports databases whose last clean
/// check is too old or missing.
/// </summary>
public sealed class SqlCheckDbRuntime : SqlHealthRuntime
{
    private const string SeenKey = "checkdbFirstSeen";
    private readonly int _days;
    private readonly bool _neverAtOnce;
    private readonly bool _names;
    private readonly HashSet<string> _exclude;
    /// <summary>
    /// Lives as long as this runtime object, not in ctx.State, so which databases were already
    /// reported resets when the runtime is recreated.
    /// </summary>
    private readonly ProblemSet _problems = new();

    /// <summary>
    /// The CHECKDB query: each database's last good CHECKDB time and its age in hours.
    /// </summary>
    public const string Sql = """
        SELECT d.name, CAST(DATABASEPROPERTYEX(d.name, 'LastGoodCheckDbTime') AS datetime) AS last_good,
               DATEDIFF(HOUR, CAST(DATABASEPROPERTYEX(d.name, 'LastGoodCheckDbTime') AS datetime), GETDATE()) AS age_hours
        FROM sys.databases AS d
        WHERE d.database_id <> 2 AND d.state = 0 AND d.source_database_id IS NULL AND d.is_in_standby = 0
          AND NOT EXISTS (SELECT 1 FROM sys.dm_hadr_database_replica_states AS rs WHERE rs.database_id = d.database_id AND rs.is_local = 1 AND rs.is_primary_replica = 0)
        """;

    /// <summary>
    /// The optional query delegate is passed to the base class so a test can supply its own
    /// DataTable.
    /// </summary>
    public SqlCheckDbRuntime(WatchConfig config, Func<string, CancellationToken, Task<DataTable>>? query = null) : base(config, query)
    {
        var s = new WatchSettings(config);
        _days = Math.Clamp(s.Int("MaxDays", 8), 1, 3650);
        _neverAtOnce = s.Bool("AlertNeverAtOnce", false);
        _names = s.Bool("IncludeDetails", true);
        _exclude = SqlHealth.NameLines(s.Str("Exclude", ""));
    }

    protected override string Permission => "VIEW ANY DATABASE (the right to see the databases)";

    protected override async Task<WatchCheckResult> CheckCoreAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        // The query already drops tempdb (database_id 2), databases that aren't online, snapshots,
        // standbys and local secondary replicas, so only the exclude list still filters rows here.
        var table = await QueryAsync(Sql, ct);

        var rows = table.Rows.Cast<DataRow>()
            .Select(r =>
            {
                var name = WatchSql.Str(r[0]);
                // A NULL time becomes null through the as-cast and is later counted as not
                // readable instead of overdue.
                DateTime? lastGood = r[1] as DateTime?;
                long? ageHours = r[2] is DBNull ? null : SqlHealth.Long(r[2]);
                return (Name: name, LastGood: lastGood, AgeHours: ageHours);
            })
            .Where(d => d.Name.Length > 0 && !_exclude.Contains(d.Name))
            .ToList();

        var seen = LoadSeen(ctx.State.Get(SeenKey));
        var overdue = new List<(string Name, string Detail)>();
        var untracked = 0;
        var neverNow = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var d in rows)
        {
            // An unreadable time is only counted in the status and never alerts.
            if (d.LastGood is not { } last)
            {
                untracked++;
                continue;
            }
            // SQL Server reports a database never successfully checked with a 1900 date, so any
            // year up to 1900 means never.
            if (last.Year <= 1900)               // never had a clean check
            {
                neverNow.Add(d.Name);
                // The first sighting stamps now; with MaxDays 8, a database first seen on day 0 is
                // reported from day 8 on, unless AlertNeverAtOnce is set.
                if (!seen.TryGetValue(d.Name, out var first))
                    seen[d.Name] = first = now;
                if (_neverAtOnce || now - first >= TimeSpan.FromDays(_days))
                    overdue.Add((d.Name, "has never had a clean check"));
                continue;
            }
            // Overdue at whole hours of at least days × 24: with 8 days, 192 hours alerts and 191
            // does not; the long multiply avoids int overflow.
            if (d.AgeHours is { } hours && hours >= _days * 24L)
                overdue.Add((d.Name, $"last clean check {last:yyyy-MM-dd} ({WatchText.Duration(TimeSpan.FromHours(hours))} ago)"));
        }

        // A database with a good check again no longer counts as "never checked" next time.
        foreach (var gone in seen.Keys.Where(k => !neverNow.Contains(k)).ToList())
            seen.Remove(gone);
        // Times are saved as round-trip "O" strings, which LoadSeen parses back with
        // RoundtripKind.
        if (!ctx.IsTest)
            ctx.State.Set(SeenKey, JsonSerializer.Serialize(seen.ToDictionary(kv => kv.Key, kv => kv.Value.ToString("O", CultureInfo.InvariantCulture))));

        // Names are passed without details, so only a database entering or leaving the overdue set
        // changes the outcome.
        var change = _problems.Update(overdue.Select(l => l.Name));

        // Readable count excludes rows with no time, for example 10 rows with 2 unreadable gives
        // "8 database(s) read".
        var status = $"{rows.Count - untracked} database(s) read, {overdue.Count} overdue"
                   + (untracked > 0 ? $", {untracked} not readable" : string.Empty);

        if (change.New.Count > 0)
        {
            var detail = new List<string> { $"Limit: {_days} days." };
            // Only newly overdue databases are listed; ones already reported stay silent.
            var shown = overdue.Where(l => change.New.Contains(l.Name, StringComparer.OrdinalIgnoreCase)).ToList();
            // With names off, the email carries only the count, so no database names are included.
            detail.AddRange(!_names
                ? new[] { $"{SecurityLines.Plural(shown.Count, "database", "databases")} overdue. Turn on 'Include database names' to see which." }
                : WatchText.Capped(shown.Select(l => $"{l.Name}: {l.Detail}").ToList(), 10));

            return WatchCheckResult.Alert(status, [WatchText.Alert(ctx,
                $"{SecurityLines.Plural(shown.Count, "database", "databases")} on {ServerConfig} not checked for corruption in {_days} days", detail)]);
        }
        if (change.AllClear)
            return WatchCheckResult.Ok(status, [WatchText.Alert(ctx, "every database on " + ServerConfig + " has a recent clean CHECKDB", null)]);
        // Still overdue but nothing new: Alert status with no email.
        return overdue.Count > 0 ? WatchCheckResult.Alert(status, null) : WatchCheckResult.Ok(status, null);
    }

    private static Dictionary<string, DateTimeOffset> LoadSeen(string? json)
    {
        var dict = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
        // Missing or bad JSON gives an empty map, and an entry whose time doesn't parse is
        // dropped, so that database's wait starts over.
        if (string.IsNullOrEmpty(json)) return dict;
        try
        {
            foreach (var kv in JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new())
                if (DateTimeOffset.TryParse(kv.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t))
                    dict[kv.Key] = t;
        }
        catch (JsonException) { }
        return dict;
    }
}

/// <summary>
/// Emails when a database's transaction log can't be reused (a log backup is waiting to happen, an open
/// transaction is holding it or a replica is behind), or a transaction has been open for hours.
/// </summary>
public sealed class SqlLogReuseWatchType : IWatchType
{
    public string Type => "sql.logreuse";

    public WatchTypeInfo GetInfo()
    {
        var fields = new List<WatchField>
        {
            SqlWatchFields.Server(),
            new("LogMinutes", "Alert when the log has been held for longer than (minutes)", WatchFieldKind.Number, "30", null, null, true, 1, 100000),
            new("TxMinutes", "...or a transaction has been open longer than (minutes)", WatchFieldKind.Number, "60", null, null, true, 1, 100000),
        };
        fields.Add(new WatchField("ShowLogPercent", "Show how full the log is", WatchFieldKind.Bool, "true", null, null, false));
        // Off by default, so the email gives only the session number and age.
        fields.Add(new WatchField("IncludeDetails", "Include the login, computer and program of the open transaction in the email", WatchFieldKind.Bool, "false", null,
            "Login and computer names are personal data and leave this PC through the SOLMEVIO email relay. Off: the email gives the session number and age only.", false));

        return new WatchTypeInfo(Type, "SQL Server: log can't truncate or transaction open too long",
            "Email when a database's transaction log can't be reused for a long time (no log backup, an open transaction, a replica that is behind), or a transaction has been open for hours.",
            300, 30, fields,
            "Database names are always shown. A log that is only waiting for a CHECKPOINT or has nothing holding it is normal and ignored; " +
            "'LOG_BACKUP' on a FULL-recovery database means it needs a log backup. The query text of a transaction is never read. Needs VIEW SERVER STATE.");
    }

    public string? Validate(WatchConfig config) => null;

    /// <summary>
    /// Settings are read and checked by the runtime; Validate above adds nothing.
    /// </summary>
    public IWatchRuntime CreateRuntime(WatchConfig config) => new SqlLogReuseRuntime(config);
}
