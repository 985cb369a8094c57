/*
 * Reports new SQL logins, logins switched back on, the sa login switched on, and new members of
 * the admin roles. Each check runs an access query, then one listing of principals and role
 * memberships. The rows become snapshot items keyed by SID, which SqlSnapshotRuntime compares with
 * the previous reading. Report turns the resulting diff into alerts. Only additions and changes
 * count, so dropped logins and members leaving a role raise nothing.
 */
using System.Data;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Watches SQL logins: anything added, switched on again, the built-in sa login switched on,
/// or a login added to the sysadmin, securityadmin or serveradmin role.
/// </summary>
public sealed class SqlLoginsRuntime : SqlWatchRuntime
{
    /// <summary>
    /// Both settings are read once here, so a changed config needs a new runtime.
    /// WatchOtherAdminRoles defaults to true and IncludeNames to false.
    /// </summary>
    public SqlLoginsRuntime(Monitoring.WatchConfig config, Func<string, CancellationToken, Task<DataTable>>? query = null)
        : base(config, query)
    {
        var settings = new WatchSettings(config);
        _otherRoles = settings.Bool("WatchOtherAdminRoles", true);
        var names = settings.Bool("IncludeNames", false);
        // Report is wrapped in a lambda so that it sees the IncludeNames value read above.
        _snapshot = new(ReadAsync, new(Noun: "login or role entry", ReportAdded: true, ReportRemoved: false,
                                       ReportChanged: true, ShowLabels: names), (ctx, diff) => Report(ctx, diff, names),
            permission: "VIEW ANY DEFINITION (or the sysadmin role)");
    }

    private readonly SqlSnapshotRuntime _snapshot;
    private readonly bool _otherRoles;

    /// <summary>
    /// Yields a single row whose value is 1 when the login is sysadmin or holds VIEW ANY DEFINITION
    /// or VIEW ANY LOGIN, and 0 otherwise.
    /// </summary>
    public const string AccessSql = "SELECT CASE WHEN IS_SRVROLEMEMBER('sysadmin') = 1 OR HAS_PERMS_BY_NAME(NULL, NULL, 'VIEW ANY DEFINITION') = 1 OR HAS_PERMS_BY_NAME(NULL, NULL, 'VIEW ANY LOGIN') = 1 THEN 1 ELSE 0 END AS allowed";

    public const string LoginPrefix = "login:";
    public const string RolePrefix = "role:";
    /// <summary>
    /// CONVERT style 1 renders a SID as 0x-prefixed hex, so the sa login, whose SID is 0x01, gets
    /// this key.
    /// </summary>
    public const string SaKey = "login:0x01";

    public override Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
        => _snapshot.CheckAsync(ctx, now, ct);

    /// <summary>
    /// ReadAsync reads the columns by position: kind, sid_hex, name, detail, role_name. Both halves
    /// of the UNION must keep that order. With otherRoles false, only sysadmin membership is
    /// listed.
    /// </summary>
    public static string ListSql(bool otherRoles)
        => """
           SELECT 'P' AS kind, CONVERT(varchar(190), p.sid, 1) AS sid_hex, p.name, CASE WHEN p.is_disabled = 1 THEN 'disabled' ELSE 'enabled' END AS detail, '' AS role_name
           FROM sys.server_principals AS p
           WHERE p.type IN ('S', 'U', 'G', 'E', 'X') AND p.name NOT LIKE '##%'
           UNION ALL
           SELECT 'R', CONVERT(varchar(190), m.sid, 1), m.name, '', r.name
           FROM sys.server_role_members AS rm
           JOIN sys.server_principals AS r ON r.principal_id = rm.role_principal_id
           JOIN sys.server_principals AS m ON m.principal_id = rm.member_principal_id
           WHERE r.name IN (
           """ + (otherRoles ? "'sysadmin', 'securityadmin', 'serveradmin'" : "'sysadmin'") + ")";

