/*
 * Reads live SQL Server settings in one of two modes, chosen when the runtime is built. In change
 * mode, the constructor passes ReadSnapshotAsync and ReportChanges to a SqlSnapshotRuntime. That
 * runtime keys each instance setting and each per-database option, compares them between checks,
 * and turns changed values into one alert. In risky mode no snapshot runtime is built. Instead,
 * CheckRiskyAsync runs the same two queries, turns a fixed set of checks into problem keys, and
 * lets ProblemSet decide which keys are new or whether all have cleared. CheckCoreAsync picks the
 * path from the mode flag.
 */
using System.Data;
using System.Globalization;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Says when a server or database setting changes on a live SQL Server.
///
/// Mode <c>Any server or database setting changes</c> names every setting that moved;
/// <c>A risky setting is found</c> warns about a fixed list of bad choices and only when a new
/// one shows up.
/// </summary>
public sealed class SqlDriftRuntime : SqlHealthRuntime
{
    /// <summary>Prefixed onto server configuration names so the two can never collide.</summary>
    public const string ConfigPrefix = "cfg:";

    /// <summary>
    /// A query for every instance setting, with its value already converted, so the value that
    /// counts is the one in use rather than the one saved on disk.
    /// </summary>
    public const string ConfigSql =
        "SELECT name, CAST(value_in_use AS nvarchar(64)) AS value_in_use FROM sys.configurations";

    /// <summary>
    /// A query for every online user database, including the read-committed snapshot flag from the
    /// catalog view and the server's product version.
    /// </summary>
    public const string DatabaseSql =
        "SELECT d.name, d.compatibility_level, d.recovery_model_desc, d.is_auto_close_on, d.is_auto_shrink_on, d.page_verify_option_desc,\r\n" +
        "       d.is_trustworthy_on, d.is_read_committed_snapshot_on, d.target_recovery_time_in_seconds, d.database_id,\r\n" +
        "       CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(64)) AS server_version\r\n" +
        "FROM sys.databases AS d\r\n" +
        "WHERE d.database_id <> 2 AND d.state = 0 AND d.source_database_id IS NULL";

    /// <summary>
    /// Starts database option keys, which take the form db:&lt;option&gt;:&lt;database&gt;, e.g.
    /// db:auto_close:Sales; ReportChanges relies on the option name sitting between the first two
    /// colons.
    /// </summary>
    public const string DbPrefix = "db:";

    /// <summary>The catalog columns that live per database rather than per instance, in <see cref="DatabaseSql"/> order.</summary>
    private static readonly string[] OptionNames =
        { "compatibility_level", "recovery_model", "auto_close", "auto_shrink", "page_verify", "trustworthy", "read_committed_snapshot", "target_recovery_time" };

    /// <summary>
    /// True in risky mode, which also means _snapshot stays null.
    /// </summary>
    private readonly bool _risky;
    /// <summary>
    /// Whether emails name each database and value or only count databases per option; defaults to
    /// true when the setting is missing.
    /// </summary>
    private readonly bool _names;
    private readonly SqlSnapshotRuntime? _snapshot;
    /// <summary>
    /// Remembers which problem keys this runtime saw on earlier risky checks, so only newly
    /// appearing keys lead to an email.
    /// </summary>
    private readonly ProblemSet _problems = new();

    public SqlDriftRuntime(WatchConfig config, Func<string, CancellationToken, Task<DataTable>>? query = null)
        : base(config, query)
    {
        var s = new WatchSettings(config);
        // Any Mode value other than the exact risky text, including a missing one, selects change
        // mode.
        _risky = s.Str("Mode", "Any server or database setting changes") == "A risky setting is found";
        _names = s.Bool("IncludeDetails", true);
        if (_risky)
        {
            // Risky mode runs its queries itself in CheckRiskyAsync, so no snapshot runtime is
            // built.
            return;
        }

        // The lambda captures _names so the static ReportChanges still follows the IncludeDetails
        // choice.
        _snapshot = new SqlSnapshotRuntime(
            ReadSnapshotAsync,
            new SnapshotOptions("setting", false, false, true, true, true),
            (c, diff) => ReportChanges(c, diff, _names),
            "VIEW SERVER STATE");
    }

    protected override string Permission => "VIEW SERVER STATE";

    /// <summary>
    /// Accepts either a numeric 1 or the text true in any case as ON; anything else gives OFF,
    /// which is the form the risky checks compare against.
    /// </summary>
    private static string OnOff(object? v) => SqlHealth.Long(v) == 1 || WatchSql.Str(v).Equals("true", StringComparison.OrdinalIgnoreCase) ? "ON" : "OFF";

