/*
 * Alerts on user databases whose newest matching backup in the msdb history is missing or older
 * than a set number of hours. The constructor reads the age limit, the accepted backup kinds and
 * an exclusion list. Each check fetches the overdue databases, removes excluded names and compares
 * the result with the set reported last time. Only newly overdue databases trigger an alert email.
 * A single recovery email is sent when the overdue set becomes empty after having had entries.
 */
using System.Data;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches
{
    /// <summary>Alerts when a user database has no recent backup (read from msdb backup history).</summary>
    public sealed class SqlBackupRuntime : SqlWatchRuntime
    {
        private readonly int _hours;
        private readonly string _types;
        private readonly HashSet<string> _exclude;
        /// <summary>
        /// Names found overdue on the previous check; replaced as a whole on every check.
        /// </summary>
        private HashSet<string> _reported = new(StringComparer.OrdinalIgnoreCase);

        public SqlBackupRuntime(WatchConfig config) : base(config)
        {
            var s = new WatchSettings(config);
            // Defaults to 26 and is held between 1 and 8760, so a setting of 0 becomes 1.
            _hours = Math.Clamp(s.Int("MaxAgeHours", 26), 1, 8760);
            // Maps the form's choice text to backupset type codes, which are placed directly into
            // the query's IN list. Any unrecognised or empty choice falls back to full backups
            // only.
            _types = s.Str("Kind", "") switch
            {
                "Full or differential backup" => "'D','I'",
                "Any backup (including log)" => "'D','I','L'",
                _ => "'D'"
            };
            // A comma-separated list, trimmed with blanks dropped and matched ignoring case;
            // exclusions are applied after the query, not in SQL.
            _exclude = s.Str("Exclude", "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        public override async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
        {
            // Only full backups (type D) count by default; database_id > 4 skips the system databases,
            // and the state check skips offline/restoring databases.
            var t = await QueryAsync($@"SELECT d.name, MAX(b.backup_finish_date) AS last_backup
FROM sys.databases AS d
LEFT JOIN msdb.dbo.backupset AS b ON b.database_name = d.name AND b.type IN ({_types})
WHERE d.database_id > 4 AND d.state = 0 AND d.source_database_id IS NULL
GROUP BY d.name
HAVING MAX(b.backup_finish_date) IS NULL OR MAX(b.backup_finish_date) < DATEADD(HOUR, -{_hours}, GETDATE())
ORDER BY d.name", ct);
            // A NULL last_backup, meaning no matching backupset row, becomes null and is later
            // shown as "never backed up".
            var overdue = t.Rows.Cast<DataRow>().Select(r => ((string)WatchSql.Str(r[0]), (DateTime?)(r[1] is DateTime d ? d : null)))
                .Where(x => !_exclude.Contains(x.Item1)).ToList();
            var current = overdue.Select(x => x.Item1).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A database alerts only on the check where it first becomes overdue. It stays silent
            // while still overdue and alerts again only after dropping out and returning.
            var fresh = overdue.Where(x => !_reported.Contains(x.Item1)).ToList();
            // Set only when nothing is overdue now but something was before, so a partial recovery
            // sends no email.
            var resolved = current.Count == 0 && _reported.Count > 0;
            _reported = current;

            var summary = overdue.Count == 0 ? "All databases have a recent backup." : $"{overdue.Count} database(s) without a backup in the last {_hours}h";
            if (fresh.Count > 0)
            {
                var details = new List<string> { $"Limit: {_hours} hours" };
                if (IncludeDetails)
                    details.AddRange(WatchText.Capped(fresh.Select(x => x.Item2 is { } d ? $"{x.Item1} (last backup {d:yyyy-MM-dd HH:mm})" : $"{x.Item1} (never backed up)").ToList()));
                // New overdue databases take precedence. The event counts only those, while the
                // summary counts every overdue database.
                return WatchCheckResult.Alert(summary, [WatchText.Alert(ctx, $"{fresh.Count} database(s) on {ServerConfig} have no recent backup", details)]);
            }
            if (resolved)
                return WatchCheckResult.Ok(summary, [WatchText.Alert(ctx, $"every database on {ServerConfig} has a recent backup again")]);
            // Databases that are still overdue keep the Alert status but add no new event.
            return overdue.Count > 0 ? WatchCheckResult.Alert(summary) : WatchCheckResult.Ok(summary);
        }
    }
}
