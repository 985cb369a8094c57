/*
 * Counts failed SQL Server logins from the current error log within a sliding time window and
 * raises or clears an email alert. The type class supplies the form and builds a runtime. Each
 * CheckAsync reads the server clock and asks xp_readerrorlog for 'Login failed' lines since the
 * last stored timestamp. It appends the new ones to an in-memory queue, drops those older than the
 * window, and compares the count with the limit through an AlertLatch. The newest seen timestamp
 * is kept in ctx.State under failedLoginLastUtc, so later checks read only newer entries.
 */
using System.Globalization;

using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Emails when many logins to a SQL Server fail within a short time: password guessing, or a job whose service password expired.
/// </summary>
public sealed class SqlFailedLoginWatchType : IWatchType
{
    public string Type => "sql.failedlogins";

    public WatchTypeInfo GetInfo()
        => new WatchTypeInfo(
            Type,
            "SQL Server: failed-login spike",
            "Email when many logins to a SQL Server fail within a short time (password guessing, an expired service password).",
            DefaultCheckSeconds: 60,
            MinCheckSeconds: 15,
            Fields:
            [
                SqlWatchFields.Server(),
                new WatchField("Count", "Alert when at least this many fail", "Number", "10", null, null, true, 1, 100_000),
                new WatchField("WithinMinutes", "...within (minutes)", "Number", "10", null, null, true, 1, 1_440),
                SqlWatchFields.Details("the most common failure text", defaultOn: false)
            ],
            Notice: "Reads the current SQL Server error log, which needs the sysadmin or securityadmin role (or an equivalent grant). Failure text names logins and client addresses, so it is off by default.");

    public string? Validate(WatchConfig config) => null;

    public IWatchRuntime CreateRuntime(WatchConfig config) => new SqlFailedLoginRuntime(config);
}

public sealed class SqlFailedLoginRuntime : SqlWatchRuntime
{
    private const string LastKey = "failedLoginLastUtc";

    private readonly int _count;
    private readonly TimeSpan _within;
    private readonly AlertLatch _latch = new(1);
    /// <summary>
    /// Times of failures still inside the window, oldest first. The queue lives in memory only, so
    /// it starts empty for a new runtime.
    /// </summary>
    private readonly Queue<DateTime> _recent = new();

    public SqlFailedLoginRuntime(WatchConfig config, QueryFunc? query = null) : base(config, query)
    {
        var s = new WatchSettings(config);
        _count = Math.Max(1, s.Int("Count", 10));
        _within = TimeSpan.FromMinutes(Math.Clamp(s.Int("WithinMinutes", 10), 1, 1440));
    }

    public override async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        var serverNow = await QueryAsync("SELECT GETDATE() AS server_now", ct);
        // Server time is preferred because the window is compared with error-log times from the
        // server. This process's local time is the fallback when no DateTime comes back.
        var nowLocal = serverNow.Rows.Count > 0 && serverNow.Rows[0][0] is DateTime t
            ? t
            : now.LocalDateTime;

        // A missing or unparsable stored value means this is the first run. RoundtripKind reads
        // back the "O" format written below.
        var firstRun = !DateTime.TryParse(ctx.State.Get(LastKey), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var last);
        // Later runs start one second before the last seen entry, because the start text drops
        // fractions of a second. The overlap is removed by the When > last filter.
        var start = firstRun ? nowLocal - _within : last.AddSeconds(-1);
        var from = start.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

        // xp_readerrorlog 0 = current log, 1 = SQL Server log (not the agent log).
        var table = await QueryAsync(
            $"EXEC master.dbo.xp_readerrorlog 0, 1, N'Login failed', NULL, '{from}', NULL, N'asc'", ct);

        var events = table.Rows.Cast<System.Data.DataRow>()
            .Where(r => r[0] is DateTime)
            .Select(r =>
            {
                var when = (DateTime)r[0];
                // Columns: date, processinfo, text. Without a text column the text is left empty.
                var text = r.Table.Columns.Count > 2 ? WatchSql.Str(r[2]) : string.Empty;
                return (When: when, Text: text);
            })
            .OrderBy(e => e.When)
            .ToList();

        if (firstRun)
        {
            ctx.State.Set(LastKey, nowLocal.ToString("O"));
            // The first run only records a starting point. Earlier failures are counted in the
            // status text but are never alerted on or added to the queue.
            return WatchCheckResult.Ok($"Watching. {events.Count(e => nowLocal - e.When <= _within)} failed login(s) in the last {WatchText.Duration(_within)} (not reported).");
        }

        var newEvents = events.Where(e => e.When > last).ToList();
        if (newEvents.Count > 0)
        {
            // The bookmark moves to the newest entry read, not to the current time. A check that
            // finds nothing leaves it unchanged.
            ctx.State.Set(LastKey, newEvents.Max(e => e.When).ToString("O"));
        }
        foreach (var e in newEvents)
        {
            _recent.Enqueue(e.When);
        }
        // Example: with a 10-minute window at 12:30, an entry from 12:19 (11 minutes old) is
        // dropped, and one from 12:20 (exactly 10 minutes old) is kept.
        while (_recent.Count > 0 && nowLocal - _recent.Peek() > _within)
        {
            _recent.Dequeue();
        }

        var state = $"{_recent.Count} failed login(s) in the last {WatchText.Duration(_within)}";

        // The condition is count >= limit, so a Count of 10 is met at the tenth failure still in
        // the window.
        switch (_latch.Update(_recent.Count >= _count))
        {
            case LatchChange.Raised:
            {
                var detail = new List<string> { $"Limit: {_count} within {WatchText.Duration(_within)}" };
                if (IncludeDetails)
                {
                    // Group the distinct failure causes so one noisy client does not bury the rest.
                    detail.AddRange(WatchText.Capped(newEvents
                        .GroupBy(e => WatchText.Clip(e.Text, 160))
                        .OrderByDescending(g => g.Count())
                        .Select(g => $"{g.Count()} x {g.Key}")
                        .ToList(), 3));
                }
                return WatchCheckResult.Alert(state, [WatchText.Alert(ctx,
                    $"{_recent.Count} failed logins on {ServerConfig} in {WatchText.Duration(_within)}", detail)]);
            }
            case LatchChange.Cleared:
                return WatchCheckResult.Ok(state,
                    [WatchText.Alert(ctx, $"failed logins on {ServerConfig} are back to normal")]);
            default:
                return _latch.Active
                    ? WatchCheckResult.Alert(state)
                    : WatchCheckResult.Ok(state);
        }
    }
}
