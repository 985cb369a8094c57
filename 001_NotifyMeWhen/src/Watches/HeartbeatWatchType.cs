/*
 * Runs a dead-man's-switch check: the watch type supplies the form fields and notice text, checks
 * that the key matches KeyPattern, and builds one HeartbeatRuntime per saved config. On each real
 * check the runtime reads the stored start time and last call-in time from ctx.State, and stores a
 * start time if none parses. It measures how long the watch has been quiet and passes "over the
 * limit" to an AlertLatch. The latch's change decides whether the result carries an alert event,
 * an all-clear event or only the current status.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches;

/// <summary>
/// Dead-man's switch: the watched job calls in on GET /api/heartbeat/{key}. Too long with no
/// call-in raises, another call-in clears.
/// </summary>
public sealed partial class HeartbeatWatchType : IWatchType
{
    /// <summary>
    /// State key whose round-trip text the runtime parses with TryTime as the last call-in time.
    /// </summary>
    public const string LastCallKey = "heartbeatLastUtc";
    /// <summary>
    /// State key for the clock start; CheckAsync writes it in "O" format when it is missing or
    /// unparsable, so the start survives the runtime being rebuilt.
    /// </summary>
    public const string StartKey = "heartbeatStartUtc";

    /// <summary>
    /// Allows 16 to 100 characters from letters, digits, '_' and '-'; \z anchors at the true end,
    /// so a trailing newline fails, and matching times out after 250 ms.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9_\-]{16,100}\z", RegexOptions.None, 250)]
    public static partial Regex KeyPattern();

    public string Type => "heartbeat";

    /// <summary>
    /// The default key is a new Guid on every call, and its "N" form of 32 hex digits fits
    /// KeyPattern.
    /// </summary>
    public WatchTypeInfo GetInfo() => new(
        Type,
        "Check-in (dead-man's switch)",
        "Email when something that should call in regularly goes quiet: a nightly job, a script, another server.",
        DefaultCheckSeconds: 60, MinCheckSeconds: WatchTypeInfo.MinimumIntervalSeconds, DefaultTimeoutSeconds: 10,
        Fields: new List<WatchField>
        {
            new WatchField("Key", "Secret key", "Text", Default: Guid.NewGuid().ToString("N"),
                Hint: "Part of the web address that is called. Anyone who knows it can check in, so keep it private. 16-100 letters, digits, '-' or '_'."
                ),
            new WatchField("MaxMinutes", "Alert when nothing has called for (minutes)", "Number", Default: "1500",   // > 24h for a daily job
                Hint: "A daily job: a little over 1440 (1500 gives an hour of slack).", Min: 1, Max: 525600),
        },
        Notice: $"Have the job call  http://{Environment.MachineName}:{PortText()}/api/heartbeat/<your key>  (a GET or POST, no data needed) when it finishes, e.g. with  curl  or  Invoke-WebRequest. "
            + "Calls from other computers need this port allowed in Windows Firewall for the NotifyMeWhen service; the service never answers anything else to other computers. "
            + "The check-in is only recorded for saved watches. The clock starts when the watch is saved.");

    /// <summary>
    /// Gives the "&lt;port&gt;" placeholder when the port is not positive or reading Settings
    /// throws, so building the notice cannot fail.
    /// </summary>
    private static string PortText()
    {
        try { return Settings.x.ServiceAPIPort > 0 ? Settings.x.ServiceAPIPort.ToString(CultureInfo.InvariantCulture) : "<port>"; }
        catch (Exception) { return "<port>"; }
    }

    public string? Validate(WatchConfig config) =>
        KeyPattern().IsMatch(new WatchSettings(config).Str("Key")) ? null : "The key must be 16-100 letters, digits, '-' or '_'.";

    public IWatchRuntime CreateRuntime(WatchConfig config) => new HeartbeatRuntime(config);
}

/// <summary>Checks the time since the last call-in against the limit, on the next check (within about a minute).</summary>
public sealed class HeartbeatRuntime(WatchConfig config) : IWatchRuntime
{
    /// <summary>
    /// The limit is clamped to 1..525600 minutes with a default of 1500, so 0 becomes 1 minute and
    /// 600000 becomes 525600.
    /// </summary>
    private readonly TimeSpan _max = TimeSpan.FromMinutes(Math.Clamp(new WatchSettings(config).Int("MaxMinutes", 1500), 1, 525600));
    private readonly AlertLatch _latch = new(1, 1);   // Trip 1: a single late check raises the alert
    /// <summary>
    /// Acts as a floor for the quiet time, so a rebuilt runtime does not count the time before it
    /// existed.
    /// </summary>
    private readonly DateTimeOffset _runtimeStart = DateTimeOffset.UtcNow;

    public Task<WatchCheckResult> CheckAsync(WatchContext ctx, DateTimeOffset now, CancellationToken ct)
    {
        // Test runs return before touching state, so a test neither starts the clock nor changes
        // the latch.
        if (ctx.IsTest)
            return Task.FromResult(WatchCheckResult.Ok("Ready. It will alert if nothing checks in for " + WatchText.Duration(_max) + "."));

        if (!TryTime(ctx.State.Get(HeartbeatWatchType.StartKey), out var started)) { started = now; ctx.State.Set(HeartbeatWatchType.StartKey, now.ToString("O")); }
        var hasCallIn = TryTime(ctx.State.Get(HeartbeatWatchType.LastCallKey), out var lastCall);
        // Measure from the latest of the enable time, the start of this runtime and the last call-in.
        var quietSince = new[] { started, _runtimeStart, hasCallIn ? lastCall : DateTimeOffset.MinValue }.Max();
        // Example: started 10:00, runtime made 10:05, last call-in 09:00, so quietSince is 10:05
        // and at 11:00 the quiet time is 55 minutes.
        var quiet = now - quietSince;

        var summary = hasCallIn
            ? $"Last check-in {WatchText.Duration(now - lastCall)} ago (alerts after {WatchText.Duration(_max)})"
            : $"No check-in yet (alerts after {WatchText.Duration(_max)})";
        // Raised attaches one alert event and Cleared attaches one all-clear event; any other
        // change only reports whether the latch is active.
        switch (_latch.Update(quiet > _max))
        {
            case LatchChange.Raised:
                return Task.FromResult(WatchCheckResult.Alert(summary, new List<WatchEvent>
                {
                    WatchText.Alert(ctx, "nothing has checked in for " + WatchText.Duration(quiet),
                        new[] { hasCallIn ? $"Last check-in: {lastCall.ToLocalTime():yyyy-MM-dd HH:mm}" : "It has never checked in.", "Limit: " + WatchText.Duration(_max) }),
                }));
            case LatchChange.Cleared:
                return Task.FromResult(WatchCheckResult.Ok(summary,
                    new List<WatchEvent> { WatchText.Alert(ctx, "it checked in again") }));
            default:
                return Task.FromResult(_latch.Active ? WatchCheckResult.Alert(summary) : WatchCheckResult.Ok(summary));
        }
    }

    /// <summary>
    /// Null or unparsable text returns false, and RoundtripKind keeps the offset written by the "O"
    /// format.
    /// </summary>
    private static bool TryTime(string? text, out DateTimeOffset value)
        => DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value);
}
