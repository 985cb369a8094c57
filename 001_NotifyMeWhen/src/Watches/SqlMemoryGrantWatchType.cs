/*
 * Watches memory-grant pressure on a SQL Server. Each check reads the grant list and works out how
 * many queries are waiting, the longest wait, the largest request and the sessions above the huge
 * size. The pressure flag feeds an AlertLatch and the huge session ids feed a ProblemSet. Emails
 * are sent only when these report a change: raised, cleared, new huge sessions, or all clear.
 * Optional detail rows are read at most once per check and shared between both alerts. The
 * semaphore count and the details are best-effort extras.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches
{
    public sealed class SqlMemoryGrantWatchType : IWatchType
    {
        public string Type => "sql.memgrants";
        public WatchTypeInfo GetInfo() => new(Type, "SQL Server: queries waiting for memory", "Email when queries are queued waiting for a memory grant, or a single query asks for a huge amount of memory (even if it gets it).", 60, 15, new List<WatchField>
        {
            SqlWatchFields.Server(),
            new("WaitingCount", "Alert when this many queries are waiting", "Number", "3", null, null, true, 1, 100000),
            new("WaitSeconds", "...or one has waited longer than (seconds)", "Number", "30", null, null, true, 1, 86400),
            new("ConsecutiveChecks", "Must be true for (checks in a row)", "Number", "2", null, "A short queue after a big report starts is normal; only a queue that lasts alerts.", false, 1, 100),
            new("HugeGb", "Also alert when one query asks for more than (GB)", "Number", "16", null, "One badly shaped query can ask for tens of GB and starve everything else, even when it gets the memory.", true, 1, 100000),
            new("IncludeDetails", "Include the login, database and start of the query text in the email", "Bool", "false", null, "Query text can contain customer data. Included text leaves this PC through the SOLMEVIO email relay. Off: the email only gives counts and sizes.", false, null, null)
        }, "Reads sys.dm_exec_query_memory_grants; needs VIEW SERVER STATE. The email always gives counts, waiting times and sizes. Queries that were already waiting or already huge when the watch starts are reported on the first check.");
        public string Validate(WatchConfig config) => null;
        public IWatchRuntime CreateRuntime(WatchConfig config) => new SqlMemoryGrantRuntime(config);
    }

    public sealed class SqlMemoryGrantRuntime : SqlHealthRuntime
    {
        private readonly int _waitingCount;
        /// <summary>
        /// Stored in milliseconds, e.g. WaitSeconds 30 gives 30000.
        /// </summary>
        private readonly long _waitMs;
        /// <summary>
        /// Stored in MB so it compares directly with grant sizes, e.g. HugeGb 16 gives 16384.0.
        /// </summary>
        private readonly double _hugeMb;
        private readonly AlertLatch _pressure;
        /// <summary>
        /// Holds the session ids of huge grants between checks, so only sessions not seen before
        /// raise an alert.
        /// </summary>
        private readonly ProblemSet _huge = new();

        public SqlMemoryGrantRuntime(WatchConfig config, Func<string, CancellationToken, Task<DataTable>> query = null) : base(config, query)
        {
            var s = new WatchSettings(config);
            // The clamps use the same ranges as the fields in GetInfo, so an out-of-range value
            // such as 0 is pulled up to 1.
            _waitingCount = Math.Clamp(s.Int("WaitingCount", 3), 1, 100000);
            _waitMs = Math.Clamp(s.Int("WaitSeconds", 30), 1, 86400) * 1000L;
            _hugeMb = Math.Clamp(s.Int("HugeGb", 16), 1, 100000) * 1024.0;
            _pressure = new AlertLatch(Math.Clamp(s.Int("ConsecutiveChecks", 2), 1, 100), 2);
        }

        /// <summary>
        /// CheckCoreAsync reads these five columns by position, so their order matters. Waiting
        /// rows (no grant_time) come first, then larger requests. wait_ms is nonzero only for
        /// waiting rows. Integer division turns KB into whole MB, e.g. 1500 KB gives 1.
        /// </summary>
        public const string GrantsSql = @"SELECT TOP (2000) g.session_id, CASE WHEN g.grant_time IS NULL THEN 1 ELSE 0 END AS waiting,
       CASE WHEN g.grant_time IS NULL THEN ISNULL(g.wait_time_ms, 0) ELSE 0 END AS wait_ms,
       g.requested_memory_kb / 1024 AS requested_mb, ISNULL(g.granted_memory_kb, 0) / 1024 AS granted_mb
FROM sys.dm_exec_query_memory_grants AS g
WHERE g.session_id <> @@SPID
ORDER BY CASE WHEN g.grant_time IS NULL THEN 0 ELSE 1 END, g.requested_memory_kb DESC";

        public const string SemaphoreSql = "SELECT ISNULL(SUM(waiter_count), 0) AS waiters FROM sys.dm_exec_query_resource_semaphores";
        /// <summary>
        /// Uses the same order as GrantsSql, so the first five rows favour waiting and large
        /// grants. Query text is cut to 200 characters here and to 160 later.
        /// </summary>
        public const string DetailsSql = @"SELECT TOP (5) g.session_id, s.login_name, DB_NAME(s.database_id) AS db, g.requested_memory_kb / 1024 AS requested_mb, LEFT(t.text, 200) AS sql_text
FROM sys.dm_exec_query_memory_grants AS g
LEFT JOIN sys.dm_exec_sessions AS s ON s.session_id = g.session_id
OUTER APPLY sys.dm_exec_sql_text(g.sql_handle) AS t
WHERE g.session_id <> @@SPID
ORDER BY CASE WHEN g.grant_time IS NULL THEN 0 ELSE 1 END, g.requested_memory_kb DESC";

        protected override string Permission => "VIEW SERVER STATE";

        protected override async Task<WatchCheckResult> CheckCoreAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
        {
            var table = await QueryAsync(GrantsSql, ct);
            var grants = table.Rows.Cast<DataRow>().Select(r => (Session: SqlHealth.Long(r[0]), Waiting: SqlHealth.Long(r[1]) == 1, Wait: SqlHealth.Long(r[2]), Requested: SqlHealth.Long(r[3]), Granted: SqlHealth.Long(r[4]))).ToList();
            var waiting = grants.Where(g => g.Waiting).ToList();
            var longestMs = waiting.Count == 0 ? 0 : waiting.Max(g => g.Wait);
            // Uses the larger of requested and granted for each row. An empty list gives 0.
            var largestMb = grants.Count == 0 ? 0 : grants.Max(g => Math.Max(g.Requested, g.Granted));
            // Uses >=, so with HugeGb 16 a 16384 MB request already counts as huge.
            var huge = grants.Where(g => Math.Max(g.Requested, g.Granted) >= _hugeMb).ToList();

            long semaphoreWaiters = 0;
            // Other failures leave semaphoreWaiters at 0. A permission refusal is not caught here,
            // so it reaches CheckAsync and turns the whole check into a permission error.
            try { var dt = await QueryAsync(SemaphoreSql, ct); semaphoreWaiters = dt.Rows.Count == 0 ? 0 : SqlHealth.Long(dt.Rows[0][0]); }
            catch (Exception x) when (x is not OperationCanceledException && !SqlHealth.IsPermissionDenied(x)) { /* extra detail only */ }

            var detail = $"{waiting.Count} waiting, longest wait {SqlHealth.Seconds(longestMs)}, largest request {SqlHealth.Gb(largestMb)}";
            var events = new List<WatchEvent>();
            // With the defaults 3 and 30 s, one query waiting 45 s counts as pressure, but two
            // queries waiting 10 s do not.
            var pressureChange = _pressure.Update(waiting.Count >= _waitingCount || (waiting.Count > 0 && longestMs >= _waitMs));
            var hugeChange = _huge.Update(huge.Select(g => g.Session.ToString(CultureInfo.InvariantCulture)));

            IReadOnlyList<string> details = null;
            // Details are read only when this check raises an alert, and at most once.
            if (IncludeDetails && (pressureChange == LatchChange.Raised || hugeChange.New.Count > 0)) details = await ReadDetailsAsync(ct);

            if (pressureChange == LatchChange.Raised)
            {
                var lines = new List<string>
                {
                    $"{waiting.Count} quer{(waiting.Count == 1 ? "y is" : "ies are")} waiting for a memory grant; the longest has waited {SqlHealth.Seconds(longestMs)}.",
                    $"Limits: {_waitingCount} waiting, or one waiting more than {SqlHealth.Seconds(_waitMs)}.",
                    "Largest request: " + SqlHealth.Gb(largestMb) + "."
                };
                if (semaphoreWaiters > 0) lines.Add($"Resource semaphore waiters: {semaphoreWaiters:N0}.");
                if (details != null) lines.AddRange(details);
                events.Add(WatchText.Alert(ctx, $"{waiting.Count} quer{(waiting.Count == 1 ? "y" : "ies")} on {ServerConfig} waiting for memory", lines));
            }
            else if (pressureChange == LatchChange.Cleared) events.Add(WatchText.Alert(ctx, "no queries on " + ServerConfig + " are waiting for memory any more", null));

            if (hugeChange.New.Count > 0)
            {
                // Keeps only the huge sessions first seen in this check. Sessions already reported
                // stay out of this alert's counts.
                var blowing = huge.Where(g => hugeChange.New.Contains(g.Session.ToString(CultureInfo.InvariantCulture), StringComparer.OrdinalIgnoreCase)).ToList();
                var all = new List<string>
                {
                    $"{blowing.Count} quer{(blowing.Count == 1 ? "y asks" : "ies ask")} for more than {SqlHealth.Gb(_hugeMb)} of memory; the largest asks for {SqlHealth.Gb(blowing.Max(g => Math.Max(g.Requested, g.Granted)))}.",
                    $"{blowing.Count(g => g.Waiting)} of them {(blowing.Count(g => g.Waiting) == 1 ? "is" : "are")} still waiting, the rest already got it."
                };
                // Details are added here only when the pressure alert did not already carry them,
                // so the same rows never appear twice.
                if (details != null && pressureChange != LatchChange.Raised) all.AddRange(details);
                events.Add(WatchText.Alert(ctx, $"a query on {ServerConfig} asks for a huge memory grant ({SqlHealth.Gb(blowing.Max(g => Math.Max(g.Requested, g.Granted)))})", all));
            }
            else if (hugeChange.AllClear) events.Add(WatchText.Alert(ctx, "no huge memory grants on " + ServerConfig + " any more", null));

            // The check stays in alert status while the latch is active or any huge session
            // remains, even when no email is sent.
            var active = _pressure.Active || _huge.Any;
            return active ? WatchCheckResult.Alert(detail, events.Count > 0 ? events : null) : WatchCheckResult.Ok(detail, events.Count > 0 ? events : null);
        }

        /// <summary>
        /// Any failure other than cancellation, including a permission refusal, gives null, so the
        /// alerts still go out, just without details.
        /// </summary>
        private async Task<List<string>> ReadDetailsAsync(CancellationToken ct)
        {
            try
            {
                var dt = await QueryAsync(DetailsSql, ct);
                // Each line shows the session, login, database, size in GB or MB, and at most 160
                // characters of the query text.
                return dt.Rows.Cast<DataRow>().Select(r => $"Session {SqlHealth.Long(r[0])}: {WatchSql.Str(r[1])} in {WatchSql.Str(r[2])}, asks {SqlHealth.Gb(SqlHealth.Long(r[3]))}: {WatchText.Clip(WatchSql.Str(r[4]), 160)}").ToList();
            }
            catch (Exception x) when (x is not OperationCanceledException) { return null; }
        }
    }
}
