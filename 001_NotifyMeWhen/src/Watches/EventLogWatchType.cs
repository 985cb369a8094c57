/*
 * Holds the "eventlog" watch in two parts: the type describes the settings form and checks
 * settings, and the runtime reads matching events on each check. CheckAsync keeps a timestamp
 * bookmark in ctx.State under "eventLastUtc". It reads events through an XPath query from just
 * before that bookmark, drops records it has already reported, then applies the message text
 * filter. With Count 1 each batch of matches raises an alert; a higher Count feeds the matches
 * into a sliding time window watched by a latch. The first check only stores the bookmark, and the
 * _seen and _recent collections live in the runtime instance, not in ctx.State.
 */
using System.Text.RegularExpressions;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Watches a Windows event log for matching events, either reporting each batch of new ones
/// or alerting when too many arrive within a time window. Windows-only.
/// </summary>
public sealed partial class EventLogWatchType : IWatchType
{
    /// <summary>
    /// These labels are both the Choice options and the keys the runtime constructor switches on to
    /// pick a maximum Level number, so editing one changes how stored settings are read.
    /// </summary>
    public const string LevelAny = "Any level", LevelInfo = "Information or worse", LevelWarning = "Warning or worse",
        LevelError = "Error or worse", LevelCritical = "Critical only";
    /// <summary>
    /// Validate accepts a Level only when it is one of these strings; the runtime treats any other
    /// value as "Any level" (no level clause).
    /// </summary>
    public static readonly string[] Levels = [LevelAny, LevelInfo, LevelWarning, LevelError, LevelCritical];

    // The log name is passed straight to the event log query, so only plain characters.
    [GeneratedRegex(@"^[A-Za-z0-9 _\-/.]{1,255}\z", RegexOptions.None, 250)]
    private static partial Regex LogNamePattern();

    public string Type => "eventlog";

    /// <summary>
    /// The field keys here ("Log", "Level", "Count" and so on) are the keys Validate and the
    /// runtime constructor read. Count is bounded 1 to 10000 and WithinMinutes 1 to 1440.
    /// </summary>
    public WatchTypeInfo GetInfo() => new(Type, "Windows Event Log", "Email when matching events are written to a Windows event log, or when too many arrive in a short time.",
        30, 10, [
            new WatchField("Log", "Log", "Text", "Application", null, "Application, System, Security, or the name of any other log, e.g. Microsoft-Windows-TaskScheduler/Operational.", true, null, null),
            new WatchField("Level", "Level", "Choice", LevelError, [.. Levels],
                "Audit events (such as failed logons in the Security log) have no level: choose 'Any level' and give the event IDs.", false, null, null),
            new WatchField("Source", "Source (optional)", "Text", "", null, "The exact provider name, e.g. MSSQLSERVER.", false, null, null),
            new WatchField("EventIds", "Event IDs (optional)", "Text", "", null, "Comma-separated, e.g. 41,6008  or  4625.", false, null, null),
            new WatchField("MessageContains", "Message contains (optional)", "Text", "", null, "Only events whose text contains this.", false, null, null),
            new WatchField("Count", "Alert when at least this many", "Number", "1", null,
                "1 emails for every batch of new events. A higher number alerts once when that many arrive within the time below.", false, 1, 10000),
            new WatchField("WithinMinutes", "...within (minutes)", "Number", "10", null, null, false, 1, 1440),
            new WatchField("IncludeDetails", "Include the event text in the email", "Bool", "false", null,
                "Event messages can contain user names, file names and addresses, and leave this PC through the SOLMEVIO email relay.", false, null, null),
        ], null);

    /// <summary>
    /// Returns the first problem found as a message for the user, or null when the settings are
    /// usable.
    /// </summary>
    public string? Validate(WatchConfig config)
    {
        var s = new WatchSettings(config);
        bool logOk;
        // The pattern has a 250 ms match timeout; a timeout counts as an invalid name instead of
        // escaping as an exception.
        try { logOk = LogNamePattern().IsMatch(s.Str("Log")); }
        catch (RegexMatchTimeoutException) { logOk = false; }
        if (!logOk) return "Log name can only contain letters, digits, spaces and - _ / .";
        if (s.ChoiceIndex("Level", Levels) < 0) return "Choose a level.";
        var source = s.Str("Source");
        // BuildXPath puts the source inside a single-quoted XPath literal, so quotes, brackets and
        // markup characters are refused here.
        if (source.Any(ch => ch is '\'' or '"' or '<' or '>' or '&' or '[' or ']')) return "Source can't contain quotes, brackets or & < >.";
        // Uses the same parser as the runtime, so validation and the running watch agree on what a
        // valid ID list is.
        if (EventLogRuntime.ParseIds(s.Str("EventIds")) is null) return "Event IDs must be whole numbers separated by commas.";
        return null;
    }

