/*
 * Runs one query on two servers, each with its own database, reads the first cell of each result
 * as a number, and compares how far apart the two numbers are against a tolerance. Every check
 * whose two results are numeric passes that outcome to an AlertLatch, and the change the latch
 * reports decides whether this check sends a "disagree" event, an "agree again" event, or only a
 * status. A check where either side isn't numeric returns an error and leaves the latch untouched.
 * The query runner can be passed in, and otherwise goes through WatchSql.QueryAsync.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

public sealed class SqlCompareRuntime : IWatchRuntime
{
    private readonly string _serverA;
    private readonly string _serverB;
    private readonly string _dbA;
    private readonly string _dbB;
    private readonly string _query;
    private readonly decimal _tolerance;
    private readonly bool _details;
    private readonly AlertLatch _latch;
    private readonly Func<string, string, string, CancellationToken, Task<DataTable>> _run;

    /// <summary>run is injectable so the comparison can be tested without SQL Server; it defaults to the real query.</summary>
    public SqlCompareRuntime(WatchConfig config, Func<string, string, string, CancellationToken, Task<DataTable>>? run = null)
    {
        var s = new WatchSettings(config);
        _serverA = s.Str("ServerConfig");
        _serverB = s.Str("ServerConfigB");
        _dbA = s.Str("Database");
        _dbB = s.Str("DatabaseB", _dbA);
        _query = s.Str("Query");
        // A negative Tolerance is raised to 0, and with 0 any difference at all counts as a
        // problem.
        _tolerance = Math.Max(0, s.Int("Tolerance", 0));
        _details = s.Bool("IncludeDetails");
        // ConsecutiveChecks defaults to 3 and is never below 1, even if it is set to 0 or a
        // negative number.
        _latch = new AlertLatch(Math.Max(1, s.Int("ConsecutiveChecks", 3)), 2);
        // An empty database setting is passed to WatchSql.QueryAsync as null rather than as an
        // empty string.
        _run = run ?? ((server, db, sql, ct) => WatchSql.QueryAsync(server, string.IsNullOrEmpty(db) ? null : db, sql, ct));
    }

    /// <summary>The first cell of the result, as a number. An empty or non-numeric result is reported, not compared.</summary>
    private static decimal? First(DataTable table)
    {
        // A result with no rows or no columns has no first cell, so it gives null, and the caller
        // turns that into an error.
        if (table.Rows.Count == 0 || table.Columns.Count == 0) { return null; }
        var cell = table.Rows[0][0];
        if (cell is DBNull) { return null; }
        // The cell is turned into invariant text and parsed back with decimals, exponents and
        // thousands separators allowed, so "1,234.5" gives 1234.5. Text that isn't a number gives
        // null.
        return decimal.TryParse(Convert.ToString(cell, System.Globalization.CultureInfo.InvariantCulture),
            System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands,
            System.Globalization.CultureInfo.InvariantCulture, out var number) ? number : null;
    }

    public async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        // Server A is queried first, then server B. An exception from either query is not caught
        // here.
        var a = First(await _run(_serverA, _dbA, _query, ct));
        var b = First(await _run(_serverB, _dbB, _query, ct));

        if (a is null || b is null)
        {
            // If both results are missing, the message names only server A, because a is tested
            // first.
            return WatchCheckResult.Error($"The query didn't return a number on {(a is null ? _serverA : _serverB)}.");
        }

        var difference = Math.Abs(a.Value - b.Value);
        // The test is strict: with tolerance 2, a=100 and b=102 is within the limit, but b=103
        // (difference 3) is a problem.
        var problem = difference > _tolerance;

        var answer = _details
            ? $"{_serverA}: {a:N0}; {_serverB}: {b:N0}; difference {difference:N0} (allowed {_tolerance:N0})"
            : $"Difference {(problem ? "over" : "within")} the allowed {_tolerance:N0}";

        // This is reached only when both values are numbers, so failed checks never move the
        // latch.
        switch (_latch.Update(problem))
        {
            case LatchChange.Raised:
            {
                var body = new List<string> { $"Servers: {_serverA} and {_serverB}", $"Allowed difference: {_tolerance:N0}" };
                if (_details) { body.Add($"{_serverA}: {a:N0}; {_serverB}: {b:N0}"); }
                return WatchCheckResult.Alert(answer, new List<WatchEvent> { WatchText.Alert(ctx, $"{_serverA} and {_serverB} disagree", body) });
            }
            case LatchChange.Cleared:
                return WatchCheckResult.Ok(answer, new List<WatchEvent> { WatchText.Alert(ctx, $"{_serverA} and {_serverB} agree again", null) });
            default:
                // When the latch reports no change, the status follows the latch's Active state
                // rather than this check's result alone.
                return _latch.Active ? WatchCheckResult.Alert(answer) : WatchCheckResult.Ok(answer);
        }
    }
}
