/*
 * Runs SQL Server health checks, one runtime per watch kind: long-running requests, tempdb space,
 * deadlock rate, page life expectancy and database growth. Each runtime extends SqlWatchRuntime,
 * runs one query through QueryAsync on every CheckAsync call, builds a one-line problem summary
 * and returns an Ok, Alert or Error result. Notification events are attached only when the state
 * turns: a ProblemSet reports newly seen or cleared items, and an AlertLatch raises after a run of
 * breaches and clears after a run of good checks. The watch type classes describe the settings
 * form and create the matching runtime. Deadlock history lives in memory only, while growth
 * readings are saved as JSON in the watch context between checks.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// sql.longqueries: a request has been running longer than a limit. The usual symptom of a
/// blocked pile-up.
/// </summary>
public sealed class SqlLongQueryRuntime : SqlWatchRuntime
{
    /// <summary>
    /// Limit in minutes, clamped to 1..100000; the query multiplies it by 60000L so the millisecond
    /// limit is computed as a long, since 100000 × 60000 = 6,000,000,000 would overflow an int.
    /// </summary>
    private readonly int _minutes;
    /// <summary>
    /// When true, the default, the query also skips backup, restore, DBCC, index and statistics
    /// work, listed system tasks and replication programs, which run long by design.
    /// </summary>
    private readonly bool _ignoreMaintenance;
    /// <summary>
    /// Remembers which session ids were over the limit on earlier checks, so a session still
    /// running is not reported again on each check.
    /// </summary>
    private readonly ProblemSet _problems = new();

    public SqlLongQueryRuntime(WatchConfig config, Func<string, CancellationToken, Task<DataTable>>? query = null) : base(config, query)
    {
        var s = new WatchSettings(config);
        _minutes = Math.Clamp(s.Int("MaxMinutes", 15), 1, 100_000);
        _ignoreMaintenance = s.Bool("IgnoreMaintenance", true);
    }

    public override async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        // Appended as-is to the WHERE clause; the empty string leaves the query unchanged.
        var maintenance = _ignoreMaintenance
            ? """
              AND r.command NOT LIKE 'BACKUP%' AND r.command NOT LIKE 'RESTORE%' AND r.command NOT LIKE 'DBCC%'
              AND r.command NOT LIKE 'ALTER INDEX%' AND r.command NOT LIKE 'UPDATE STATISTICS%' AND r.command NOT LIKE 'CREATE INDEX%'
              AND r.command NOT IN ('WAITFOR', 'BRKR TASK', 'TASK MANAGER', 'LOCK MONITOR', 'LOG READER', 'DB STARTUP', 'DB MIRROR', 'HADR', 'SIGNAL HANDLER')
              AND s.program_name NOT LIKE 'Repl-%' AND s.program_name NOT LIKE 'REPL%'
              """
            : "";
        // Reads user requests other than this connection (@@SPID) whose elapsed time is at least
        // the limit, leaving out background waits. total_elapsed_time is in milliseconds and
        // integer division gives whole minutes, e.g. 1,439,999 ms gives 23. In the LIKE patterns,
        // [_] matches a literal underscore rather than any single character.
        var t = await QueryAsync($"""
            SELECT r.session_id, r.total_elapsed_time / 60000 AS minutes, s.login_name, s.host_name, DB_NAME(r.database_id) AS db
            FROM sys.dm_exec_requests AS r
            JOIN sys.dm_exec_sessions AS s ON s.session_id = r.session_id
            WHERE s.is_user_process = 1 AND r.session_id <> @@SPID AND r.total_elapsed_time >= {_minutes * 60000L}
              AND ISNULL(r.wait_type, N'') NOT LIKE N'XE[_]%' AND ISNULL(r.wait_type, N'') NOT LIKE N'HADR[_]%'
              AND ISNULL(r.wait_type, N'') NOT LIKE N'BROKER[_]%' AND ISNULL(r.wait_type, N'') NOT LIKE N'SLEEP[_]%'
              AND ISNULL(r.wait_type, N'') NOT IN (N'SP_SERVER_DIAGNOSTICS_SLEEP', N'WAITFOR', N'DISPATCHER_QUEUE_SEMAPHORE', N'REQUEST_FOR_DEADLOCK_SEARCH')
            {maintenance}
            """, ct);

        // Columns are read by position, so the SELECT order must stay id, minutes, login, host,
        // database.
        var sessions = t.Rows.Cast<DataRow>()
            .Select(r => (id: Convert.ToInt32(r[0], CultureInfo.InvariantCulture), minutes: Convert.ToInt64(r[1], CultureInfo.InvariantCulture),
                login: WatchSql.Str(r[2]), host: WatchSql.Str(r[3]), db: WatchSql.Str(r[4])))
            .ToList();
        // Sessions are keyed by their id as an invariant string; the lookup below builds the key
        // the same way, and the two must match for new sessions to be found.
        var change = _problems.Update(sessions.Select(r => r.id.ToString(CultureInfo.InvariantCulture)));

        // Max is only evaluated when there is at least one session, because Max on an empty
        // sequence throws.
        var problem = sessions.Count == 0
            ? "No query over the limit."
            : $"{sessions.Count} query(ies) over {_minutes} min, longest {sessions.Max(r => r.minutes)} min";
        // Alerts as soon as any session is new, even if others were reported before; only the new
        // ones are listed.
        if (change.New.Count > 0)
        {
            var new_ = sessions.Where(r => change.New.Contains(r.id.ToString(CultureInfo.InvariantCulture))).ToList();
            var detail = new List<string> { "Limit: " + WatchText.Duration(TimeSpan.FromMinutes(_minutes)) };
            // With details on, each line names login, host and database, capped at 8 by
            // WatchText.Capped; without them only id and duration are shown, also at most 8.
            detail.AddRange(IncludeDetails
                ? WatchText.Capped(new_.Select(r => $"Session {r.id}: {WatchText.Duration(TimeSpan.FromMinutes(r.minutes))}, {r.login} on {r.host} in {r.db}").ToList(), 8)
                : new_.Select(r => $"Session {r.id}: running for {WatchText.Duration(TimeSpan.FromMinutes(r.minutes))}").Take(8));
            return WatchCheckResult.Alert(problem,
                new List<WatchEvent> { WatchText.Alert(ctx, $"{new_.Count} long-running quer{(new_.Count == 1 ? "y" : "ies")} on {ServerConfig}", detail) });
        }
        // AllClear sends a recovery event; otherwise sessions still over the limit keep the Alert
        // status without a fresh event, and no sessions gives a plain Ok.
        return change.AllClear
            ? WatchCheckResult.Ok(problem, new List<WatchEvent> { WatchText.Alert(ctx, "no query on " + ServerConfig + " is running too long any more", null) })
            : sessions.Count > 0 ? WatchCheckResult.Alert(problem) : WatchCheckResult.Ok(problem);
    }
}

/// <summary>sql.tempdb: tempdb is filling up inside its files, or the drive it lives on is running out of room.</summary>
public sealed class SqlTempdbWatchType : IWatchType
{
    /// <summary>
    /// These texts are both the choices shown and the saved Mode value; the runtime decides its
    /// mode by comparing the saved string with DriveLow, so editing them changes how saved settings
    /// are read.
    /// </summary>
    public const string UsedInside = "tempdb is nearly full inside its files";
    public const string DriveLow = "the drive holding tempdb is low on space";
    public static readonly string[] Modes = { UsedInside, DriveLow };

    public string Type => "sql.tempdb";

    /// <summary>
    /// Percent means in-use share for one mode and minimum free drive share for the other, as the
    /// field hint says.
    /// </summary>
    public WatchTypeInfo GetInfo() => new(Type,
        "SQL Server: tempdb filling up",
        "Email when tempdb is nearly full, or the drive it lives on is running out of room. A full tempdb stops queries.",
        DefaultCheckSeconds: 60, MinCheckSeconds: WatchTypeInfo.MinimumIntervalSeconds,
        Fields: new List<WatchField>
        {
            SqlWatchFields.Server(),
            new("Mode", "Email me when", "Choice", UsedInside, Modes.ToList()),
            new("Percent", "Limit (%)", "Number", "85", null,
                "For 'nearly full inside its files': percent of tempdb's current size in use. For 'drive low': alert when less than this percent of the drive is free.",
                Min: 1, Max: 100),
            new("ConsecutiveChecks", "Must be true for (checks in a row)", "Number", "3", null, null,
                Min: 1, Max: 100),
        },
        Notice: "tempdb grows on demand, so 'in use' is measured against its current size: a high figure with plenty of free drive space is normal. Needs VIEW SERVER STATE.");

    /// <summary>
    /// ChoiceIndex is negative when the saved Mode matches none of Modes, which rejects the
    /// configuration.
    /// </summary>
    public string? Validate(WatchConfig config)
        => new WatchSettings(config).ChoiceIndex("Mode", Modes) >= 0 ? null : "Choose when to be emailed.";

    public IWatchRuntime CreateRuntime(WatchConfig config) => new SqlTempdbRuntime(config);
}

public sealed class SqlTempdbRuntime : SqlWatchRuntime
{
    /// <summary>
    /// True for every Mode except exactly DriveLow, including a missing Mode, which defaults to
    /// UsedInside.
    /// </summary>
    private readonly bool _inside;
    private readonly int _percent;
    /// <summary>
    /// Raises after the configured run of breaching checks, at least 1, and is built with
    /// clearAfter 2.
    /// </summary>
    private readonly AlertLatch _latch;

    public SqlTempdbRuntime(WatchConfig config, Func<string, CancellationToken, Task<DataTable>>? query = null) : base(config, query)
    {
        var s = new WatchSettings(config);
        _inside = s.Str("Mode", SqlTempdbWatchType.UsedInside) != SqlTempdbWatchType.DriveLow;
        _percent = Math.Clamp(s.Int("Percent", 85), 1, 100);
        _latch = new AlertLatch(Math.Max(1, s.Int("ConsecutiveChecks", 3)), clearAfter: 2);
    }

    public override async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        // The drive figure looks up the volumes holding tempdb's files (database_id 2) and takes
        // the lowest free share among them.
        var t = await QueryAsync("""
            SELECT
                (SELECT SUM(total_page_count) * 8 / 1024 FROM tempdb.sys.dm_db_file_space_usage) AS total_mb,
                (SELECT SUM(allocated_extent_page_count) * 8 / 1024 FROM tempdb.sys.dm_db_file_space_usage) AS used_mb,
                (SELECT MIN(CAST(vs.available_bytes * 100.0 / NULLIF(vs.total_bytes, 0) AS decimal(9,2)))
                   FROM sys.master_files AS mf CROSS APPLY sys.dm_os_volume_stats(mf.database_id, mf.file_id) AS vs
                  WHERE mf.database_id = 2) AS drive_free_pct
            """, ct);
        // SUM over no rows yields NULL, so a DBNull total means the space view returned nothing,
        // which is reported as a permission error.
        if (t.Rows.Count == 0 || t.Rows[0][0] is DBNull)
        {
            return WatchCheckResult.Error("tempdb didn't report its size (the login needs VIEW SERVER STATE).");
        }

        var r = t.Rows[0];
        // The SQL turns 8 KB pages into MB with integer arithmetic, so 1000 pages gives 8000 /
        // 1024 = 7 MB.
        var total = Convert.ToDouble(r[0], CultureInfo.InvariantCulture);
        // A missing used figure counts as 0 MB; a non-positive total gives 0% rather than dividing
        // by zero, and 900 used of 1000 gives 90%.
        var used = r[1] is DBNull ? 0d : Convert.ToDouble(r[1], CultureInfo.InvariantCulture);
        var usedPct = total <= 0 ? 0d : used * 100d / total;
        // Null when no volume stats row is returned or every total_bytes is zero, since NULLIF
        // turns that into NULL and MIN ignores NULLs.
        double? drivePct = r[2] is DBNull ? null : Convert.ToDouble(r[2], CultureInfo.InvariantCulture);

        var problem = $"tempdb {used:N0} of {total:N0} MB in use ({usedPct:0}%)" + (drivePct is { } dp ? $"; drive {dp:0.#}% free" : "");
        bool breached;
        // While the alert is active the limit is loosened so a value hovering near it does not
        // flap: inside mode with 85% stays breached down to 80%, and with 6% the margin is min(5,
        // 3), giving 3%. Drive mode stays breached while free space is under 1.2 times the limit,
        // 12% for a 10% limit. An unreadable drive returns Error before the latch is updated, so
        // the latch keeps its state.
        if (_inside) breached = usedPct >= (_latch.Active ? _percent - Math.Min(5, _percent / 2) : _percent);
        else if (drivePct is null) return WatchCheckResult.Error("The drive holding tempdb couldn't be read (the login needs VIEW SERVER STATE).");
        else breached = drivePct < (_latch.Active ? _percent * 1.2 : _percent);

        // Raised and Cleared carry an event; any other outcome only reports status from whether
        // the latch is active.
        return _latch.Update(breached) switch
        {
            LatchChange.Raised => WatchCheckResult.Alert(problem,
                new List<WatchEvent> { WatchText.Alert(ctx, _inside ? "tempdb on " + ServerConfig + " is nearly full"
                        : "the drive holding tempdb on " + ServerConfig + " is low on space",
                    new[] { problem, $"Limit: {_percent}%" }) }),
            LatchChange.Cleared => WatchCheckResult.Ok(problem,
                new List<WatchEvent> { WatchText.Alert(ctx, "tempdb on " + ServerConfig + " is back to normal", new[] { problem }) }),
            _ => _latch.Active ? WatchCheckResult.Alert(problem) : WatchCheckResult.Ok(problem),
        };
    }
}

/// <summary>sql.deadlocks: deadlocks are being reported more often than the limit.</summary>
public sealed class SqlDeadlockWatchType : IWatchType
{
    public string Type => "sql.deadlocks";

    public WatchTypeInfo GetInfo() => new(Type,
        "SQL Server: deadlock spike",
        "Email when deadlocks happen more often than a limit.",
        DefaultCheckSeconds: 60, MinCheckSeconds: WatchTypeInfo.MinimumIntervalSeconds,
        Fields: new List<WatchField>
        {
            SqlWatchFields.Server(),
            new("Count", "Alert when at least this many deadlocks", "Number", "5", null, null, Min: 1, Max: 100_000),
            new("WithinMinutes", "...within (minutes)", "Number", "10", null, null, Min: 1, Max: 1440),
        },
        Notice: "Counts SQL Server's own deadlock counter between checks. Needs VIEW SERVER STATE. A restart of SQL Server resets the counter and is handled.");

    /// <summary>
    /// Accepts any settings; the runtime constructor clamps the numbers instead.
    /// </summary>
    public string? Validate(WatchConfig config) => null;
    public IWatchRuntime CreateRuntime(WatchConfig config) => new SqlDeadlockRuntime(config);
}

public sealed class SqlDeadlockRuntime : SqlWatchRuntime
{
    private readonly int _count;
    private readonly TimeSpan _within;
    /// <summary>
    /// Previous counter reading, null until the first check; the counter is treated as a running
    /// total, so the difference between two readings is the number of deadlocks in between.
    /// </summary>
    private long? _last;
    /// <summary>
    /// Raises on the first breaching check and is built with clearAfter 2.
    /// </summary>
    private readonly AlertLatch _latch = new(1, clearAfter: 2);
    /// <summary>
    /// Deadlocks per check, oldest first, only for checks where the counter rose; it lives in
    /// memory, so a new runtime starts with an empty window.
    /// </summary>
    private readonly Queue<(DateTimeOffset at, long count)> _recent = new();

    public SqlDeadlockRuntime(WatchConfig config, Func<string, CancellationToken, Task<DataTable>>? query = null) : base(config, query)
    {
        var s = new WatchSettings(config);
        _count = Math.Max(1, s.Int("Count", 5));
        _within = TimeSpan.FromMinutes(Math.Clamp(s.Int("WithinMinutes", 10), 1, 1440));
    }

    public override async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        var t = await QueryAsync("""
            SELECT cntr_value FROM sys.dm_os_performance_counters
            WHERE counter_name = 'Number of Deadlocks/sec' AND instance_name = '_Total'
            """, ct);
        if (t.Rows.Count == 0) return WatchCheckResult.Error("SQL Server didn't report its deadlock counter (the login needs VIEW SERVER STATE).");
        var reading = Convert.ToInt64(t.Rows[0][0], CultureInfo.InvariantCulture);

        // A lower reading means SQL Server restarted: count up again from there rather than
        // reporting a negative difference.
        if (_last is null || reading < _last)
        {
            // The first reading and any reading after a restart only set the baseline; entries
            // already in the queue stay and age out normally.
            var firstRead = _last is null;
            _last = reading;
            return WatchCheckResult.Ok(firstRead ? "Counting deadlocks from now on." : "SQL Server restarted; counting deadlocks again.");
        }

        var delta = reading - _last.Value;
        _last = reading;
        // A zero difference is not queued, so quiet checks add nothing to the window.
        if (delta > 0) _recent.Enqueue((now, delta));
        while (_recent.Count > 0 && now - _recent.Peek().at > _within) _recent.Dequeue();
        // The loop above drops entries older than the window first; an entry exactly the window's
        // age is kept, since the test is strictly greater. With the defaults, 2 deadlocks at 10:02
        // and 3 at 10:08 give 5 at 10:10, which meets the limit of 5.
        var total = _recent.Sum(r => r.count);

        var problem = $"{total} deadlock(s) in the last {WatchText.Duration(_within)}";
        return _latch.Update(total >= _count) switch
        {
            LatchChange.Raised => WatchCheckResult.Alert(problem,
                new List<WatchEvent> { WatchText.Alert(ctx, $"{total} deadlocks on " + ServerConfig + " in " + WatchText.Duration(_within),
                    new[] { $"Limit: {_count} within {WatchText.Duration(_within)}" }) }),
            LatchChange.Cleared => WatchCheckResult.Ok(problem,
                new List<WatchEvent> { WatchText.Alert(ctx, "deadlocks on " + ServerConfig + " are back to normal", null) }),
            _ => _latch.Active ? WatchCheckResult.Alert(problem) : WatchCheckResult.Ok(problem),
        };
    }
}

/// <summary>sql.ple: page life expectancy is low, so SQL Server is under memory pressure.</summary>
public sealed class SqlPageLifeWatchType : IWatchType
{
    public string Type => "sql.ple";

    public WatchTypeInfo GetInfo() => new(Type,
        "SQL Server: low page life expectancy",
        "Email when pages stay in memory for only a short time (memory pressure): page life expectancy below a limit.",
        DefaultCheckSeconds: 60, MinCheckSeconds: WatchTypeInfo.MinimumIntervalSeconds,
        Fields: new List<WatchField>
        {
            SqlWatchFields.Server(),
            new("MinSeconds", "Alert when page life expectancy is below (seconds)", "Number", "300", null,
                "A common rule of thumb is 300 seconds per 4 GB of buffer pool; a server with lots of memory should be well above that.", Min: 1, Max: 1_000_000),
            new("ConsecutiveChecks", "Must be true for (checks in a row)", "Number", "5", null,
                "It dips briefly after a big scan or a restart; only a sustained low value alerts.", Min: 1, Max: 100),
        },
        Notice: "Needs VIEW SERVER STATE.");

    public string? Validate(WatchConfig config) => null;
    public IWatchRuntime CreateRuntime(WatchConfig config) => new SqlPageLifeRuntime(config);
}

public sealed class SqlPageLifeRuntime : SqlWatchRuntime
{
    private readonly long _min;
    private readonly AlertLatch _latch;

    public SqlPageLifeRuntime(WatchConfig config, Func<string, CancellationToken, Task<DataTable>>? query = null) : base(config, query)
    {
        var s = new WatchSettings(config);
        // Limit in seconds, at least 1.
        _min = Math.Max(1, s.Int("MinSeconds", 300));
        // Raises after the configured run of low readings, five by default, and is built with
        // clearAfter 3.
        _latch = new AlertLatch(Math.Max(1, s.Int("ConsecutiveChecks", 5)), clearAfter: 3);
    }

    public override async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        var t = await QueryAsync("""
            SELECT cntr_value FROM sys.dm_os_performance_counters
            WHERE counter_name = 'Page life expectancy' AND object_name LIKE '%Buffer Manager%'
            """, ct);
        if (t.Rows.Count == 0) return WatchCheckResult.Error("SQL Server didn't report page life expectancy (the login needs VIEW SERVER STATE).");
        var ple = Convert.ToInt64(t.Rows[0][0], CultureInfo.InvariantCulture);

        var problem = $"Page life expectancy {ple:N0} s (limit {_min:N0} s)";
        // Once active the limit becomes 1.2 times higher, so with 300 s the alert holds until page
        // life expectancy reaches 360 s.
        return _latch.Update(ple < (_latch.Active ? _min * 1.2 : _min)) switch
        {
            LatchChange.Raised => WatchCheckResult.Alert(problem,
                new List<WatchEvent> { WatchText.Alert(ctx, $"memory pressure on {ServerConfig}: page life expectancy is {ple:N0} s", new[] { problem }) }),
            LatchChange.Cleared => WatchCheckResult.Ok(problem,
                new List<WatchEvent> { WatchText.Alert(ctx, "page life expectancy on " + ServerConfig + " has recovered", new[] { problem }) }),
            _ => _latch.Active ? WatchCheckResult.Alert(problem) : WatchCheckResult.Ok(problem),
        };
    }
}

/// <summary>
/// sql.dbgrowth: a database has grown by more than a limit over a window. A runaway table, a
/// log that isn't being truncated, an import that wasn't expected.
/// </summary>
public sealed class SqlDbGrowthWatchType : IWatchType
{
    public string Type => "sql.dbgrowth";

    public WatchTypeInfo GetInfo() => new(Type,
        "SQL Server: database growing fast",
        "Email when a database's files have grown by more than a limit over a period (a runaway table, a log that is not being truncated).",
        DefaultCheckSeconds: 900, MinCheckSeconds: WatchTypeInfo.MinimumIntervalSeconds,
        Fields: new List<WatchField>
        {
            SqlWatchFields.Server(),
            new("GrowthMb", "Alert when a database grows by more than (MB)", "Number", "10240", null, null, Min: 1, Max: 100_000_000),
            new("WindowHours", "...within (hours)", "Number", "24", null, null, Min: 1, Max: 720),
            new("Exclude", "Ignore these databases", "Text", "", null, "Optional, comma-separated names. tempdb is always ignored."),
            SqlWatchFields.Details("database names", defaultOn: true),
        },
        Notice: "Measures the total size of each database's files (data and log) on every check and compares with the earliest reading in the window. It needs a full window of readings before it can judge, and starts over when the watch is edited.");

    public string? Validate(WatchConfig config) => null;
    public IWatchRuntime CreateRuntime(WatchConfig config) => new SqlDbGrowthRuntime(config);
}

public sealed class SqlDbGrowthRuntime : SqlWatchRuntime
{
    /// <summary>
    /// Key under which the per-database readings are stored in the watch state.
    /// </summary>
    private const string TrendKey = "dbSizes";
    private readonly double _growthMb;
    private readonly TimeSpan _window;
    /// <summary>
    /// Databases named here are dropped from the size list before any tracking, so they have no
    /// saved readings.
    /// </summary>
    private readonly HashSet<string> _exclude;
    /// <summary>
    /// Keyed by database name, so each database that crosses the limit is alerted once until it
    /// drops out of the growing list.
    /// </summary>
    private readonly ProblemSet _problems = new();

    public SqlDbGrowthRuntime(WatchConfig config, Func<string, CancellationToken, Task<DataTable>>? query = null) : base(config, query)
    {
        var s = new WatchSettings(config);
        _growthMb = Math.Max(1, s.Int("GrowthMb", 10240));
        _window = TimeSpan.FromHours(Math.Clamp(s.Int("WindowHours", 24), 1, 720));
        _exclude = SqlMore.NameSet(s.Str("Exclude", ""));
    }

    public override async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        // sys.master_files size is in 8 KB pages; summing per database covers data and log files,
        // and × 8 / 1024 gives MB.
        var t = await QueryAsync("""
            SELECT DB_NAME(database_id) AS name, CAST(SUM(size) * 8.0 / 1024 AS decimal(19,2)) AS mb
            FROM sys.master_files GROUP BY database_id
            """, ct);
        // Names of zero length and excluded names are dropped here.
        var sizes = t.Rows.Cast<DataRow>()
            .Select(r => (name: WatchSql.Str(r[0]), mb: Convert.ToDouble(r[1], CultureInfo.InvariantCulture)))
            .Where(d => d.name.Length > 0 && !_exclude.Contains(d.name))
            .ToList();

        // Readings per database, kept as "unix seconds=MB" pairs; databases that are gone are forgotten.
        var all = LoadAll(ReadState(ctx));
        // ToList copies the keys first, because removing from a dictionary while enumerating its
        // Keys throws.
        foreach (var gone in all.Keys.Where(k => sizes.All(s => !s.name.Equals(k, StringComparison.OrdinalIgnoreCase))).ToList())
        {
            all.Remove(gone);
        }

        // Window start in Unix seconds; with now at 1,000,000 and 24 hours, start is 913,600.
        var start = (now - _window).ToUnixTimeSeconds();
        var grew = new List<(string name, double now, double then)>();
        foreach (var d in sizes)
        {
            // Saved text is "seconds=MB" pairs separated by ';'; pieces that do not parse are
            // skipped.
            var readings = new List<(long at, double mb)>();
            if (all.TryGetValue(d.name, out var saved) && saved != null)
            {
                foreach (var part in saved.Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    var bits = part.Split('=');
                    if (bits.Length == 2
                        && long.TryParse(bits[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var at)
                        && double.TryParse(bits[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var mb))
                    {
                        readings.Add((at, mb));
                    }
                }
            }
            // The current reading is appended last, keeping the list in time order.
            readings.Add((now.ToUnixTimeSeconds(), d.mb));

            // The last reading from before the window is the baseline; older ones are dropped.
            while (readings.Count > 1 && readings[1].at <= start) readings.RemoveAt(0);

            // The trimmed list is written back; the "R" format gives a string that parses back to
            // the same double.
            var text = new StringBuilder();
            foreach (var (at, mb) in readings)
            {
                if (text.Length > 0) text.Append(';');
                text.Append(at.ToString(CultureInfo.InvariantCulture)).Append('=').Append(mb.ToString("R", CultureInfo.InvariantCulture));
            }
            // The dictionary compares names case-insensitively, so a change in a name's case
            // reuses the same entry.
            all[d.name] = text.ToString();

            // Judged only once the baseline is at or before the window start, i.e. a full window
            // of history. With a 24 hour window and readings 30 h, 25 h and 23 h ago, the 30 h one
            // is trimmed, the 25 h one becomes the baseline, and 10,500 MB now against 100 MB then
            // is 10,400 MB, at least the 10,240 MB default.
            if (readings[0].at <= start && d.mb - readings[0].mb >= _growthMb)
            {
                grew.Add((d.name, d.mb, readings[0].mb));
            }
        }
        // Saved once after all databases are processed, including entries for databases that have
        // not yet grown.
        WriteState(ctx, JsonSerializer.Serialize(all));

        // Database names become the problem keys; the lookup below matches them
        // case-insensitively.
        var change = _problems.Update(grew.Select(g => g.name));
        var problem = grew.Count == 0 ? "No database has grown by " + WatchText.NumberWithUnit(_growthMb, "MB") + " yet."
            : $"{grew.Count} database(s) grew by {WatchText.NumberWithUnit(_growthMb, "MB")} within {WatchText.Duration(_window)}";
        if (change.New.Count > 0)
        {
            var fresh = grew.Where(g => change.New.Contains(g.name, StringComparer.OrdinalIgnoreCase)).ToList();
            var detail = new List<string> { $"Limit: {WatchText.NumberWithUnit(_growthMb, "MB")} within {WatchText.Duration(_window)}" };
            if (IncludeDetails)
            {
                detail.AddRange(WatchText.Capped(fresh.Select(g => $"{g.name}: {g.then:N0} -> {g.now:N0} MB (+{g.now - g.then:N0})").ToList(), 8));
            }
            return WatchCheckResult.Alert(problem, new List<WatchEvent>
            {
                WatchText.Alert(ctx, $"{fresh.Count} database{(fresh.Count == 1 ? " has" : "s have")} grown by {WatchText.NumberWithUnit(_growthMb, "MB")} on {ServerConfig}", detail),
            });
        }
        // Databases still over the limit after their first alert keep the Alert status without a
        // fresh event.
        return grew.Count > 0 ? WatchCheckResult.Alert(problem) : WatchCheckResult.Ok(problem);
    }

    /// <summary>The readings kept between checks; a test check reads them but never writes them back.</summary>
    private static string? ReadState(WatchContext ctx) => ctx.State.Get(TrendKey);

    /// <summary>
    /// Test checks skip the write, so running a test never alters the saved history.
    /// </summary>
    private static void WriteState(WatchContext ctx, string json)
    {
        if (!ctx.IsTest) ctx.State.Set(TrendKey, json);
    }

    /// <summary>
    /// Null state gives an empty map; a JSON null also becomes empty; the result is copied into a
    /// case-insensitive dictionary. Malformed JSON restarts the history instead of failing the
    /// check.
    /// </summary>
    private static Dictionary<string, string> LoadAll(string? json)
    {
        try
        {
            return json == null
                ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new Dictionary<string, string>(),
                    StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