    /// <summary>
    /// Column positions follow DatabaseSql: r[9] is database_id and r[10] the server version, read
    /// only when that column exists; Opts is filled in OptionNames order, and rows with an empty
    /// name are dropped.
    /// </summary>
    private static List<(string Name, int Id, string[] Opts, string Version)> ReadDatabases(DataTable table) =>
        table.Rows.Cast<DataRow>()
            .Select(r => (WatchSql.Str(r[0]), (int)SqlHealth.Long(r[9]),
                new[] { WatchSql.Str(r[1]), WatchSql.Str(r[2]), OnOff(r[3]), OnOff(r[4]), WatchSql.Str(r[5]), OnOff(r[6]), OnOff(r[7]), WatchSql.Str(r[8]) },
                table.Columns.Count > 10 ? WatchSql.Str(r[10]) : string.Empty))
            .Where(d => d.Item1.Length > 0).ToList();

    private async Task<IReadOnlyList<SnapshotItem>> ReadSnapshotAsync(CancellationToken ct)
    {
        var items = new List<SnapshotItem>();
        // Instance settings get the cfg: prefix and are labelled with the bare name, so no key can
        // match a database option key.
        foreach (DataRow row in (await QueryAsync(ConfigSql, ct)).Rows)
        {
            var name = WatchSql.Str(row[0]);
            if (name.Length > 0)
            {
                items.Add(new SnapshotItem(ConfigPrefix + name, name, WatchSql.Str(row[1])));
            }
        }

        foreach (var db in ReadDatabases(await QueryAsync(DatabaseSql, ct)))
        {
            for (var i = 0; i < OptionNames.Length; i++)
            {
                // One item per option per database, e.g. db:recovery_model:Sales labelled Sales:
                // recovery_model, so a change points to both the option and the database.
                items.Add(new SnapshotItem(DbPrefix + OptionNames[i] + ":" + db.Name, db.Name + ": " + OptionNames[i], db.Opts[i]));
            }
        }

        return items;
    }

    private static List<WatchEvent> ReportChanges(WatchContext ctx, SnapshotDiff d, bool names)
    {
        // Static, so the server name is read from the settings and may be null when unset.
        var server = ctx.Config.Settings.GetValueOrDefault("ServerConfig");

        // Only changed items are reported; items the diff lists as added or removed get no line
        // here.
        var configChanged = d.Changed.Where(c => c.Item1.Key.StartsWith(ConfigPrefix, StringComparison.Ordinal)).ToList();
        var dbChanged = d.Changed.Where(c => c.Item1.Key.StartsWith(DbPrefix, StringComparison.Ordinal)).ToList();
        if (configChanged.Count == 0 && dbChanged.Count == 0)
        {
            return new List<WatchEvent>();
        }

        var lines = new List<string>();
        // Each line prints Item2's detail before Item1's, as old -> new, and the list goes through
        // WatchText.Capped with a limit of 12.
        lines.AddRange(WatchText.Capped(configChanged.Select(c => $"{c.Item1.Label}: {c.Item2.Detail} -> {c.Item1.Detail}").ToList(), 12));
        if (names)
        {
            lines.AddRange(WatchText.Capped(dbChanged.Select(c => $"{c.Item1.Label} {c.Item2.Detail} -> {c.Item1.Detail}").ToList(), 12));
        }
        else
        {
            // Split(':')[1] is the option name: db:auto_close:Sales gives auto_close, so three
            // databases with auto_close changed collapse into one line counting three, with no
            // database names shown.
            lines.AddRange(dbChanged.GroupBy(c => c.Item1.Key.Split(':')[1]).Select(g => g.Key + " changed on " + SecurityLines.Plural(g.Count(), "database", "databases")));
        }

        var kinds = new List<string>();
        if (configChanged.Count > 0)
        {
            kinds.Add(SecurityLines.Plural(configChanged.Count, "server setting", "server settings"));
        }

        if (dbChanged.Count > 0)
        {
            kinds.Add(SecurityLines.Plural(dbChanged.Count, "database option", "database options"));
        }

        // The subject joins whichever counts are non-zero with and, e.g. when both server settings
        // and database options changed.
        return new List<WatchEvent> { WatchText.Alert(ctx, string.Join(" and ", kinds) + " changed on " + server, lines) };
    }

    protected override Task<WatchCheckResult> CheckCoreAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        if (!_risky)
        {
            // _snapshot is set whenever _risky is false, so the null-forgiving operator holds.
            return _snapshot!.CheckAsync(ctx, now, ct);
        }

