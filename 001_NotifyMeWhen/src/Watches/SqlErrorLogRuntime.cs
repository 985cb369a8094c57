/*
 * Watches the SQL Server error log and raises one alert for serious entries that were not reported
 * before. A check reads the server clock, then loads a JSON mark from watch state that holds a
 * time and the hashes of entries already reported. It picks the current log and recent archives
 * and runs filtered reads for error lines and, when stuck reporting is on, for stack dump and
 * non-yielding messages. Error lines are classified, deduplicated by hash and checked against the
 * mark, and the mark is rewritten before the result is built. _cutAt is shared by ReadLogAsync and
 * CheckCoreAsync and is reset at the start of each check.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

public sealed class SqlErrorLogRuntime : SqlHealthRuntime
{
    private const string MarkKey = "errorlogMark";
    /// <summary>
    /// Caps the rows kept from each read; a read that returns more records in _cutAt where it
    /// stopped, so the next mark does not pass over the dropped rows.
    /// </summary>
    private const int MaxRows = 20000;
    /// <summary>
    /// Because the loop tests the count before adding to a list that starts with the current log,
    /// at most three archives are read.
    /// </summary>
    private const int MaxArchives = 3;
    private const int MaxSeen = 500;

    /// <summary>
    /// Classify checks these lists before the severity range, so a listed number always takes its
    /// list's category and is dropped when that category is switched off, whatever its severity.
    /// </summary>
    public static readonly int[] CorruptionErrors = [823, 824, 825, 605, 3414, 9001, 9002];
    public static readonly int[] StuckErrors = [17187, 17883];
    public static readonly int[] SpaceErrors = [1101, 1105];

    /// <summary>
    /// Finds "Error: N, Severity: S" anywhere in the text; a match that times out after 250 ms
    /// makes Classify skip the entry.
    /// </summary>
    private static readonly Regex ErrorLine = new(@"Error:\s*(\d{1,6}),\s*Severity:\s*(\d{1,3})",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));

    private readonly bool _severe;
    private readonly bool _corruption;
    private readonly bool _stuck;
    private readonly bool _space;

    /// <summary>
    /// The smallest "last kept time" among reads truncated in this check, or null when no read was
    /// truncated.
    /// </summary>
    private DateTime? _cutAt;

    public SqlErrorLogRuntime(WatchConfig config, Func<string, CancellationToken, Task<System.Data.DataTable>>? query = null)
        : base(config, query)
    {
        // Each category switch defaults to true when not configured.
        WatchSettings s = new(config);
        _severe = s.Bool("ReportSevere", true);
        _corruption = s.Bool("ReportCorruption", true);
        _stuck = s.Bool("ReportStuck", true);
        _space = s.Bool("ReportSpace", true);
    }

    protected override string Permission => "the sysadmin or securityadmin role (to read the error log)";

    private static string Stamp(DateTime at) => at.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

    private async Task<List<Entry>> ReadLogAsync(int log, string search, DateTime from, CancellationToken ct, bool trackCut = true)
    {
        // Arguments are the log number, log type 1, the search text (NULL reads every row), no
        // second search, the start time, no end time and ascending order.
        System.Data.DataTable table = await QueryAsync(
            "EXEC master.dbo.xp_readerrorlog " + log.ToString(CultureInfo.InvariantCulture) + ", 1, " +
            (search.Length == 0 ? "NULL" : "N'" + search + "'") + ", NULL, '" + Stamp(from) + "', NULL, N'asc'", ct);
        // Rows whose first column is not a DateTime are dropped; with three or more columns,
        // column 1 is the process and column 2 the text, otherwise the process is empty and the
        // text comes from column 1.
        List<Entry> entries = (from System.Data.DataRow r in table.Rows.Cast<System.Data.DataRow>().Take(MaxRows)
                               where r[0] is DateTime
                               select new Entry(
                                   (DateTime)r[0],
                                   table.Columns.Count > 2 ? WatchSql.Str(r[1]) : string.Empty,
                                   WatchSql.Str(table.Columns.Count > 2 ? r[2] : r[1]))).ToList();
        // Rows come back oldest first, so a truncated read kept the earliest rows and its latest
        // kept time is where it stopped; the smallest such time across reads is kept.
        if (trackCut && table.Rows.Count > MaxRows && entries.Count > 0)
        {
            DateTime max = entries.Max(e => e.At);
            if (_cutAt is null || max < _cutAt.Value)
            {
                _cutAt = max;
            }
        }

        return entries;
    }

    /// <summary>
    /// Returns a DateTime as is, or else parses the value's text against the listed formats and
    /// then with a general invariant parse, giving null when both fail.
    /// </summary>
    public static DateTime? ParseArchiveDate(object? value)
    {
        if (value is DateTime at)
        {
            return at;
        }

        string text = value is null || value is DBNull
            ? string.Empty
            : Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
        string[] formats =
        [
            "MM/dd/yyyy  HH:mm", "MM/dd/yyyy HH:mm", "M/d/yyyy H:mm",
            "dd/MM/yyyy HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm"
        ];
        // Runs of spaces are collapsed in the input and in the formats alike, so the double-space
        // format still matches.
        if (DateTime.TryParseExact(Regex.Replace(text, @"\s+", " "), formats
                .Select(f => f.Replace("  ", " ")).ToArray(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime exact))
        {
            return exact;
        }

        return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed) ? parsed : null;
    }

    /// <summary>
    /// Always includes the current log (0), then adds archives in ascending number until one dated
    /// before the window, an undated archive after the first, or the cap. Errors other than
    /// cancellation and permission denial leave just the current log; permission errors propagate.
    /// </summary>
    private async Task<List<int>> LogsToReadAsync(DateTime from, CancellationToken ct)
    {
        List<int> logs = [0];
        try
        {
            System.Data.DataTable archives = await QueryAsync("EXEC master.dbo.xp_enumerrorlogs 1", ct);
            IEnumerable<(int number, DateTime? created)> items = from System.Data.DataRow r in archives.Rows.Cast<System.Data.DataRow>()
                                    where archives.Columns.Count > 1
                                    select ((int)SqlHealth.Long(r[0]), ParseArchiveDate(r[1])) into a
                                    where a.Item1 >= 1
                                    orderby a.Item1
                                    select a;
            foreach ((int number, DateTime? created) in items)
            {
                // For example, archive 1 dated after from is added, and archive 2 dated before
                // from stops the loop, so older archives are not read.
                bool written = created is null ? number > 1 : created.Value < from;
                if (written || logs.Count > MaxArchives)
                {
                    break;
                }

                logs.Add(number);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException && !SqlHealth.IsPermissionDenied(ex))
        {
        }

        return logs;
    }

    protected override async Task<WatchCheckResult> CheckCoreAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        // The server's clock is used because the log times come from the server; the local time is
        // only a fallback.
        System.Data.DataTable clock = await QueryAsync("SELECT GETDATE() AS server_now", ct);
        DateTime serverNow = clock.Rows.Count > 0 && clock.Rows[0][0] is DateTime n ? n : now.LocalDateTime;

        Mark? mark = LoadMark(ctx.State.Get(MarkKey));
        if (mark is null)
        {
            // Test runs never write state, so a later real run still starts its own mark.
            if (!ctx.IsTest)
            {
                ctx.State.Set(MarkKey, new Mark(serverNow, []).ToJson());
            }

            return WatchCheckResult.Ok("Watching from now on. Earlier errors are not reported.");
        }

        // Starting one second early rereads entries in the mark's own second, and the seen hashes
        // keep them from being reported twice.
        DateTime from = mark.At.AddSeconds(-1);
        // Cleared so that truncation in an earlier check does not move this check's mark.
        _cutAt = null;
        List<int> logs = await LogsToReadAsync(from, ct);

        List<Entry> errorRows = [];
        List<Entry> stackDumps = [];
        List<Entry> nonYielding = [];
        foreach (int log in logs)
        {
            errorRows.AddRange(await ReadLogAsync(log, "Error: ", from, ct));
            if (_stuck)
            {
                stackDumps.AddRange(await ReadLogAsync(log, "stack dump", from, ct));
                nonYielding.AddRange(await ReadLogAsync(log, "non-yielding", from, ct));
            }
        }

        List<Finding> findings = Classify(errorRows);

        HashSet<string> seen = new(mark.Seen, StringComparer.Ordinal);
        // The reads filter on the server, so the text is checked again case-insensitively before
        // an entry counts.
        List<(Entry entry, Finding? finding, string category)> matches =
        [
            .. findings.Select(f => (f.Source, (Finding?)f, f.Category)),
            .. stackDumps.Where(e => e.Text.Contains("stack dump", StringComparison.OrdinalIgnoreCase)).Select(e => (e, (Finding?)null, "stackdump")),
            .. nonYielding.Where(e => e.Text.Contains("non-yielding", StringComparison.OrdinalIgnoreCase)).Select(e => (e, (Finding?)null, "nonyielding")),
        ];
        // DistinctBy keeps the first occurrence, so an entry found by the error read keeps its
        // finding over the other categories.
        matches = matches.DistinctBy(m => m.entry.Hash).ToList();
        List<(Entry entry, Finding? finding, string category)> fresh = matches.Where(m => !seen.Contains(m.entry.Hash)).ToList();

        if (!ctx.IsTest)
        {
            // With truncation, the mark moves only to the cut time, and never behind the old mark;
            // otherwise it moves to server now. For example, an old mark of 10:00, a cut at 10:20
            // and now 10:30 give 10:20, so the next check rereads from 10:19:59.
            DateTime markAt = _cutAt is { } c && c < serverNow ? (c > mark.At ? c : mark.At) : serverNow;
            // Only hashes that the next window (markAt minus one second) will read again are kept,
            // up to MaxSeen.
            List<string> seenList = [.. matches.Where(m => m.entry.At >= markAt.AddSeconds(-1)).Select(m => m.entry.Hash).Take(MaxSeen)];
            ctx.State.Set(MarkKey, new Mark(markAt, seenList).ToJson());
        }

        // The mark has already been advanced, so an empty result still moves the window forward.
        if (fresh.Count == 0)
        {
            return WatchCheckResult.Ok("No serious errors since the last check.");
        }

        List<string> lines = [];
        // Only classified errors are grouped, by number, severity and category; the twelve groups
        // with the most entries are listed.
        foreach (IGrouping<(int number, int severity, string kind), (Entry entry, Finding? finding, string category)> by in
            fresh.Where(m => m.finding is not null).GroupBy(m => (m.finding!.Number, m.finding.Severity, m.category))
                 .OrderByDescending(g => g.Count()).Take(12))
        {
            lines.Add($"Error {by.Key.number} (severity {by.Key.severity}, {Describe(by.Key.kind)}): {by.Count()} time(s), " +
                      $"last at {by.Max(m => m.entry.At):yyyy-MM-dd HH:mm:ss}");
        }

        int nonYield = fresh.Count(m => m.category == "nonyielding");
        if (nonYield > 0)
        {
            lines.Add(nonYield + " non-yielding scheduler message(s): SQL Server was not responding for a moment.");
        }

        int dumps = fresh.Count(m => m.category == "stackdump");
        if (dumps > 0)
        {
            lines.Add(dumps + " stack dump message(s): SQL Server wrote a memory dump.");
        }

        // IncludeDetails adds the message line that follows each error.
        if (IncludeDetails)
        {
            List<string> details = await ReadMessageTextsAsync(
                fresh.Where(m => m.finding is not null).Select(m => (Number: m.finding!.Number, Entry: m.entry)).ToList(), from, ct);
            lines.AddRange(WatchText.Capped(details, 5));
        }

        string label = SecurityLines.Plural(fresh.Count, "serious error", "serious errors");
        return WatchCheckResult.Alert($"{fresh.Count} serious entr{(fresh.Count == 1 ? "y" : "ies")} in the error log",
            [WatchText.Alert(ctx, $"{label} in the SQL Server error log on {ServerConfig}", lines)]);
    }

    /// <summary>
    /// "severe" and any other kind fall to the default text.
    /// </summary>
    private static string Describe(string kind) => kind switch
    {
        "corruption" => "corruption, disk or log error",
        "stuck" => "SQL Server not responding",
        "space" => "out of space",
        _ => "serious error"
    };

    private List<Finding> Classify(List<Entry> rows)
    {
        List<Finding> findings = [];
        foreach (Entry entry in rows)
        {
            Match m;
            try
            {
                m = ErrorLine.Match(entry.Text);
            }
            catch (RegexMatchTimeoutException)
            {
                continue;
            }

            // Entries without the pattern or with numbers that do not parse are skipped.
            if (!m.Success || !int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number)
                || !int.TryParse(m.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int severity))
            {
                continue;
            }

            string? category = null;
            if (CorruptionErrors.Contains(number))
            {
                category = _corruption ? "corruption" : null;
            }
            else if (StuckErrors.Contains(number))
            {
                category = _stuck ? "stuck" : null;
            }
            else if (SpaceErrors.Contains(number))
            {
                category = _space ? "space" : null;
            }
            else if (severity >= 17 && severity <= 25)
            {
                category = _severe ? "severe" : null;
            }

            if (category is not null)
            {
                findings.Add(new Finding(category, number, severity, entry.At, entry));
            }
        }

        return findings;
    }

    /// <summary>
    /// Rereads the whole current log from the window start without a search and finds each error's
    /// row by time, process and text. It then takes, from the next five rows of the same process,
    /// the first that does not start with "Error:". At most five distinct numbers are covered,
    /// using the first entry of each. Errors from archives are not found here, and trackCut is off
    /// so _cutAt is unchanged.
    /// </summary>
    private async Task<List<string>> ReadMessageTextsAsync(List<(int Number, Entry Entry)> errors, DateTime from, CancellationToken ct)
    {
        List<string> result = [];
        if (errors.Count == 0)
        {
            return result;
        }

        List<Entry> rows;
        try
        {
            rows = await ReadLogAsync(0, string.Empty, from, ct, trackCut: false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException && !SqlHealth.IsPermissionDenied(ex))
        {
            // A failed read only drops the details; cancellation and permission errors still
            // propagate.
            return result;
        }

        foreach ((int number, Entry error) in errors.DistinctBy(e => e.Number).Take(5))
        {
            int index = rows.FindIndex(a => a.At == error.At && a.Process == error.Process && a.Text == error.Text);
            if (index < 0)
            {
                continue;
            }

            Entry? detail = rows.Skip(index + 1).Take(5)
                .FirstOrDefault(a => a.Process == error.Process && !a.Text.StartsWith("Error:", StringComparison.OrdinalIgnoreCase));
            if (detail is not null)
            {
                result.Add($"Error {number}: {WatchText.Clip(detail.Text, 200)}");
            }
        }

        return result;
    }

    /// <summary>
    /// Any missing, malformed or unparsable "At" gives null, which CheckCoreAsync treats as a first
    /// run that starts a fresh mark; non-string entries in "Seen" are skipped.
    /// </summary>
    private static Mark? LoadMark(string? json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return null;
        }

        try
        {
            Dictionary<string, JsonElement>? doc = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);
            if (doc is null || !doc.TryGetValue("At", out JsonElement at) || at.ValueKind != JsonValueKind.String
                || !DateTime.TryParse(at.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime when))
            {
                return null;
            }

            List<string> seen = doc.TryGetValue("Seen", out JsonElement s) && s.ValueKind == JsonValueKind.Array
                ? s.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString() ?? string.Empty).ToList()
                : [];
            return new Mark(when, seen);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private sealed record Entry(DateTime At, string Process, string Text)
    {
        /// <summary>
        /// The hash covers the round-trip time, process and text, so identical lines written in the
        /// same instant share one hash.
        /// </summary>
        public string Hash { get; } = SecurityLines.Hash($"{At:O}|{Process}|{Text}");
    }

    private sealed record Mark(DateTime At, List<string> Seen)
    {
        /// <summary>
        /// "At" is written in round-trip format, which LoadMark reads back with RoundtripKind.
        /// </summary>
        public string ToJson() => JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["At"] = At.ToString("O", CultureInfo.InvariantCulture), ["Seen"] = Seen
        });
    }

    private sealed record Finding(string Category, int Number, int Severity, DateTime At, Entry Source);
}