    /// <summary>
    /// Fails the check rather than returning a partial list when the access row is missing or not
    /// 1. Otherwise a login it can't see would later show up as newly added.
    /// </summary>
    private async Task<IReadOnlyList<SnapshotItem>> ReadAsync(CancellationToken ct)
    {
        var access = await QueryAsync(AccessSql, ct);
        if (access.Rows.Count == 0 || SqlHealth.Long(access.Rows[0][0]) != 1)
            throw new WatchCheckException("The login can't see all SQL logins. Give it VIEW ANY DEFINITION (or use a sysadmin login).");

        var table = await QueryAsync(ListSql(_otherRoles), ct);
        var items = new Dictionary<string, SnapshotItem>(StringComparer.Ordinal);
        foreach (DataRow row in table.Rows)
        {
            var sid = WatchSql.Str(row[1]);
            var name = WatchSql.Str(row[2]);
            // Rows without a SID or name cannot form a stable key and are skipped.
            if (sid.Length == 0 || name.Length == 0) continue;
            if (WatchSql.Str(row[0]) == "R")
            {
                // Lowercased so the keys match the lowercase prefixes Report searches for. For
                // example, member SID 0x0105 in Sysadmin gives "role:sysadmin:0x0105".
                var role = WatchSql.Str(row[4]).ToLowerInvariant();
                items[RolePrefix + role + ":" + sid] = new SnapshotItem(RolePrefix + role + ":" + sid, name, string.Empty);
            }
            else
            {
                // The detail is "enabled" or "disabled", so switching a login on or off shows up
                // as a changed item rather than an added one.
                items[LoginPrefix + sid] = new SnapshotItem(LoginPrefix + sid, name, WatchSql.Str(row[3]));
            }
        }
        // The dictionary collapses duplicate keys, with the last row winning.
        return items.Values.ToList();
    }

    /// <summary>
    /// In each Changed pair, Item1 is the current reading and Item2 the previous one. A login
    /// created straight into sysadmin raises both a role alert and a new-login alert.
    /// </summary>
    public static List<WatchEvent> Report(WatchContext ctx, SnapshotDiff d, bool names)
    {
        var events = new List<WatchEvent>();
        foreach (var role in new[] { "sysadmin", "securityadmin", "serveradmin" })
        {
            var prefix = RolePrefix + role + ":";
            // For role items the label is the member's login name.
            var added = d.Added.Where(e => e.Key.StartsWith(prefix, StringComparison.Ordinal)).Select(e => e.Label).ToList();
            if (added.Count == 0) continue;
            events.Add(WatchText.Alert(ctx,
                added.Count == 1 ? "someone was added to the SQL Server " + role + " role on " + ctx.Config.Settings.GetValueOrDefault("ServerConfig")
                                 : $"{added.Count} logins were added to the SQL Server {role} role on {ctx.Config.Settings.GetValueOrDefault("ServerConfig")}",
                SecurityLines.Names(added, names, SecurityLines.Plural(added.Count, "login", "logins") + " added to " + role + ". Turn on 'Include the login names' to see which.")));
        }

        // Matches only a switch from disabled to enabled, so a brand-new login with SID 0x01 would
        // not trigger this alert.
        if (d.Changed.Any(c => c.Item1.Key == SaKey && c.Item2.Detail == "disabled" && c.Item1.Detail == "enabled"))
            events.Add(WatchText.Alert(ctx, "the built-in sa login was switched on on " + ctx.Config.Settings.GetValueOrDefault("ServerConfig"),
                new[] { "sa is the best known login name on SQL Server and a favourite target of password guessing. Switch it off again unless you meant this." }));

        var created = d.Added.Where(e => e.Key.StartsWith(LoginPrefix, StringComparison.Ordinal)).Select(e => e.Label).ToList();
        if (created.Count > 0)
            events.Add(WatchText.Alert(ctx, SecurityLines.Plural(created.Count, "new SQL login", "new SQL logins") + " on " + ctx.Config.Settings.GetValueOrDefault("ServerConfig"),
                SecurityLines.Names(created, names, SecurityLines.Plural(created.Count, "login", "logins") + " created. Turn on 'Include the login names' to see which.")));

        // sa is left out here because the check above already reports it.
        var enabled = d.Changed.Where(c => c.Item1.Key.StartsWith(LoginPrefix, StringComparison.Ordinal) && c.Item1.Key != SaKey
                                           && c.Item2.Detail == "disabled" && c.Item1.Detail == "enabled").Select(c => c.Item1.Label).ToList();
        if (enabled.Count > 0)
            events.Add(WatchText.Alert(ctx, SecurityLines.Plural(enabled.Count, "disabled SQL login was", "disabled SQL logins were") + " switched on again on " + ctx.Config.Settings.GetValueOrDefault("ServerConfig"),
                SecurityLines.Names(enabled, names, SecurityLines.Plural(enabled.Count, "login", "logins") + " re-enabled. Turn on 'Include the login names' to see which.")));

        return events;
    }
}
