/*
 * Shared pieces for SQL Server health watches: a test that walks an exception chain for permission
 * refusals, lenient converters from query cells to numbers, and formatters for sizes and
 * durations. SqlHealthRuntime and SqlSnapshotRuntime wrap their checks in the same two catches. A
 * WatchCheckException becomes an error result carrying its message, and a permission refusal
 * becomes an error naming the right the login needs. Cancellation is never caught, so it still
 * reaches the caller. SqlSnapshotRuntime reads its items into a field before it runs the inner
 * snapshot check, which pulls that field through a lambda.
 */
global using QueryFunc = System.Func<string, System.Threading.CancellationToken, System.Threading.Tasks.Task<System.Data.DataTable>>;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches
{
    internal static class SqlHealth
    {
        /// <summary>
        /// Checks the exception and each inner exception in turn. It returns true when any of them
        /// is a SqlException with one of the listed numbers, or has a message containing
        /// "permission" together with "denied" or "does not have permission", ignoring case.
        /// </summary>
        public static bool IsPermissionDenied(Exception ex)
        {
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (e is SqlException s && (s.Number == 229 || s.Number == 262 || s.Number == 297 || s.Number == 300 || s.Number == 371 || s.Number == 15247)) return true;
                var m = e.Message;
                if (m.Contains("permission", StringComparison.OrdinalIgnoreCase) && (m.Contains("denied", StringComparison.OrdinalIgnoreCase) || m.Contains("does not have permission", StringComparison.OrdinalIgnoreCase))) return true;
            }
            return false;
        }

        /// <summary>
        /// null and DBNull give 0. Non-string IConvertible values are converted directly, so a
        /// decimal 2.7 becomes 3 and an out-of-range value throws. Strings and other values are
        /// parsed as integers, and a failed parse gives 0, e.g. "12x" gives 0.
        /// </summary>
        public static long Long(object value)
            => value == null || value is DBNull ? 0 : value is IConvertible c && value is not string ? Convert.ToInt64(c, CultureInfo.InvariantCulture) : long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;

        /// <summary>
        /// Same rules as Long, but with float parsing: "1.5" gives 1.5, and an unparseable string
        /// gives 0.
        /// </summary>
        public static double Dbl(object value)
            => value == null || value is DBNull ? 0 : value is IConvertible c && value is not string ? Convert.ToDouble(c, CultureInfo.InvariantCulture) : double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

        /// <summary>
        /// Splits on CR, LF and commas, trims each entry and drops empty ones. It keeps the first
        /// 500 entries and merges duplicates that differ only in case, e.g. "a, B\nb" gives {a, B}.
        /// </summary>
        public static HashSet<string> NameLines(string text) => text.Split(new[] { '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(500).ToHashSet(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// From 1024 MB upward the value is shown in GB with at most one decimal, e.g. 1536 gives
        /// "1.5 GB". Below that it is whole MB, e.g. 800 gives "800 MB".
        /// </summary>
        public static string Gb(double mb) => mb >= 1024 ? $"{mb / 1024:0.#} GB" : $"{mb:N0} MB";
        /// <summary>
        /// Below one minute the value is shown as seconds with one decimal, e.g. 4500 gives "4.5
        /// s". From 60000 ms it is handed to WatchText.Duration.
        /// </summary>
        public static string Seconds(double ms) => ms >= 60000 ? WatchText.Duration(TimeSpan.FromMilliseconds(ms)) : $"{ms / 1000:0.#} s";
        /// <summary>
        /// Returns null instead of throwing when the text is not a version.
        /// </summary>
        public static Version ParseVersion(string text) => Version.TryParse(text, out var v) ? v : null;
    }

    public abstract class SqlHealthRuntime : SqlWatchRuntime
    {
        protected SqlHealthRuntime(WatchConfig config, Func<string, CancellationToken, Task<DataTable>> query) : base(config, query) { }
        public sealed override async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
        {
            try { return await CheckCoreAsync(ctx, now, ct); }
            catch (WatchCheckException x) { return WatchCheckResult.Error(x.Message); }
            catch (Exception x) when (x is not OperationCanceledException && SqlHealth.IsPermissionDenied(x)) { return WatchCheckResult.Error("SQL Server refused to answer: the login needs " + Permission + "."); }
        }
        protected abstract string Permission { get; }
        protected abstract Task<WatchCheckResult> CheckCoreAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct);
    }

    /// <summary>
    /// A snapshot watch that reads its inventory by itself.
    /// </summary>
    public sealed class SqlSnapshotRuntime : IWatchRuntime
    {
        private readonly Func<CancellationToken, Task<IReadOnlyList<SnapshotItem>>> _read;
        private readonly SnapshotRuntime _inner;
        private readonly string _permission;
        /// <summary>
        /// Starts empty, so the inner runtime never sees null.
        /// </summary>
        private IReadOnlyList<SnapshotItem> _items = Array.Empty<SnapshotItem>();

        public SqlSnapshotRuntime(Func<CancellationToken, Task<IReadOnlyList<SnapshotItem>>> read,
                                  SnapshotOptions options,
                                  Func<WatchContext, SnapshotDiff, List<WatchEvent>> report,
                                  string permission)
        {
            _read = read;
            _permission = permission;
            // The lambda reads the field each time it runs, so the inner check sees the list
            // stored by the latest successful read.
            _inner = new SnapshotRuntime(() => _items, options, report);
        }

        public async Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
        {
            // If the read fails, the inner check is skipped and _items keeps the list from the
            // previous read.
            try { _items = await _read(ct); }
            catch (WatchCheckException x) { return WatchCheckResult.Error(x.Message); }
            catch (Exception x) when (x is not OperationCanceledException && SqlHealth.IsPermissionDenied(x)) { return WatchCheckResult.Error("SQL Server refused to answer: the login needs " + _permission + "."); }
            return await _inner.CheckAsync(ctx, now, ct);
        }
    }
}