    public IWatchRuntime CreateRuntime(WatchConfig config) => new EventLogRuntime(config);
}

/// <summary>
/// The reading side, Windows-only. An optional 'label' names the watched log in the alert.
/// </summary>
public sealed class EventLogRuntime : IWatchRuntime
{
    // The bookmark is a plain timestamp: each check re-queries a slightly overlapped window and
    // remembers which record ids have already been reported.
    private const string LastKey = "eventLastUtc";

    /// <summary>
    /// After a long gap, reading starts at most 24 hours back: with a bookmark three days old, the
    /// query begins at now minus 24 hours, minus the 2-second overlap.
    /// </summary>
    private static readonly TimeSpan MaxCatchUp = TimeSpan.FromHours(24);
    /// <summary>
    /// Read stops after this many events, so any further matches in the query's order are not seen
    /// in that check.
    /// </summary>
    private const int MaxEventsPerCheck = 1000;

    private readonly string _log, _source, _contains;
    /// <summary>
    /// _levelMax 0 means no level clause, which lets level-0 audit events through.
    /// </summary>
    private readonly int _levelMax, _count;
    private readonly List<int> _ids;
    private readonly TimeSpan _within;
    private readonly bool _details;
    private readonly string? _label;
    /// <summary>
    /// Windowed passes the over-limit test to this latch on every windowed check and gets back the
    /// raised or cleared transitions.
    /// </summary>
    private readonly AlertLatch _latch = new(1, 1);
    /// <summary>
    /// Timestamps of matches still inside the _within window, oldest at the front.
    /// </summary>
    private readonly Queue<DateTime> _recent = new();
    /// <summary>
    /// Maps record id to event time for events already reported, so the overlapped re-read does not
    /// report them twice.
    /// </summary>
    private readonly Dictionary<long, DateTime> _seen = [];

    public EventLogRuntime(WatchConfig config, string? label = null)
    {
        _label = label;
        var s = new WatchSettings(config);
        _log = s.Str("Log", "Application");
        // EventLogReader's Level constants are Critical 1, Error 2, Warning 3, Information 4;
        // 0 means LogAlways, which is what an audit event like a failed logon carries.
        _levelMax = s.Str("Level") switch
        {
            EventLogWatchType.LevelInfo => 4,
            EventLogWatchType.LevelWarning => 3,
            EventLogWatchType.LevelError => 2,
            EventLogWatchType.LevelCritical => 1,
            _ => 0,
        };
        _source = s.Str("Source");
        // An unparsable list becomes an empty list, which means no event ID clause at all.
        _ids = ParseIds(s.Str("EventIds")) ?? [];
        _contains = s.Str("MessageContains");
        // Both numbers are forced to at least 1, so a stored 0 or negative value still gives a
        // usable count and window.
        _count = Math.Max(1, s.Int("Count", 1));
        _within = TimeSpan.FromMinutes(Math.Max(1, s.Int("WithinMinutes", 10)));
        _details = s.Bool("IncludeDetails");
    }

    /// <summary>
    /// Returns an empty list for empty or all-comma text and null for any bad entry.
    /// NumberStyles.None rejects signs and decimals, and IDs above 65535 are refused: "41, 6008,,"
    /// gives [41, 6008], while "41,-1" gives null.
    /// </summary>
    internal static List<int>? ParseIds(string text)
    {
        var ids = new List<int>();
        foreach (var part in text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (!int.TryParse(part, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var id) || id > ushort.MaxValue) return null;
            ids.Add(id);
        }
        return ids;
    }

