/*
 * Checks Availability Group queue sizes on a SQL Server and raises or clears an email alert.
 * SqlAgQueueWatchType describes the settings form and builds a SqlAgQueueRuntime. The runtime
 * converts the megabyte limits to kilobytes once. On each CheckAsync it queries the replica-state
 * views, compares every database replica's send and redo queues with those limits, and feeds the
 * yes/no outcome into an AlertLatch. Emails are attached only when the latch reports Raised or
 * Cleared.
 */
using System.Globalization;

using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Emails when a secondary replica falls behind: its log send queue or redo queue is larger than a limit.
/// </summary>
public sealed class SqlAgQueueWatchType : IWatchType
{
    public string Type => "sql.agqueue";

    public WatchTypeInfo GetInfo()
        => new WatchTypeInfo(
            Type,
            "SQL Server: Availability Group falling behind",
            "Email when a secondary replica is falling behind: the log send queue or redo queue is bigger than a limit.",
            DefaultCheckSeconds: 60,
            MinCheckSeconds: 15,
            Fields:
            [
                SqlWatchFields.Server(),
                new WatchField("MaxSendMb", "Log send queue larger than (MB)", "Number", "1024", null, "Log not yet sent to the secondary.", true, 1, 10_000_000),
                new WatchField("MaxRedoMb", "Redo queue larger than (MB)", "Number", "1024", null, "Log received by the secondary but not yet applied.", true, 1, 10_000_000),
                new WatchField("ConsecutiveChecks", "Must be true for (checks in a row)", "Number", "3", null, null, false, 1, 100),
                SqlWatchFields.Details("replica and database names", defaultOn: true)
            ],
            Notice: "Point this at the primary replica (or the listener) so it can see every replica. Needs VIEW SERVER STATE.");

    /// <summary>
    /// No extra checks are done here, because out-of-range numbers are clamped when the runtime is
    /// built.
    /// </summary>
    public string? Validate(WatchConfig config) => null;

    public IWatchRuntime CreateRuntime(WatchConfig config) => new SqlAgQueueRuntime(config);
}

public sealed class SqlAgQueueRuntime : SqlWatchRuntime
{
    /// <summary>
    /// Limits are held in kilobytes because the queue columns are read as KB (send_kb, redo_kb).
    /// For example, MaxSendMb 1024 becomes 1,048,576.
    /// </summary>
    private readonly long _sendKb;
    private readonly long _redoKb;
    private readonly AlertLatch _latch;

    public SqlAgQueueRuntime(WatchConfig config, QueryFunc? query = null) : base(config, query)
    {
        var s = new WatchSettings(config);
        // Clamping before multiplying by 1024L keeps the product in long range: 10,000,000 MB is
        // 10,240,000,000 KB, which is more than an int can hold.
        _sendKb = Math.Clamp(s.Int("MaxSendMb", 1024), 1, 10_000_000) * 1024L;
        _redoKb = Math.Clamp(s.Int("MaxRedoMb", 1024), 1, 10_000_000) * 1024L;
        // The check count is forced to at least 1 before it reaches the latch. Unlike the MB
        // limits, it has no upper clamp here.
        _latch = new AlertLatch(Math.Max(1, s.Int("ConsecutiveChecks", 3)));
    }

    public override async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        // The query skips only rows that are both local and primary. NULL queue sizes are read as
        // 0, so they never count as behind.
        var table = await QueryAsync(
            """
            SELECT ag.name AS ag_name, ar.replica_server_name, DB_NAME(drs.database_id) AS db,
                   ISNULL(drs.log_send_queue_size, 0) AS send_kb, ISNULL(drs.redo_queue_size, 0) AS redo_kb
            FROM sys.dm_hadr_database_replica_states AS drs
            JOIN sys.availability_replicas AS ar ON ar.replica_id = drs.replica_id
            JOIN sys.availability_groups AS ag ON ag.group_id = drs.group_id
            WHERE drs.is_local = 0 OR drs.is_primary_replica = 0
            """, ct);

        // With no rows the latch is fed false. A raised alert is then cleared, and a closing email
        // says the queues are no longer reported.
        if (table.Rows.Count == 0)
        {
            return _latch.Update(false) == LatchChange.Cleared
                ? WatchCheckResult.Ok("No secondary replicas visible on this server.",
                    [WatchText.Alert(ctx, $"Availability Group queues on {ServerConfig} are no longer reported")])
                : WatchCheckResult.Ok("No secondary replicas visible on this server.");
        }

        var rows = table.Rows.Cast<System.Data.DataRow>().Select(r => (
            Ag: WatchSql.Str(r[0]), Replica: WatchSql.Str(r[1]), Db: WatchSql.Str(r[2]),
            Send: Convert.ToInt64(r[3], CultureInfo.InvariantCulture),
            Redo: Convert.ToInt64(r[4], CultureInfo.InvariantCulture))).ToList();

        // A replica is behind when either queue is strictly over its limit. A queue exactly at the
        // limit does not count.
        var behind = rows.Where(r => r.Send > _sendKb || r.Redo > _redoKb).ToList();
        // Integer division by 1024 turns the largest KB values into whole MB for the status text,
        // so 1,500 KB shows as 1 MB.
        var worstKb = rows.Max(r => r.Send) / 1024;
        var worstRedoKb = rows.Max(r => r.Redo) / 1024;
        var state = $"{rows.Count} database replica(s); largest send queue {worstKb:N0} MB, largest redo queue {worstRedoKb:N0} MB";

        switch (_latch.Update(behind.Count > 0))
        {
            case LatchChange.Raised:
            {
                var detail = new List<string>
                {
                    $"Limits: send queue {_sendKb / 1024L:N0} MB, redo queue {_redoKb / 1024L:N0} MB"
                };
                if (IncludeDetails)
                {
                    // With details on, each behind replica gets one line naming its group, replica
                    // and database, passed through WatchText.Capped with a limit of 8.
                    detail.AddRange(WatchText.Capped(behind.Select(b =>
                        $"{b.Ag} / {b.Replica} / {b.Db}: send {b.Send / 1024L:N0} MB, redo {b.Redo / 1024L:N0} MB").ToList(), 8));
                }
                else
                {
                    detail.Add($"{behind.Count} database replica(s) over a limit");
                }
                return WatchCheckResult.Alert(state, [WatchText.Alert(ctx, $"an Availability Group on {ServerConfig} is falling behind", detail)]);
            }
            case LatchChange.Cleared:
                return WatchCheckResult.Ok(state,
                    [WatchText.Alert(ctx, $"Availability Group queues on {ServerConfig} are back within their limits")]);
            // When there is no transition, the status follows the latch's Active flag and no email
            // is attached.
            default:
                return _latch.Active
                    ? WatchCheckResult.Alert(state)
                    : WatchCheckResult.Ok(state);
        }
    }
}