        return CheckRiskyAsync(ctx, ct);
    }

    private async Task<WatchCheckResult> CheckRiskyAsync(WatchContext ctx, CancellationToken ct)
    {
        // Case-insensitive, so the lookups below match however the server cases the setting names.
        var config = (await QueryAsync(ConfigSql, ct)).Rows.Cast<DataRow>()
            .ToDictionary(r => WatchSql.Str(r[0]), r => WatchSql.Str(r[1]), StringComparer.OrdinalIgnoreCase);
        var dbs = ReadDatabases(await QueryAsync(DatabaseSql, ct));

        // compatibility_level tracks the product version from SQL Server 2012 on, so Major*10 is
        // the highest level this instance can run and anything below it is a database held back.
        var server = dbs.Select(d => SqlHealth.ParseVersion(d.Version)).FirstOrDefault(v => v != null);
        // Worked example: a ProductVersion with Major 16 gives latest 160, so a database at level
        // 150 is flagged; no parsable version, or a Major below 11, leaves 0 and turns the
        // compatibility check off.
        var latest = server == null || server.Major < 11 ? 0 : server.Major * 10;

        var problems = new List<(string Key, string Text, string? Db, string Detail)>();
        // Values are compared as exact text from the CAST in ConfigSql, so only the untouched
        // defaults match.
        if (config.TryGetValue("max server memory (MB)", out var maxMem) && maxMem == "2147483647")
        {
            problems.Add(("maxmem", "Max server memory is still the default", null,
                "max server memory is still 2147483647 MB (no limit): SQL Server can take all the memory and starve Windows."));
        }

        if (config.TryGetValue("cost threshold for parallelism", out var cost) && cost == "5")
        {
            problems.Add(("cost", "Cost threshold for parallelism is still 5", null,
                "cost threshold for parallelism is still the default of 5, which lets small queries go parallel."));
        }

        foreach (var d in dbs)
        {
            var opts = d.Opts;
            // Opts indexes follow OptionNames: 2 auto_close, 3 auto_shrink, 4 page_verify, 5
            // trustworthy, 0 compatibility_level.
            if (opts[2] == "ON")
            {
                problems.Add(("autoclose:" + d.Name, "Auto-close is on", d.Name, $"{d.Name}: auto-close is ON."));
            }

            if (opts[3] == "ON")
            {
                problems.Add(("autoshrink:" + d.Name, "Auto-shrink is on", d.Name, $"{d.Name}: auto-shrink is ON."));
            }

            // An empty page verify value also fails this test and is shown as unknown.
            if (!opts[4].Equals("CHECKSUM", StringComparison.OrdinalIgnoreCase))
            {
                problems.Add(("pageverify:" + d.Name, "Page verify is not CHECKSUM", d.Name,
                    $"{d.Name}: page verify is {(opts[4].Length == 0 ? "unknown" : opts[4])}, not CHECKSUM."));
            }

            // Database ids 1 to 4 are the system databases, which are left out of the TRUSTWORTHY
            // check.
            if (opts[5] == "ON" && d.Id > 4)
            {
                problems.Add(("trustworthy:" + d.Name, "Trustworthy is on", d.Name, $"{d.Name}: TRUSTWORTHY is ON."));
            }

            if (latest > 0 && long.TryParse(opts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var level) && level < latest)
            {
                problems.Add(("compat:" + d.Name, "Compatibility level is below the server's", d.Name, $"{d.Name}: compatibility level {level} is below the server's {latest}."));
            }
        }

        // Per-database keys carry the database name, so the same problem on two databases is
        // tracked as two keys.
        var change = _problems.Update(problems.Select(p => p.Key));
        var summary = problems.Count == 0 ? "No risky settings found." : $"{problems.Count} risky setting(s) found";
        var server2 = ServerConfig;
        if (change.New.Count > 0)
        {
            // Only problems whose key is new on this check go into the email; ones already
            // reported stay out while they persist.
            var found = problems.Where(p => change.New.Contains(p.Key, StringComparer.OrdinalIgnoreCase)).ToList();
            var lines = new List<string>();
            // Server-wide problems come first, one line each, then database problems grouped by
            // their short text.
            lines.AddRange(found.Where(p => p.Db == null).Select(p => p.Detail));
            foreach (var group in found.Where(p => p.Db != null).GroupBy(p => p.Text))
            {
                lines.Add(_names
                    ? $"{group.Key}: {string.Join("; ", WatchText.Capped(group.Select(p => p.Detail).ToList(), 8))}"
                    : $"{group.Key} on {SecurityLines.Plural(group.Count(), "database", "databases")}.");
            }

            // The summary counts every current problem, while the subject counts only the new
            // ones.
            return WatchCheckResult.Alert(summary, new List<WatchEvent>
            {
                WatchText.Alert(ctx, SecurityLines.Plural(found.Count, "risky setting", "risky settings") + " on " + server2, lines),
            });
        }

        if (change.AllClear)
        {
            // Sent when ProblemSet reports that the earlier problems have all cleared.
            return WatchCheckResult.Ok(summary, new List<WatchEvent> { WatchText.Alert(ctx, "no risky settings on " + server2 + " any more", null) });
        }

        // No new keys: the status still reflects current problems, but no email is sent.
        return problems.Count > 0 ? WatchCheckResult.Alert(summary, null) : WatchCheckResult.Ok(summary, null);
    }
}