    // The query does the cheap narrowing (level, time, provider, event id) and leaves the
    // message matching in code where it is case-insensitive.
    internal static string BuildXPath(DateTime sinceUtc, int levelMax, string source, IReadOnlyList<int> ids)
    {
        var clauses = new List<string>();
        // Level>=1 leaves out level-0 audit events whenever a level is chosen. For example,
        // levelMax 2 keeps only Critical and Error.
        if (levelMax > 0) clauses.Add($"(Level>=1 and Level<={levelMax})");
        // Formatted with milliseconds, a 'Z' suffix and the invariant culture, so the comparison
        // string does not change with the PC's regional settings.
        clauses.Add("TimeCreated[@SystemTime>='" + sinceUtc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture) + "']");
        if (source.Length > 0) clauses.Add($"Provider[@Name='{source}']");
        if (ids.Count > 0) clauses.Add("(" + string.Join(" or ", ids.Select(i => $"EventID={i}")) + ")");
        // Example: levelMax 2, no source and ids [41, 6008] give *[System[(Level>=1 and Level<=2)
        // and TimeCreated[...] and (EventID=41 or EventID=6008)]].
        return $"*[System[{string.Join(" and ", clauses)}]]";
    }

    public Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        var nowUtc = now.UtcDateTime;
        var bookmark = ctx.State.Get(LastKey);
        // A missing or unreadable bookmark makes this a first check. RoundtripKind keeps the UTC
        // kind written by the "O" format.
        var firstCheck = !DateTime.TryParse(bookmark, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var lastMatchUtc);
        // Never catch up further back than MaxCatchUp, however long the watch was not running.
        if (firstCheck) lastMatchUtc = nowUtc;
        else if (nowUtc - lastMatchUtc > MaxCatchUp) lastMatchUtc = nowUtc - MaxCatchUp;
        // The first check only counts the last 24 hours; later ones overlap the bookmark slightly.
        var sinceUtc = firstCheck ? nowUtc - TimeSpan.FromHours(24) : lastMatchUtc.AddSeconds(-2);

        List<(long, DateTime, int, string, string, string)> events;
        // Read failures become Error results with a readable reason; cancellation is not caught
        // here.
        try { events = Read(sinceUtc, ct); }
        catch (System.Diagnostics.Eventing.Reader.EventLogNotFoundException) { return Task.FromResult(WatchCheckResult.Error($"The event log '{_log}' doesn't exist on this PC.")); }
        catch (System.Diagnostics.Eventing.Reader.EventLogException ex) { return Task.FromResult(WatchCheckResult.Error($"Can't read the '{_log}' log: {ex.Message}")); }
        catch (UnauthorizedAccessException) { return Task.FromResult(WatchCheckResult.Error($"No permission to read the '{_log}' log.")); }

        // The first check only sets the bookmark to now. Older events are counted but never
        // alerted on.
        if (firstCheck)
        {
            ctx.State.Set(LastKey, nowUtc.ToString("O"));
            return Task.FromResult(WatchCheckResult.Ok($"Watching '{_log}'. {events.Count} matching event(s) in the last 24 hours (not reported)."));
        }

        // Only events newer than the bookmark and not reported before.
        var newEvents = events.Where(e => e.Item2 > lastMatchUtc && !_seen.ContainsKey(e.Item1)).OrderBy(e => e.Item2).ToList();
        foreach (var e in newEvents) _seen[e.Item1] = e.Item2;
        // Anything older than a minute before the bookmark can't be read again, so it can go.
        foreach (var id in _seen.Where(kv => kv.Value < lastMatchUtc.AddMinutes(-1)).Select(kv => kv.Key).ToList()) _seen.Remove(id);

        // The bookmark moves to the newest new event before the message filter, so events that
        // fail the filter still advance it. With no new events it stays put.
        if (newEvents.Count > 0)
            ctx.State.Set(LastKey, newEvents.Max(e => e.Item2).ToString("O"));

        var matches = _contains.Length == 0 ? newEvents
            : newEvents.Where(e => e.Item6.Contains(_contains, StringComparison.OrdinalIgnoreCase)).ToList();

        // Windowed is called even when nothing matched, so old timestamps can leave the window and
        // the latch can clear.
        if (_count > 1) return Task.FromResult(Windowed(ctx, now, matches));

        if (matches.Count == 0) return Task.FromResult(WatchCheckResult.Ok("No new matching events."));

        var lines = new List<string> { $"Log: {_log}" };
        // Detail lines go through WatchText.Capped with a limit argument of 5, and each message is
        // clipped to 200 characters.
        if (_details) lines.AddRange(WatchText.Capped(matches.Select(e => $"{e.Item2.ToLocalTime():HH:mm:ss}  {e.Item4}  {e.Item5}  ID {e.Item3}: {WatchText.Clip(e.Item6, 200)}").ToList(), 5));
        var what = _label is null ? $"{matches.Count} matching event(s) in the {_log} log" : $"{_label} ({matches.Count} event(s))";
        return Task.FromResult(WatchCheckResult.Alert($"{matches.Count} new matching event(s)", [WatchText.Alert(ctx, what, lines)]));
    }

    /// <summary>
    /// Sliding-window mode. With Count 5 and 10 minutes, the fifth match within 10 minutes of now
    /// raises one alert. Later checks report Alert status without a new email until the count drops
    /// below 5, which sends one "back to normal" message.
    /// </summary>
    private WatchCheckResult Windowed(WatchContext ctx, DateTimeOffset now, List<(long, DateTime, int, string, string, string)> matches)
    {
        foreach (var e in matches) _recent.Enqueue(e.Item2);
        while (_recent.Count > 0 && now.UtcDateTime - _recent.Peek() > _within) _recent.Dequeue();

        var status = $"{_recent.Count} matching event(s) in the last {WatchText.Duration(_within)}";
        switch (_latch.Update(_recent.Count >= _count))
        {
            case LatchChange.Raised:
                var lines = new List<string> { $"Log: {_log}", $"Limit: {_count} within {WatchText.Duration(_within)}" };
                if (_details && matches.Count > 0)
                    lines.AddRange(WatchText.Capped(matches.Select(e => $"{e.Item2.ToLocalTime():HH:mm:ss}  ID {e.Item3}: {WatchText.Clip(e.Item6, 200)}").ToList(), 3));
                var what = _label is null
                    ? $"{_recent.Count} matching events in {WatchText.Duration(_within)}"
                    : $"{_label}: {_recent.Count} in {WatchText.Duration(_within)}";
                return WatchCheckResult.Alert(status, [WatchText.Alert(ctx, what, lines)]);
            case LatchChange.Cleared:
                return WatchCheckResult.Ok(status, [WatchText.Alert(ctx, _label is null ? "the event rate is back to normal" : $"{_label}: back to normal", null)]);
            default:
                // No transition: the status follows whether the latch is still raised.
                return _latch.Active ? WatchCheckResult.Alert(status) : WatchCheckResult.Ok(status);
        }
    }

    /// <summary>
    /// The tuple positions (record id, UTC time, event id, level name, provider, description) are
    /// what the Item1 to Item6 accesses in CheckAsync and Windowed rely on.
    /// </summary>
    private List<(long Id, DateTime TimeUtc, int EventId, string Level, string Provider, string Description)> Read(DateTime sinceUtc, CancellationToken ct)
    {
        var results = new List<(long, DateTime, int, string, string, string)>();
        var query = new System.Diagnostics.Eventing.Reader.EventLogQuery(_log, System.Diagnostics.Eventing.Reader.PathType.LogName,
            BuildXPath(sinceUtc, _levelMax, _source, _ids));
        using var reader = new System.Diagnostics.Eventing.Reader.EventLogReader(query);
        while (results.Count < MaxEventsPerCheck && reader.ReadEvent() is { } ev)
        {
            using (ev)
            {
                // Checked per event; the OperationCanceledException goes through CheckAsync's
                // catches to the caller.
                ct.ThrowIfCancellationRequested();
                // Only build the description string when the outcome actually includes it:
                // message matching or an email that will name it.
                var description = string.Empty;
                if (_details || _contains.Length > 0)
                {
                    try { description = ev.FormatDescription() ?? string.Empty; }
                    catch (System.Diagnostics.Eventing.Reader.EventLogException) { description = string.Empty; }
                }
                // A missing record id becomes 0 and a missing creation time becomes the current
                // time.
                results.Add((ev.RecordId ?? 0,
                    (ev.TimeCreated ?? DateTime.UtcNow).ToUniversalTime(), ev.Id,
                    LevelName(ev.Level), ev.ProviderName ?? string.Empty, description));
            }
        }
        return results;
    }

    /// <summary>
    /// Level 0, and any value outside 1 to 4, is named "Audit".
    /// </summary>
    private static string LevelName(byte? level) => level switch { 1 => "Critical", 2 => "Error", 3 => "Warning", 4 => "Information", _ => "Audit" };
}
