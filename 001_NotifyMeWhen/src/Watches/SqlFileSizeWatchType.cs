/*
 * Describes a SQL Server file-size watch with two modes and builds the runtime that checks it. On
 * each check the runtime reads every online database file, with its size, its size limit if it has
 * one, and the free percentage of the drive it sits on. It drops excluded databases, then flags
 * files by the chosen mode. Flagged files are keyed as "database/file" and passed to a ProblemSet.
 * Its reported change picks the result: an alert for new keys, a recovery event on all clear, or
 * otherwise just a status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Alerts when a database file is close to the size limit it was set to, or the drive holding it is low on space.
/// Only the files that have a maximum size count; unlimited files are covered by the disk check instead.
/// </summary>
public sealed class SqlFileSizeWatchType : IWatchType
{
    public const string NearMax = "A file is close to its maximum size";
    public const string LowDisk = "The drive holding a file is low on space";
    /// <summary>
    /// Validate looks up the chosen mode in this array, and the Mode field offers its entries as
    /// the choices.
    /// </summary>
    public static readonly string[] Modes = { NearMax, LowDisk };

    public string Type => "sql.filesize";

    public WatchTypeInfo GetInfo()
    {
        var fields = new List<WatchField> { SqlWatchFields.Server() };
        fields.Add(new WatchField("Mode", "Email me when", "Choice", NearMax, Modes.ToList(), null, false, null, null));
        // Percent runs in opposite directions by mode. In near-max mode, a file is flagged when
        // its used share of the maximum reaches the limit. In low-disk mode, it is flagged when
        // the drive's free share falls below the limit.
        fields.Add(new WatchField("Percent", "Limit (%)", "Number", "90", null,
            "For 'close to its maximum': percent of the maximum size used. For 'low on space': percent of the drive that is FREE (alert below this).",
            true, 1, 100));
        fields.Add(new WatchField("Exclude", "Ignore these databases", "Text", "", null,
            "Optional, comma-separated names.", false, null, null));
        fields.Add(SqlWatchFields.Details("database and file names", defaultOn: true));
        return new WatchTypeInfo(Type, "SQL Server: data or log file nearly full",
            "Email when a database file is close to the size limit you set on it, or the drive it lives on is running out of space.",
            300, 30, fields,
            "'Close to its maximum' only looks at files that have a size limit; files set to grow without limit are covered by 'low on space'. Needs VIEW SERVER STATE.");
    }

    /// <summary>
    /// A Mode value that is not one of the entries in Modes is rejected.
    /// </summary>
    public string? Validate(WatchConfig config) =>
        new WatchSettings(config).ChoiceIndex("Mode", Modes) < 0 ? "Choose when to be emailed." : null;

    public IWatchRuntime CreateRuntime(WatchConfig config) => new SqlFileSizeRuntime(config);
}

public sealed class SqlFileSizeRuntime : SqlWatchRuntime
{
    private readonly bool _nearMax;
    private readonly int _percent;
    private readonly HashSet<string> _exclude;
    private readonly ProblemSet _problems = new();

    public SqlFileSizeRuntime(WatchConfig config, Func<string, CancellationToken, Task<System.Data.DataTable>>? query = null) : base(config, query)
    {
        var s = new WatchSettings(config);
        // Any Mode value other than exactly LowDisk, including a missing one, selects near-max
        // mode.
        _nearMax = s.Str("Mode", SqlFileSizeWatchType.NearMax) != SqlFileSizeWatchType.LowDisk;
        // The limit is kept between 1 and 100, so an unusable setting still yields a valid
        // percentage.
        _percent = Math.Clamp(s.Int("Percent", 90), 1, 100);
        _exclude = SqlMore.NameSet(s.Str("Exclude"));
    }

    public override async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        // Sizes are in 8 KB pages, cast to bigint before multiplying so large files don't
        // overflow. Integer division truncates: 1000 pages is 8000 KB, which gives 7 MB. A
        // max_size of -1 (unlimited) or 0 (no growth) becomes NULL. NULLIF gives a NULL free_pct
        // instead of a divide-by-zero when the drive size is 0. Only files in state 0 (online) are
        // read.
        var table = await QueryAsync(
            "SELECT DB_NAME(mf.database_id) AS db, mf.name AS file_name, mf.type_desc,\r\n" +
            "       CAST(mf.size AS bigint) * 8 / 1024 AS size_mb,\r\n" +
            "       CASE WHEN mf.max_size > 0 THEN CAST(mf.max_size AS bigint) * 8 / 1024 ELSE NULL END AS max_mb,\r\n" +
            "       CAST(vs.available_bytes * 100.0 / NULLIF(vs.total_bytes, 0) AS decimal(9,2)) AS free_pct\r\n" +
            "FROM sys.master_files AS mf\r\n" +
            "CROSS APPLY sys.dm_os_volume_stats(mf.database_id, mf.file_id) AS vs\r\n" +
            "WHERE mf.state = 0",
            ct);

        // A NULL maximum or free percentage stays null rather than becoming 0, so those files are
        // skipped by whichever mode needs that value.
        var rows = table.Rows.Cast<System.Data.DataRow>().Select(r => (
                Db: WatchSql.Str(r[0]),
                File: WatchSql.Str(r[1]),
                Kind: WatchSql.Str(r[2]),
                SizeMb: Convert.ToDouble(r[3], CultureInfo.InvariantCulture),
                MaxMb: r[4] is DBNull ? (double?)null : Convert.ToDouble(r[4], CultureInfo.InvariantCulture),
                FreePct: r[5] is DBNull ? (double?)null : Convert.ToDouble(r[5], CultureInfo.InvariantCulture)))
            .Where(f => !_exclude.Contains(f.Db)).ToList();

        // Near-max example: 900 of 1000 MB with a limit of 90 gives 90 >= 90, so the file is
        // flagged. In low-disk mode, rows with the same "database/file" key are merged into one,
        // and its line is taken from the first of them.
        var bad = _nearMax
            ? rows.Where(f => f.MaxMb is { } m && f.SizeMb * 100 / m >= _percent)
                  .Select(f => (Key: f.Db + "/" + f.File, Line: $"{f.Db} / {f.File} ({f.Kind}): {f.SizeMb:N0} of {f.MaxMb:N0} MB")).ToList()
            : rows.Where(f => f.FreePct is { } p && p < _percent)
                  .GroupBy(f => f.Db + "/" + f.File)
                  .Select(g => (Key: g.Key, Line: $"{g.First().Db} / {g.First().File} ({g.First().Kind}): drive {g.First().FreePct:0.#}% free")).ToList();

        var now2 = bad.ToList();
        // Files are keyed as "database/file", so two databases with a file of the same name are
        // kept apart.
        var change = _problems.Update(now2.Select(b => b.Key));
        var answer = now2.Count == 0 ? $"{rows.Count} file(s) checked, none over the limit." : $"{now2.Count} file(s) over the limit";

        if (change.New.Count > 0)
        {
            // The limit line is always included, even with details off, so the alert states which
            // rule was broken.
            var detail = new List<string> { _nearMax ? $"Limit: {_percent}% of the maximum size" : $"Limit: less than {_percent}% of the drive free" };
            if (IncludeDetails)
            {
                // Only newly flagged files are listed, matched by key ignoring case, and the list
                // goes through WatchText.Capped with 10.
                detail.AddRange(WatchText.Capped(now2.Where(b => change.New.Contains(b.Key, StringComparer.OrdinalIgnoreCase)).Select(b => b.Line).ToList(), 10));
            }
            return WatchCheckResult.Alert(answer, new List<WatchEvent>
            {
                WatchText.Alert(ctx, $"{change.New.Count} database file(s) on {ServerConfig} {(_nearMax ? "are nearly full" : "are on a drive that is low on space")}", detail),
            });
        }

        if (change.AllClear)
        {
            return WatchCheckResult.Ok(answer, new List<WatchEvent> { WatchText.Alert(ctx, $"database files on {ServerConfig} are within their limits again", null) });
        }

        // With no new keys and no all-clear, the status comes from how many files are currently
        // flagged.
        return now2.Count > 0 ? WatchCheckResult.Alert(answer) : WatchCheckResult.Ok(answer);
    }
}
