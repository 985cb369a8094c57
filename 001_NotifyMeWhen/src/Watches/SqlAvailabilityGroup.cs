/*
 * Watches SQL Server Availability Groups. The watch type defines the settings form and creates a
 * runtime. On each check, the runtime reads every group, replica and replica state visible on the
 * server. It compares each group's current primary with the one seen on the previous check, which
 * is how a failover is detected. It also feeds whether any replica is disconnected or unhealthy
 * into a latch, and that latch's Raised and Cleared changes produce the alert and recovery emails.
 */
using System.Data;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches
{
    public sealed class SqlAvailabilityGroupWatchType : IWatchType
    {
        public string Type => "sql.ag";

        public WatchTypeInfo GetInfo() => new(
            Type, "SQL Server: Availability Group",
            "Email when an Availability Group fails over, or a replica becomes disconnected or unhealthy.",
            DefaultCheckSeconds: 30, MinCheckSeconds: 10,
            Fields: [
                SqlWatchFields.Server(),
                SqlWatchFields.Details("replica and group names", true)
            ],
            Notice: "Point this at the primary replica (or the listener) so the server can see every replica. A secondary " +
                   "only reports itself.");

        /// <summary>
        /// Always returns null, so this type rejects no configuration beyond what the form fields
        /// enforce.
        /// </summary>
        public string? Validate(WatchConfig config) => null;
        public IWatchRuntime CreateRuntime(WatchConfig config) => new SqlAvailabilityGroupRuntime(config);
    }

    /// <summary>Reports on Availability Groups: who the primary is (failover), and whether any replica is disconnected or unhealthy.</summary>
    public sealed class SqlAvailabilityGroupRuntime : SqlWatchRuntime
    {
        /// <summary>
        /// Holds the previous check's primaries. It stays null until a check sees at least one row,
        /// so the first such check only records primaries and cannot report a failover.
        /// </summary>
        private Dictionary<string, string>? _primaries;   // group -> primary replica
        private readonly AlertLatch _unhealthy = new(raiseAfter: 2, clearAfter: 2);

        public SqlAvailabilityGroupRuntime(WatchConfig config) : base(config) { }

        public override async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
        {
            var t = await QueryAsync(@"SELECT ag.name AS ag_name, ar.replica_server_name, ars.role_desc, ars.connected_state_desc, ars.synchronization_health_desc
FROM sys.availability_groups AS ag
JOIN sys.availability_replicas AS ar ON ar.group_id = ag.group_id
JOIN sys.dm_hadr_availability_replica_states AS ars ON ars.replica_id = ar.replica_id AND ars.group_id = ag.group_id", ct);
            // Returns before the stored primaries and the latch are touched, so a check with no
            // rows leaves both exactly as they were.
            if (t.Rows.Count == 0) return WatchCheckResult.Ok("No availability groups visible on this server.");
            // Columns are read by position, in the SELECT order: group, replica, role, connected
            // state, health.
            var rows = t.Rows.Cast<DataRow>().Select(r => (G: WatchSql.Str(r[0]), Rep: WatchSql.Str(r[1]), Role: WatchSql.Str(r[2]), Conn: WatchSql.Str(r[3]), Health: WatchSql.Str(r[4]))).ToList();
            // A group with no PRIMARY row is left out. If a group reports several PRIMARY rows,
            // the first one is kept.
            var primaries = rows.Where(r => r.Role.Equals("PRIMARY", StringComparison.OrdinalIgnoreCase)).GroupBy(r => r.G).ToDictionary(g => g.Key, g => g.First().Rep);
            // A replica counts as bad if either state differs from CONNECTED or HEALTHY, ignoring
            // case. For example, CONNECTED with NOT_HEALTHY counts as bad.
            var bad = rows.Where(r => !r.Conn.Equals("CONNECTED", StringComparison.OrdinalIgnoreCase) || !r.Health.Equals("HEALTHY", StringComparison.OrdinalIgnoreCase)).ToList();

            var events = new List<WatchEvent>();
            // Only groups present in both the previous and current check are compared, so a group
            // that appears or disappears raises no failover.
            if (_primaries is not null)
                foreach (var (g, primary) in primaries)
                    if (_primaries.TryGetValue(g, out var old) && !old.Equals(primary, StringComparison.OrdinalIgnoreCase))
                        events.Add(WatchText.Alert(ctx, "an Availability Group failed over", IncludeDetails ? ["Group: " + g, $"Primary was {old}, is now {primary}"] : null));
            _primaries = primaries;

            switch (_unhealthy.Update(bad.Count > 0))
            {
                case LatchChange.Raised:
                    // With details off, only the count of bad replicas is sent; with details on,
                    // the replica list goes through WatchText.Capped.
                    events.Add(WatchText.Alert(ctx, "an Availability Group replica is unhealthy",
                        IncludeDetails ? WatchText.Capped(bad.Select(b => $"{b.G} / {b.Rep}: {b.Conn}, {b.Health}").ToList()) : [$"{bad.Count} replica(s) affected"]));
                    break;
                case LatchChange.Cleared:
                    events.Add(WatchText.Alert(ctx, "all Availability Group replicas are healthy again"));
                    break;
            }
            var summary = $"{primaries.Count} group(s); {(bad.Count == 0 ? "all replicas healthy" : $"{bad.Count} replica(s) not healthy")}";
            // The status follows the latch's Active state rather than bad.Count, so it can read OK
            // while the summary lists unhealthy replicas.
            return new WatchCheckResult(_unhealthy.Active ? "ALERT" : "OK", summary, events);
        }
    }
}
