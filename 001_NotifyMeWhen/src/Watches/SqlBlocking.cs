/*
 * Reports SQL Server sessions that have been blocked for at least a set number of seconds. The
 * query lists waiting requests with a blocker and includes the blocker's login and host. From
 * these rows the runtime finds the head blockers, meaning blockers that are not themselves
 * blocked. Whether any blocking exists is fed to a latch. An alert with counts and head sessions
 * is sent when the latch raises, and a cleared email when it clears.
 */
using System.Data;
using System.Globalization;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches
{
    public sealed class SqlBlockingWatchType : IWatchType
    {
        public string Type => "sql.blocking";

        public WatchTypeInfo GetInfo() => new(
            Type, "SQL Server: blocking",
            "Email when sessions have been blocked for longer than a limit, and again when the blocking clears.",
            DefaultCheckSeconds: 30, MinCheckSeconds: 10,
            Fields: [
                SqlWatchFields.Server(),
                new WatchField("MinSeconds", "Blocked for at least (sec)", "Number", "30", Required: true, Min: 1, Max: 86400),
                SqlWatchFields.Details("login and host names", false)
            ],
            Notice: "Needs the VIEW SERVER STATE permission on the server. Query text is never read.");

        public string? Validate(WatchConfig config) => null;
        public IWatchRuntime CreateRuntime(WatchConfig config) => new SqlBlockingRuntime(config);
    }

    /// <summary>Alerts when a session has been blocked for longer than a limit.</summary>
    public sealed class SqlBlockingRuntime : SqlWatchRuntime
    {
        private readonly int _seconds;
        private readonly AlertLatch _latch = new(raiseAfter: 1, clearAfter: 2);

        public SqlBlockingRuntime(WatchConfig config) : base(config)
            => _seconds = Math.Clamp(new WatchSettings(config).Int("MinSeconds", 30), 1, 86400);

        public override async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
        {
            // wait_time is in milliseconds, so the limit is scaled: 30 seconds becomes 30000.
            // wait_s is whole seconds from integer division.
            var t = await QueryAsync($@"SELECT r.session_id, r.blocking_session_id, r.wait_time / 1000 AS wait_s,
       bs.login_name AS blocker_login, bs.host_name AS blocker_host
FROM sys.dm_exec_requests AS r
LEFT JOIN sys.dm_exec_sessions AS bs ON bs.session_id = r.blocking_session_id
WHERE r.blocking_session_id > 0 AND r.wait_time >= {_seconds * 1000L}", ct);
            var rows = t.Rows.Cast<DataRow>().ToList();
            var blocked = rows.Select(r => Convert.ToInt32(r[0], CultureInfo.InvariantCulture)).ToHashSet();
            // Grouping by blocker yields one group per head. Rows 52←51 and 53←52 give only head
            // 51, since 52 is blocked. Only waits over the limit are returned, so a blocker that
            // has itself waited less can still show as a head.
            var heads = rows.Where(r => !blocked.Contains(Convert.ToInt32(r[1], CultureInfo.InvariantCulture)))
                .GroupBy(r => Convert.ToInt32(r[1], CultureInfo.InvariantCulture)).ToList();
            // Longest wait in whole seconds, or 0 when there are no rows.
            var longest = rows.Count == 0 ? 0 : rows.Max(r => Convert.ToInt32(r[2], CultureInfo.InvariantCulture));

            var summary = rows.Count == 0 ? "No blocking." : $"{rows.Count} blocked session(s), longest wait {longest}s, {heads.Count} head blocker(s)";
            switch (_latch.Update(rows.Count > 0))
            {
                case LatchChange.Raised:
                    // At most 10 head session IDs are listed.
                    var details = new List<string>
                    {
                        $"{rows.Count} session(s) blocked; longest wait {WatchText.Duration(TimeSpan.FromSeconds(longest))}",
                        $"{heads.Count} head blocker session(s): " + string.Join(", ", heads.Select(h => h.Key).Take(10))
                    };
                    // Login and host come from each head's first row, for at most 5 heads, and
                    // only when details are enabled.
                    if (IncludeDetails)
                        details.AddRange(heads.Take(5).Select(h => $"Session {h.Key}: {WatchSql.Str(h.First()[3])} on {WatchSql.Str(h.First()[4])}"));
                    return WatchCheckResult.Alert(summary, [WatchText.Alert(ctx, $"blocking on {ServerConfig}", details)]);
                case LatchChange.Cleared:
                    return WatchCheckResult.Ok(summary, [WatchText.Alert(ctx, $"blocking on {ServerConfig} has cleared")]);
                default:
                    // Between transitions, no event is sent and the status follows the latch's
                    // Active state.
                    return _latch.Active ? WatchCheckResult.Alert(summary) : WatchCheckResult.Ok(summary);
            }
        }
    }
}
